using System;
using Stratum.Core;
using Stratum.Game;
using Xunit;

namespace Stratum.Tests
{
    public class BlockTexturesTests
    {
        // The switch's fallback paints magenta and black only (green 0, red equal to blue).
        [Fact]
        public void BuildPaintsEveryLayerWithItsOwnPainter()
        {
            BlockTextures.Build();
            foreach (var t in Enum.GetValues<Tex>())
                Assert.Contains(BlockTextures.Pixels(t), c => c.a > 0 && (c.g > 0 || c.r != c.b));
        }
    }
}
