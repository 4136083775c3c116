/*
 * Drives the stroke service's handlers directly. It checks that each broken add rule is refused
 * with its own reason and stores nothing, and that accepted lines get sequential ids and their own
 * copy of the points. It also checks that erase and clear respect ownership and admin rights, and
 * that the per-sender rate limit applies only when the call asks for it.
 */
using System.Collections.Generic;
using Xunit;

namespace PeldeBex.Rista.Tests
{
    public class ServiceTests
    {
        private static AddOutcome Add(StrokeService svc, long owner, AddRequest r = null, double now = 0, bool limited = false)
        {
            // The first argument is owner times ten, so owner 1 sends as 10, the key that
            // Forget(10) later drops. The 3 becomes the stroke's Day, as the accepted-line test
            // checks.
            return svc.HandleAdd(owner * 10, owner, "P" + owner, r ?? Make.Request(), now, 3, limited);
        }

        /// <summary>
        /// Each row breaks one rule: one point, 201 points, colour 6, width 2, or a start at x
        /// 24576. With two points stepping one unit in x, the second point lands at 24577, past the
        /// map edge.
        /// </summary>
        [Theory]
        [InlineData(1, 0, 0, 0, (int)Refusal.Invalid)]
        [InlineData(201, 0, 0, 0, (int)Refusal.TooManyPoints)]
        [InlineData(2, 6, 0, 0, (int)Refusal.BadColor)]
        [InlineData(2, 0, 2, 0, (int)Refusal.BadWidth)]
        [InlineData(2, 0, 0, 24576, (int)Refusal.OffMap)]
        public void EachBrokenRuleHasItsRefusal(int points, int color, int width, int x, int refusal)
        {
            var svc = new StrokeService();
            Assert.Equal((Refusal)refusal, Add(svc, 1, Make.Request(points, color, width, x)).Refused);
            // A refused add must leave the store empty.
            Assert.Equal(0, svc.Store.Count);
            Assert.NotEqual("", RefusalText.For((Refusal)refusal));
            Assert.Equal("", RefusalText.For(Refusal.None));
        }

        [Fact]
        public void AnAcceptedLineGetsTheNextIdTheDayAndItsOwnPoints()
        {
            var svc = new StrokeService();
            AddRequest r = Make.Request(2, 3, 1);
            AddOutcome a = Add(svc, 1, r), b = Add(svc, 2);
            Assert.Equal((1L, 2L), (a.Stroke.Id, b.Stroke.Id));
            Assert.Equal((1L, "P1", 3, 1, 3), (a.Stroke.Owner, a.Stroke.Name, a.Stroke.Color, a.Stroke.Width, a.Stroke.Day));
            // Changing the request's array after the add must not reach the stored stroke, so the
            // service stores its own copy of the points.
            r.Xs[0] = 99;
            Assert.Equal(0, svc.Store.Get(1).Xs[0]);
        }

        [Fact]
        public void EraseRemovesOnlyTheAskersOwnLinesUnlessAdmin()
        {
            var svc = new StrokeService();
            long mine = Add(svc, 1).Stroke.Id, theirs = Add(svc, 2).Stroke.Id;
            // Id 99 does not exist and theirs belongs to owner 2, so without admin only mine comes
            // back as erased. With admin, the other owner's line goes too.
            Assert.Equal(new List<long> { mine }, svc.HandleErase(1, new[] { mine, theirs, 99L }, false));
            Assert.NotNull(svc.Store.Get(theirs));
            Assert.Equal(new List<long> { theirs }, svc.HandleErase(1, new[] { theirs }, true));
            Assert.Equal(0, svc.Store.Count);
        }

        /// <summary>
        /// The store holds owners 1, 2 and 2, and the asker is 1 with target 2. Mine removes the
        /// asker's one line and leaves "2 2". Owner with admin removes both of the target's lines
        /// and leaves "1". A refused request or the None mode leaves all three.
        /// </summary>
        [Theory]
        [InlineData((int)ClearMode.Mine, false, (int)Refusal.None, "2 2")]
        [InlineData((int)ClearMode.Owner, false, (int)Refusal.NotAdmin, "1 2 2")]
        [InlineData((int)ClearMode.All, false, (int)Refusal.NotAdmin, "1 2 2")]
        [InlineData((int)ClearMode.Owner, true, (int)Refusal.None, "1")]
        [InlineData((int)ClearMode.All, true, (int)Refusal.None, "")]
        [InlineData((int)ClearMode.None, true, (int)Refusal.Invalid, "1 2 2")]
        public void ClearModesAndWhoMayUseThem(int mode, bool admin, int refusal, string left)
        {
            var svc = new StrokeService();
            Add(svc, 1); Add(svc, 2); Add(svc, 2);
            svc.HandleClear(1, (ClearMode)mode, 2, admin, out Refusal reason);
            Assert.Equal((Refusal)refusal, reason);
            Assert.Equal(left, string.Join(" ", svc.Store.Snapshot().ConvertAll(s => s.Owner)));
        }

        [Fact]
        public void TheRateLimitHoldsEachSenderWhenLimitedUntilForgotten()
        {
            // t is the time one token takes to refill, so at time t exactly one more limited add
            // passes.
            double t = 1 / StrokeService.RatePerSecond;
            var svc = new StrokeService();
            for (int i = 0; i < StrokeService.RateBurst; i++) Assert.True(Add(svc, 1, null, 0, true).Ok);
            Assert.Equal(Refusal.TooFast, Add(svc, 1, null, 0, true).Refused);
            Assert.True(Add(svc, 2, null, 0, true).Ok);
            // An unlimited add passes even while owner 1's bucket is empty.
            Assert.True(Add(svc, 1, null, 0, false).Ok);
            Assert.True(Add(svc, 1, null, t, true).Ok);
            Assert.False(Add(svc, 1, null, t, true).Ok);
            // Forgetting key 10 drops owner 1's bucket, so it starts full again at the same time.
            svc.Forget(10);
            Assert.True(Add(svc, 1, null, t, true).Ok);
        }
    }
}
