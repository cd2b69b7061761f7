/*
 * Builds the block texture atlas with BlockTextures.Build, then checks it in two ways. Every Tex
 * layer must hold a pixel the magenta-and-black fallback could not make. The averaged colour of
 * several named faces must lean toward the hue or lightness its name gives.
 */
using System;
using Stratum.Core;
using Stratum.Game;
using UnityEngine;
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
            // Enum.GetValues covers every Tex member, so any layer left to the fallback fails
            // here.
            foreach (var t in Enum.GetValues<Tex>())
                Assert.Contains(BlockTextures.Pixels(t), c => c.a > 0 && (c.g > 0 || c.r != c.b));
        }

        [Fact]
        public void EachFaceIsPaintedInTheColourItIsNamedFor()
        {
            BlockTextures.Build();
            Color Of(Tex t) => BlockTextures.Average[(int)t];
            // Light is the plain mean of the three channels: under 0.2 counts as near black, and
            // over 0.5 as a pale face.
            float Light(Tex t) => (Of(t).r + Of(t).g + Of(t).b) / 3;
            Assert.True(Of(Tex.WoolRed).r > 2 * Of(Tex.WoolRed).g);
            Assert.True(Of(Tex.WoolGreen).g > Of(Tex.WoolGreen).r && Of(Tex.WoolGreen).g > Of(Tex.WoolGreen).b);
            Assert.True(Of(Tex.WoolBlue).b > 2 * Of(Tex.WoolBlue).r);
            Assert.True(Of(Tex.WoolPurple).r > Of(Tex.WoolPurple).g && Of(Tex.WoolPurple).b > Of(Tex.WoolPurple).g);
            Assert.True(Light(Tex.WoolBlack) < 0.2f && Light(Tex.Obsidian) < 0.2f);
            Assert.True(Light(Tex.Limestone) > 0.5f);
        }
    }
}
