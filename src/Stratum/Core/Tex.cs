/*
 * The values are implicit and count up from 0 down the list, so each name's number is its place.
 * Adding a name anywhere but the end shifts every later value.
 */
namespace Stratum.Core
{
    /// <summary>The block faces, one layer each, in the order BlockTextures paints them.</summary>
    public enum Tex
    {
        Stone, Granite, Basalt, Limestone, Dirt, GrassTop, GrassSide, Sand, Gravel, Clay, Mud, Snow, SnowSide, Ice, Water,
        Obsidian, OakLog, OakTop, OakLeaves, BirchLog, BirchTop, BirchLeaves, SpruceLog, SpruceTop, SpruceLeaves, CactusSide, CactusTop,
        PlanksOak, PlanksBirch, PlanksSpruce, Cobblestone, Mossy, Bricks, LimeBricks, BlackBricks, Glass,
        CoalOre, CopperOre, IronOre, GoldOre, DiamondOre, Sunstone, Torch,
        TallGrass, Fern, FlowerRed, FlowerYellow, FlowerBlue, DeadBush,
        CraftTop, CraftSide, FurnaceFront, FurnaceSide, FurnaceAlight, Anvil, AnvilSide, Cauldron,
        ChestSide, ChestFront, ChestTop, BedTop, BedHeadTop, BedSide, Hide,
        WoolWhite, WoolRed, WoolGreen, WoolBrown, WoolBlue, WoolYellow, WoolPurple, WoolBlack,
        Lava, Coal, DoorLower, DoorUpper, Trapdoor, Ladder, IronBars, EnchantTop,
        /// <summary>
        /// On and off looks, such as RedTorchOn and RedTorchOff or LampOff and LampOn, are separate
        /// names and so separate layers.
        /// </summary>
        MaxiteOre, CrimsonStone, Sand2, CrimsonBricks, EmberOre, Portal, RedDust, RedDustGlow, Lever, RedTorchOn, RedTorchOff,
        LampOff, LampOn, RepeaterOff, RepeaterOn, Rail, RailCorner, RailBooster, IceloreOre, TitaniumBlock, Enchanter, ForgeSide, ForgeTop,
        /// <summary>
        /// The four CropWheat names are four separate layers, numbered 0 to 3.
        /// </summary>
        FarmlandDry, FarmlandWet, CropWheat0, CropWheat1, CropWheat2, CropWheat3, SaplingOak, SaplingBirch, SaplingSpruce, SugarCane,
        HayTop, HaySide,
    }
}
