/*
 * Checks the binary message formats. Each payload must decode back to the values it was encoded
 * from, and any byte too few or too many must make decoding fail. Out-of-range values must be
 * rejected on decode. Large sets of strokes or removed ids must split into chunks no larger than
 * Wire.MaxPayload. Payloads supplies one valid message of every kind to the length checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PeldeBex.Rista.Tests
{
    public class WireTests
    {
        /// <summary>
        /// Wraps one stroke in a message with token 42, so the token's round trip can be checked.
        /// </summary>
        private static StrokesMessage One(Stroke s)
        {
            var m = new StrokesMessage { Token = 42 };
            m.Strokes.Add(s);
            return m;
        }

        [Fact]
        public void EveryPayloadRoundTrips()
        {
            // Three points from x -24576, the lowest valid coordinate, keep the range edge intact.
            // The Xs come back as -24576 to -24574, then the Zs as 0, -1 and -2.
            Assert.True(Wire.TryDecodeAdd(Wire.EncodeAdd(Make.Request(3, 4, 1, -24576)), out AddRequest add));
            Assert.Equal((7, 4, 1), (add.Token, (int)add.Color, (int)add.Width));
            Assert.Equal(new[] { -24576, -24575, -24574, 0, -1, -2 }, add.Xs.Concat(add.Zs));

            // Id 12, owner -3, day 9 and points (1,2),(3,4). A negative owner, a non-ASCII name
            // and colour 5 must all survive the trip.
            Stroke s = Make.Line(12, -3, 9, 1, 2, 3, 4);
            s.Name = "Åsa the Bold"; s.Color = 5; s.Width = 1;
            Assert.True(Wire.TryDecodeStrokes(Wire.EncodeStrokes(One(s)), out StrokesMessage m));
            Stroke r = m.Strokes.Single();
            // A single strokes message carries no reset; only the first snapshot chunk does.
            Assert.Equal((42, false), (m.Token, m.Reset));
            Assert.Equal((12L, -3L, s.Name, 5, 1, 9), (r.Id, r.Owner, r.Name, r.Color, r.Width, r.Day));
            Assert.Equal(s.Xs.Concat(s.Zs), r.Xs.Concat(r.Zs));

            // long.MaxValue checks full 64-bit ids, and the clear target may be negative.
            Assert.True(Wire.TryDecodeErase(Wire.EncodeErase(new List<long> { 3, long.MaxValue }), out List<long> erase));
            Assert.Equal(new[] { 3, long.MaxValue }, erase);
            Assert.True(Wire.TryDecodeClear(Wire.EncodeClear(ClearMode.Owner, -77), out ClearMode mode, out long target));
            Assert.Equal((ClearMode.Owner, -77L), (mode, target));
            Assert.True(Wire.TryDecodeRefused(Wire.EncodeRefused(-5, Refusal.NotAdmin), out int token, out Refusal why));
            Assert.Equal((-5, Refusal.NotAdmin), (token, why));
        }

        // Each payload as encoded, to cut and pad.
        private static IEnumerable<(byte[] data, Func<byte[], bool> decode)> Payloads()
        {
            yield return (Wire.EncodeAdd(Make.Request()), d => Wire.TryDecodeAdd(d, out _));
            yield return (Wire.EncodeStrokes(One(Make.Line(1, 1))), d => Wire.TryDecodeStrokes(d, out _));
            yield return (Wire.EncodeErase(new List<long> { 1, 2 }), d => Wire.TryDecodeErase(d, out _));
            // EncodeRemoved returns a list of chunks, and one id fits in the first.
            yield return (Wire.EncodeRemoved(new List<long> { 1 })[0], d => Wire.TryDecodeRemoved(d, out _));
            yield return (Wire.EncodeClear(ClearMode.All, 0), d => Wire.TryDecodeClear(d, out _, out _));
            yield return (Wire.EncodeRefused(1, Refusal.TooFast), d => Wire.TryDecodeRefused(d, out _, out _));
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(1)]
        public void ShortOrLongInputIsRefused(int change)
        {
            // Each valid payload decodes, but a copy one byte shorter, or one longer with a
            // trailing zero, must be refused. The decoders therefore need the exact length.
            foreach (var (data, decode) in Payloads())
            {
                Assert.True(decode(data));
                var changed = new byte[data.Length + change];
                Array.Copy(data, changed, Math.Min(data.Length, changed.Length));
                Assert.False(decode(changed));
            }
            // A null buffer gives false rather than an exception.
            Assert.False(Wire.TryDecodeAdd(null, out _));
        }

        [Fact]
        public void OutOfRangeInputIsRefused()
        {
            // 201 points is one over the limit, so a full decode refuses it. TryPeekAdd still
            // reads its token and point count. A single point is refused too, and 7 bytes are too
            // few to peek.
            byte[] many = Wire.EncodeAdd(Make.Request(201));
            Assert.False(Wire.TryDecodeAdd(many, out _));
            Assert.True(Wire.TryPeekAdd(many, out int token, out int points));
            Assert.Equal((7, 201), (token, points));
            Assert.False(Wire.TryDecodeAdd(Wire.EncodeAdd(Make.Request(1)), out _));
            Assert.False(Wire.TryPeekAdd(new byte[7], out _, out _));

            Stroke badColor = Make.Line(1, 1); badColor.Color = 6;
            // A coordinate of 24577, colour 6 or id 0 each make the whole message fail.
            foreach (Stroke s in new[] { Make.Line(1, 1, 0, 0, 0, 0, 24577), badColor, Make.Line(0, 1) })
                Assert.False(Wire.TryDecodeStrokes(Wire.EncodeStrokes(One(s)), out _));

            // An erase with id 0 or with 65 ids is refused. Clear accepts no mode None or 4, and a
            // refusal cannot carry None or 8.
            Assert.False(Wire.TryDecodeErase(Wire.EncodeErase(new List<long> { 0 }), out _));
            Assert.False(Wire.TryDecodeErase(Wire.EncodeErase(new long[65]), out _));
            Assert.False(Wire.TryDecodeClear(Wire.EncodeClear(ClearMode.None, 0), out _, out _));
            Assert.False(Wire.TryDecodeClear(Wire.EncodeClear((ClearMode)4, 0), out _, out _));
            Assert.False(Wire.TryDecodeRefused(Wire.EncodeRefused(1, Refusal.None), out _, out _));
            Assert.False(Wire.TryDecodeRefused(Wire.EncodeRefused(1, (Refusal)8), out _, out _));
        }

        [Fact]
        public void SnapshotComesInChunksWithinTheBoundResetFirst()
        {
            var all = new List<Stroke>();
            // A hundred strokes of 200 points each are too big for one payload, so several chunks
            // are needed.
            for (int i = 1; i <= 100; i++) all.Add(Make.Line(i, i, 0, Enumerable.Range(0, 400).ToArray()));
            List<byte[]> chunks = Wire.EncodeSnapshot(all);
            Assert.True(chunks.Count > 1);
            var back = new List<long>();
            for (int i = 0; i < chunks.Count; i++)
            {
                Assert.InRange(chunks[i].Length, 1, Wire.MaxPayload);
                Assert.True(Wire.TryDecodeStrokes(chunks[i], out StrokesMessage m));
                // Only the first chunk carries Reset. Read in order, the chunks give back every id
                // in the original order.
                Assert.Equal(i == 0, m.Reset);
                back.AddRange(m.Strokes.Select(s => s.Id));
            }
            Assert.Equal(all.Select(s => s.Id), back);

            // An empty snapshot still yields exactly one chunk, a reset with no strokes.
            byte[] empty = Wire.EncodeSnapshot(new Stroke[0]).Single();
            Assert.True(Wire.TryDecodeStrokes(empty, out StrokesMessage none));
            Assert.True(none.Reset);
            Assert.Empty(none.Strokes);
        }

        [Fact]
        public void RemovedIdsComeInChunksWithinTheBound()
        {
            // Ten thousand ids must split into chunks within MaxPayload and come back complete and
            // in order.
            var ids = Enumerable.Range(1, 10000).Select(i => (long)i).ToList();
            var back = new List<long>();
            foreach (byte[] chunk in Wire.EncodeRemoved(ids))
            {
                Assert.InRange(chunk.Length, 1, Wire.MaxPayload);
                Assert.True(Wire.TryDecodeRemoved(chunk, out List<long> part));
                back.AddRange(part);
            }
            Assert.Equal(ids, back);
        }
    }
}
