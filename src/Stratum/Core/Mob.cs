namespace Stratum.Core
{
    /// <summary>The 13 kinds Creatures draws come first (a server sends only those), then the boss and
    /// the stand-ins drawn under other players who ride.</summary>
    public enum MobKind { Cow, Pig, Sheep, Chicken, Ghoul, BoneArcher, Crawler, Arrow, Imp, GoldenBoar, Villager, Boat, Minecart, Wormling, MountBoat, MountPillar }

    /// <summary>Bits of Mob.Flags, how a creature looks just now. Integers: the code masks a byte with them.</summary>
    public static class MobFlags
    {
        public const int Hurt = 1, Attacking = 2, Dying = 4, Stuck = 8, Shorn = 16, OnFire = 32;
    }

    /// <summary>Bits of Mob.More; the bits from 4 up hold a villager's job.</summary>
    public static class MobMore
    {
        public const int Baby = 1, InLove = 2;
    }

    /// <summary>A player as the creatures see it.</summary>
    public struct Seen
    {
        public int Id;
        public float X, Y, Z;
        public bool Sneaking, Creative, Alive, Sleeping;
        public string Held;
    }

    public sealed class Mob
    {
        public int Id;
        public MobKind Kind;
        public MobDef Def;
        public float X, Y, Z, Yaw, Pitch, Health;
        public float Dead;                      // seconds since it died, 0 while it lives
        public byte Flags, More;

        // the sim's own: motion, timers, where it is going, who shot it (arrows) and where it lives (villagers)
        internal float Vx, Vy, Vz, Fall, HurtT, AttackT, Cool, Fire, BurnT, Love, Age, Voice, Wait, Panic, Power, GoX, GoY, GoZ;
        internal int Owner, Angry, HomeX, HomeZ;
        internal bool Ground, Going;

        public static int JobOf(byte more) => more >> 4;
    }
}
