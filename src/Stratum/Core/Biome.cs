namespace Stratum.Core
{
    /// <summary>What the land is like at a column; WorldGen.BiomeNames names them in this order.</summary>
    public enum Biome { Ocean, Beach, Plains, Forest, BirchForest, Swamp, Desert, Mountains, Taiga, Tundra, Glacier }
}
