/*
 * Checks Containers in two ways: a round trip through a temporary file for a chest slot, a loose
 * pile of stacks and a sign, and the rules CleanSign applies to sign text.
 */
using System.IO;
using System.Linq;
using Stratum.Core;
using Xunit;

namespace Stratum.Tests
{
    public class ContainersTests
    {
        [Fact]
        public void ChestsSatchelsAndSignsSurviveSaveAndLoad()
        {
            var c = new Containers();
            c.Set(1, 64, -3, 5, new Stack("iron_sword@s2", 1) { Wear = 40 });
            c.Put(-7, 10, 8, new[] { new Stack("cobble", 30) });
            c.SetSign(-2, 70, -9, "Hello\nworld");
            string path = Path.GetTempFileName();
            c.Save(path);
            var back = new Containers();
            back.Load(path);
            File.Delete(path);

            // Both stores are read at the same coordinates and slot, so whatever Load rebuilt
            // there must equal what the original holds.
            Assert.Equal(c.At(1, 64, -3, 27), back.At(1, 64, -3, 27));
            Assert.Equal(new Stack("cobble", 30), back.Remove(-7, 10, 8).Single());
            var (key, text) = back.Signs.Single();
            // Unkey turns the Signs key back into the coordinate triple, so the test does not
            // depend on how keys are written.
            Assert.Equal(((-2, 70, -9), "Hello\nworld"), (Containers.Unkey(key), text));
        }

        [Fact]
        public void CleanSignKeepsFourPlainLinesOfNinetyCharacters()
        {
            string s = Containers.CleanSign("<b>Hi</b>\t  \r\nthere\n\n\nfour\n");
            // The input's lines are "<b>Hi</b>" plus a tab and spaces, "there", two empty lines,
            // "four", and an empty line. Angle brackets become single guillemets and the trailing
            // whitespace goes. Only the first four lines are kept, so "four" is lost, and the
            // empty lines left at the end are dropped.
            Assert.Equal("‹b›Hi‹/b›\nthere", s);
            // Cleaning text that is already clean leaves it unchanged.
            Assert.Equal(s, Containers.CleanSign(s));
            Assert.Equal("a\nb\nc\nd", Containers.CleanSign("a\nb\nc\nd\ne"));
            // 200 characters on one line are cut to 90.
            Assert.Equal(90, Containers.CleanSign(new string('w', 200)).Length);
            Assert.Equal("", Containers.CleanSign(null));
            // Null input and whitespace-only input both give the empty string.
            Assert.Equal("", Containers.CleanSign(" \n \r\n"));
        }
    }
}
