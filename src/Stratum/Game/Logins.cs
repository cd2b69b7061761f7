using UnityEngine;

namespace Stratum.Game
{
    /// <summary>The login token a server gave, kept on this computer for each server address and user,
    /// so the next join can skip the password.</summary>
    public static class Logins
    {
        static string Key(string address, string user) => "mp_token/" + address.Trim() + "/" + user.Trim();   // the form passes them untrimmed

        public static string Token(string address, string user) => PlayerPrefs.GetString(Key(address, user), "");
        public static void Remember(string address, string user, string token) { PlayerPrefs.SetString(Key(address, user), token); PlayerPrefs.Save(); }
        public static void Forget(string address, string user) => Remember(address, user, "");
    }
}
