namespace Stratum.Core
{
    public static class Xp
    {
        /// <summary>Points needed within a level to reach the next.</summary>
        public static int Next(int level) => level >= 30 ? 9 * level - 158 : level >= 15 ? 5 * level - 38 : 2 * level + 7;

        public static void Add(ref int level, ref int points, int n)
        {
            points += n;
            while (points >= Next(level)) points -= Next(level++);
        }
    }
}
