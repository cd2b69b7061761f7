// Stand-in for the game server's accounts: names, salted password hashes and remembered-login tokens, a line each in accounts.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Stratum.Game;

namespace Stratum.Server
{
    sealed class Accounts
    {
        sealed class Account { public string Name, Salt, Hash, Token; }

        readonly Dictionary<string, Account> _all = new(StringComparer.OrdinalIgnoreCase);   // "Ann" and "ann" are one name
        readonly string _file;

        public Accounts(string folder)
        {
            Directory.CreateDirectory(folder);
            _file = Path.Combine(folder, "accounts.txt");
            if (File.Exists(_file))
                foreach (var f in Array.ConvertAll(File.ReadAllLines(_file), l => l.Split('\t')))
                    if (f.Length == 4) _all[f[0]] = new Account { Name = f[0], Salt = f[1], Hash = f[2], Token = f[3] };
        }

        static string Hash(string salt, string pass) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + pass)));
        static string Fresh() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

        /// <summary>The name as the account has it and its token, or why not (why is null when the login holds).</summary>
        public (string why, string name, string token) Check(byte mode, string name, string secret, string invite, string wanted)
        {
            if (mode == Menus.ModeCreate)
            {
                if (!Net.ValidName(name) || name.Length < 3) return ("Usernames are 3-16 letters, numbers, spaces, - or _.", null, null);
                if (secret.Length < 6) return ("Passwords need at least 6 characters.", null, null);
                if (wanted != "" && invite != wanted) return ("That invite code isn't right.", null, null);
                if (_all.ContainsKey(name)) return ("That name is taken. Pick another.", null, null);
                string salt = Fresh();
                var n = _all[name] = new Account { Name = name, Salt = salt, Hash = Hash(salt, secret), Token = Fresh() };
                File.AppendAllText(_file, $"{n.Name}\t{n.Salt}\t{n.Hash}\t{n.Token}\n");
                return (null, n.Name, n.Token);
            }
            if (!_all.TryGetValue(name, out var a)) return ("No account by that name here. Create one first.", null, null);
            if (mode == Menus.ModeToken && secret != a.Token) return ("This computer's remembered login no longer works. Type your password.", null, null);
            if (mode != Menus.ModeToken && Hash(a.Salt, secret) != a.Hash) return ("Wrong password.", null, null);
            return (null, a.Name, a.Token);
        }
    }
}
