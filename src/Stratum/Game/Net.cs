using System.Linq;

namespace Stratum.Game
{
    public static class Net
    {
        /// <summary>Up to 16 letters, numbers, spaces, - or _ (the join form checks the least length itself).</summary>
        public static bool ValidName(string user) => user.Length <= 16 && user.All(c => c < 128 && char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_');
    }
}
