/*
 * Checks the geometry and throttling helpers. These are the conversion between metres and
 * half-metre map units with its bounds, point-to-segment distance, and the point reduction that
 * thins a line. It also covers the builder that collects pointer positions into a stroke, the
 * keyed token-bucket rate limiter, and where the panel is placed among areas it must avoid.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PeldeBex.Rista.Tests
{
    public class ShapeTests
    {
        [Fact]
        public void UnitsAreHalfMetresOnTheMapAndTheRestIsRefused()
        {
            // 10.3 metres doubles to 20.6 and becomes 21 units, and 21 units halve back to 10.5
            // metres. Non-finite or far off-map input gives int.MinValue, and coordinates are
            // valid from -24576 to 24576 units.
            Assert.Equal((21, 10.5f), (Rules.ToUnits(10.3), Rules.ToMetres(21)));
            foreach (double bad in new[] { double.NaN, double.PositiveInfinity, -1e10 }) Assert.Equal(int.MinValue, Rules.ToUnits(bad));
            Assert.True(Rules.CoordOk(-24576) && Rules.CoordOk(24576) && !Rules.CoordOk(24577));
            Assert.True(Rules.ColorOk(5) && !Rules.ColorOk(6) && !Rules.ColorOk(-1));
            // These are squared distances to a segment. (5,5) lies 5 above the middle of
            // (0,0)-(10,0), giving 25. (13,4) is nearest the end (10,0), giving 9+16=25. A
            // zero-length segment measures to its single point, giving 1+1=2.
            Assert.Equal(25, Stroke.SegmentDistanceSq(5, 5, 0, 0, 10, 0));
            Assert.Equal(25, Stroke.SegmentDistanceSq(13, 4, 0, 0, 10, 0));
            Assert.Equal(2, Stroke.SegmentDistanceSq(1, 1, 0, 0, 0, 0));
        }

        [Fact]
        public void ReduceDropsRepeatsAndFlatPointsAndKeepsTheFarthest()
        {
            var xs = new List<int> { 0, 5, 5, 10, 20 };
            var zs = new List<int> { 0, 4, 4, 8, 0 };
            // The repeated (5,4) is dropped, and (5,4) lies on the straight run from (0,0) to
            // (10,8). Only the corner (10,8) survives between the ends.
            Simplify.Reduce(xs, zs, 10, 1.0);
            Assert.Equal(new[] { 0, 10, 20 }, xs);
            Assert.Equal(new[] { 0, 8, 0 }, zs);
            var cx = new List<int> { 0, 1, 2, 3, 4 };
            var cz = new List<int> { 0, 2, 0, 9, 0 };
            // With room for three points and no tolerance, only the interior point farthest from
            // the end-to-end line, (3,9), stays beside the ends.
            Simplify.Reduce(cx, cz, 3, 0);
            Assert.Equal(new[] { 0, 3, 4 }, cx);
            // A point as far out as the one that split its span comes after it.
            var tx = new List<int> { 0, 20, 50, 100 };
            var tz = new List<int> { 0, -9, 10, 0 };
            // (50,10) is 10 from the base line and (20,-9) only 9, so the farther one is kept when
            // three points are allowed.
            Simplify.Reduce(tx, tz, 3, 0);
            Assert.Equal(new[] { 0, 50, 100 }, tx);
        }

        [Fact]
        public void BuilderTakesPointsOnTheMapAStepApartAndStaysBounded()
        {
            // A point must be far enough from the last kept one. 1 metre is 2 units and is
            // refused, 3 metres is 6 units and is kept, and 12288.5 metres is 24577 units and
            // falls off the map.
            var b = new StrokeBuilder(4);
            // Finish refuses an empty builder.
            Assert.False(b.Finish(out _, out _));
            Assert.True(b.Add(0, 0));
            Assert.False(b.Add(1, 0));
            Assert.False(b.Add(float.NaN, 0));
            Assert.False(b.Add(12288.5f, 0));
            Assert.True(b.Add(3, 0));
            Assert.Equal(new[] { 0, 6 }, b.Xs);
            // After 600 adds, no more than 200 points are held at any step. Finish still keeps the
            // first point and the last one, at 3 × 599 metres, which is 3594 units.
            for (int i = 2; i < 600; i++) { b.Add(3 * i, i % 2 * 7); Assert.True(b.Count <= 200); }
            Assert.True(b.Finish(out int[] xs, out _));
            Assert.InRange(xs.Length, 2, 200);
            Assert.Equal((0, 6 * 599), (xs[0], xs[xs.Length - 1]));
        }

        [Fact]
        public void RateLimiterRefillsAtTheRateWithinMaxKeys()
        {
            // Burst 5, refill 2 per second. Five takes empty key 1, and at 1.5 seconds three
            // tokens have come back. A later call stamped 1.0, earlier than the last, gets
            // nothing.
            var r = new RateLimiter(5, 2);
            for (int i = 0; i < 5; i++) Assert.True(r.TryTake(1, 0));
            Assert.False(r.TryTake(1, 0));
            Assert.Equal(3, Enumerable.Range(0, 4).Count(_ => r.TryTake(1, 1.5)));
            Assert.False(r.TryTake(1, 1.0));
            // 600 distinct keys at rising times must not grow the table beyond MaxKeys.
            for (int k = 0; k < 600; k++) r.TryTake(100 + k, 2 + k);
            Assert.InRange(r.Count, 1, RateLimiter.MaxKeys);
        }

        [Theory]
        [InlineData("", "bottom-left", 10, 10)]
        [InlineData("0,0,200,200", "top-left", 10, 390)]
        [InlineData("0,0,150,150 0,300,150,200", "below", 10, 190)]
        [InlineData("1,0,500,120 1,380,500,120", "scan", 10, 122)]
        [InlineData("0,0,500,500", "overlaps", 10, 10)]
        public void PanelGoesToTheFirstFreeSpot(string avoid, string where, float x, float y)
        {
            var boxes = avoid.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Split(',').Select(float.Parse).ToArray()).Select(v => new Area(v[0], v[1], v[2], v[3])).ToList();
            // The panel is 100 square in a 500 square area with a 10 margin. Free, it sits at
            // (10,10). A box over that corner sends it to the top at 500-10-100 = 390. With both
            // corners taken it sits under the upper box at 300-10-100 = 190. When it overlaps
            // wherever it goes, it falls back to (10,10).
            SpotChoice c = PanelSpot.Choose(new Area(0, 0, 500, 500), boxes, 100, 100, 10);
            Assert.Equal((where, x, y), (c.Where, c.Box.X, c.Box.Y));
        }
    }
}
