namespace Stratum.Game
{
    using Stratum.Core;
    using UnityEngine;

    // the body as the rest of the game sees it: where it stands, where it's facing, how it looks from the outside,
    // how much life it has, and one free byte.
    public struct MobState
    {
        /// <summary>
        /// Flags is a bit set: several MobFlags can be on at once, so test bits rather than
        /// comparing whole values.
        /// </summary>
        public int Id;                    // mob id
        public MobKind Kind;              // which body
        public Vector3 Pos;               // feet
        public float Yaw, Pitch;          // looking direction
        public byte Flags;                // MobFlags bits
        public float Health;
        public byte More;                 // meaning depends on the use
    }
}
