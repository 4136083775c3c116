/*
 * Builds test data and checks the stroke store. Make.Line turns flat x,z pairs into a stroke,
 * defaulting to a 10-unit, two-point segment. Make.Request builds an add request whose points step
 * one unit up in x and one down in z from a starting x. The store tests cover restoring saved
 * lines with validation, finding own lines near a point, fading by age, version and dirty
 * tracking, and per-owner lookups.
 */
using System.Collections.Generic;
using Xunit;

namespace PeldeBex.Rista.Tests
{
    internal static class Make
    {
        /// <summary>
        /// xz alternates x and z. Its length is halved with integer division, so an odd trailing
        /// value is ignored.
        /// </summary>
        public static Stroke Line(long id, long owner, int day = 0, params int[] xz)
        {
            if (xz.Length == 0) xz = new[] { 0, 0, 10, 0 };
            var s = new Stroke { Id = id, Owner = owner, Name = "P" + owner, Day = day, Xs = new int[xz.Length / 2], Zs = new int[xz.Length / 2] };
            for (int i = 0; i < s.Xs.Length; i++) { s.Xs[i] = xz[2 * i]; s.Zs[i] = xz[2 * i + 1]; }
            return s;
        }

        public static AddRequest Request(int points = 2, int color = 0, int width = 0, int x = 0)
        {
            // Token 7 is the value the wire tests expect back.
            var r = new AddRequest { Token = 7, Color = (byte)color, Width = (byte)width, Xs = new int[points], Zs = new int[points] };
            for (int i = 0; i < points; i++) { r.Xs[i] = x + i; r.Zs[i] = -i; }
            return r;
        }
    }

    public class StoreTests
    {
        [Fact]
        public void RestoreSkipsUnusableLinesAndMovesNextIdPastTheLast()
        {
            var store = new StrokeStore();
            Stroke badColor = Make.Line(4, 1); badColor.Color = 6;
            Stroke badWidth = Make.Line(5, 1); badWidth.Width = 2;
            var lines = new List<Stroke>
            {
                Make.Line(9, 1), null, Make.Line(9, 2), Make.Line(0, 1), Make.Line(3, 1, -1),
                Make.Line(6, 1, 0, 0, 0), Make.Line(7, 1, 0, 0, 0, 24577, 0), badColor, badWidth, Make.Line(2, 1),
            };
            // Restore returns how many of the ten entries it skipped, here 8. It skips the null,
            // the second id 9 (owner 1's stays), id 0, day -1, the one-point line, the point at
            // 24577, colour 6 and width 2. Ids 2 and 9 remain, and NextId is the highest kept id
            // plus one.
            Assert.Equal(8, store.Restore(lines, 4));
            Assert.Equal(new long[] { 2, 9 }, store.Snapshot().ConvertAll(s => s.Id));
            Assert.Equal(1, store.Get(9).Owner);
            Assert.Equal(10, store.NextId);
        }

        [Fact]
        public void OwnNearFindsOwnLinesPassingWithinTheRadius()
        {
            var store = new StrokeStore();
            store.Put(Make.Line(1, 1, 0, -100, 0, 100, 0));   // passes 5 from (0, 5), both points far
            store.Put(Make.Line(2, 1, 0, 0, 20, 10, 20));     // 15 away
            store.Put(Make.Line(3, 2, 0, -100, 0, 100, 0));   // another owner's
            Assert.Equal(new long[] { 1 }, store.OwnNear(1, 0, 5, 5));
            Assert.Equal(new long[] { 1, 2 }, store.OwnNear(1, 0, 5, 15));
            Assert.Empty(store.OwnNear(1, double.NaN, double.NaN, 15));   // a point that is no number
        }

        [Fact]
        public void FadeRemovesLinesThatReachedTheAge()
        {
            var store = new StrokeStore();
            store.Put(Make.Line(1, 1, 2));
            store.Put(Make.Line(2, 1, 3));
            store.Put(Make.Line(3, 1, 4));
            // Fade with 0 days fades nothing. With 2 days on day 5, lines from days 2 and 3 are at
            // least 2 days old and go, while day 4 stays.
            Assert.Empty(store.Fade(5, 0));
            Assert.Equal(new long[] { 1, 2 }, store.Fade(5, 2));
            Assert.Equal(new long[] { 3 }, store.Snapshot().ConvertAll(s => s.Id));
        }

        [Fact]
        public void VersionAndDirtyFollowEveryChangeAndOnlyChanges()
        {
            var store = new StrokeStore();
            store.Put(Make.Line(1, 1));
            // Version counts changes and Dirty marks unsaved ones. Removing an unknown id changes
            // neither, a real removal bumps both, and even restoring an empty list counts as a
            // change.
            Assert.Equal((1, true), (store.Version, store.Dirty));
            store.ClearDirty();
            Assert.False(store.Remove(5));
            Assert.Equal((1, false), (store.Version, store.Dirty));
            Assert.True(store.Remove(1));
            Assert.Equal((2, true), (store.Version, store.Dirty));
            store.Restore(new Stroke[0], 1);
            Assert.Equal(3, store.Version);
        }

        [Fact]
        public void OwnersHaveTheirLatestNameAndLastOfIsTheNewest()
        {
            var store = new StrokeStore();
            store.Put(Make.Line(1, 5));
            store.Put(Make.Line(2, 6));
            Stroke renamed = Make.Line(3, 5); renamed.Name = "Later";
            store.Put(renamed);
            // Each owner appears once with the name from their newest line. LastOf gives the
            // newest line, or null for an owner with none.
            Assert.Equal("5 Later, 6 P6", string.Join(", ", store.Owners().ConvertAll(o => o.Key + " " + o.Value)));
            Assert.Equal(3, store.LastOf(5).Id);
            Assert.Null(store.LastOf(7));
        }
    }
}
