using System;
using System.Collections.Generic;
using Stratum.Core;
using Xunit;

namespace Stratum.Tests
{
    public class MotionTests
    {
        // North along a straight, right round a corner, up a slope to a straight one block higher:
        // each piece joins the side the last one left by, where it left it.
        [Fact]
        public void ACartFollowsACornerAndClimbsASlope()
        {
            var track = new Dictionary<(int x, int y, int z), byte>
            {
                // The + 1 forms are the same pieces turned to fit this track.
                [(0, 0, 0)] = Blocks.Rail, [(0, 0, 1)] = Blocks.RailCorner + 1,
                [(1, 0, 1)] = Blocks.RailSlope + 1, [(2, 1, 1)] = Blocks.Rail + 1,
            };
            // The cart enters the first straight by its side 2.
            var cell = (x: 0, y: 0, z: 0); int from = 2;
            for (int n = 0; n < 3; n++)
            {
                byte rail = track[cell];
                var (a, b, raised) = Rails.Ends(rail);
                // The cart leaves by whichever end it did not enter by.
                int to = from == a ? b : a;
                var end = Rails.Along(rail, from, 1);
                // Leaving by the raised end of a slope leads one block up.
                var next = (x: cell.x + Rails.DX[to], y: cell.y + (raised == to ? 1 : 0), z: cell.z + Rails.DZ[to]);
                // The side opposite the one left by, e.g. leaving by 1 enters the next piece by 3.
                from = (to + 2) & 3;
                Assert.True(Rails.Joins(track[next], from));
                var start = Rails.Along(track[next], from, 0);
                // The end of this piece at t = 1 and the start of the next at t = 0 must be the
                // same world point.
                Assert.Equal(cell.x + end.x, next.x + start.x, 1e-4f);
                Assert.Equal(cell.y + end.y, next.y + start.y, 1e-4f);
                Assert.Equal(cell.z + end.z, next.z + start.z, 1e-4f);
                cell = next;
            }
            Assert.Equal((2, 1, 1), cell);
            var mid = Rails.Along(Blocks.RailCorner + 1, 2, 0.5f);    // on the quarter circle round the corner (1, 1)
            Assert.Equal(0.5f, MathF.Sqrt((1 - mid.x) * (1 - mid.x) + mid.z * mid.z), 1e-4f);
            // Half way along the slope is half a block up.
            Assert.Equal(0.5f, Rails.Along(Blocks.RailSlope + 1, 3, 0.5f).y, 1e-4f);
        }

        [Fact]
        public void SweepStopsAtAWallAndOnAFloorAndFitsATwoHighGap()
        {
            // a floor below y 64; a wall at x 5; at x 8 a wall with a gap of two (or, at z 3, one) above the floor
            byte World(int x, int y, int z) => y < 64 || x == 5 && z < 0 || x == 8 && y > (z == 3 ? 64 : 65) ? Blocks.Stone : Blocks.Air;
            // Arguments are x, y, z, the half width 0.3, the height 1.8, the axis (0 x, 1 y) and
            // the distance; the result is how far the body gets. Falling from 65 it lands on the
            // floor at 64: -1.
            Assert.Equal(-1f, Body.Sweep(World, 0.5f, 65, 0.5f, 0.3f, 1.8f, 1, -3f), 4);
            // The front face starts at 3.8 and stops at the wall at 5: 1.2.
            Assert.Equal(1.2f, Body.Sweep(World, 3.5f, 64, -0.5f, 0.3f, 1.8f, 0, 3f), 4);
            Assert.False(Body.Blocked(World, 4.7f, 64, -0.5f, 0.3f, 1.8f));              // resting against it is not being in it
            // The wall at x 5 only runs where z < 0, and the body spans z 0.2 to 0.8, so it moves
            // the full 3 and fits the two-high gap at x 8.
            Assert.Equal(3f, Body.Sweep(World, 6.5f, 64, 0.5f, 0.3f, 1.8f, 0, 3f), 4);
            // At z 3 only y 64 is open, too low for 1.8, so it stops at 8 - 0.3 = 7.7: 1.2.
            Assert.Equal(1.2f, Body.Sweep(World, 6.5f, 64, 3.5f, 0.3f, 1.8f, 0, 3f), 4);
        }
    }
}
