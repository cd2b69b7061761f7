namespace Stratum.Core
{
    /// <summary>What the messages carry besides their ids.</summary>
    public static class Wire
    {
        /// <summary>Bits of how a player looks, sent with their position.</summary>
        public static class Flags
        {
            /// <summary>
            /// Each flag is its own bit, so a player's look is any OR of them and each is tested
            /// with &amp;.
            /// </summary>
            public const int Swing = 1, Still = 2, Crouch = 4, RidingBoat = 8, RidingCart = 16;
        }
    }
}
