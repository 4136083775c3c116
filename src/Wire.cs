using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PeldeBex.Rista
{
    // The payloads, little-endian. Every reader takes the whole array or nothing: a short, long or
    // out-of-range payload fails closed.
    //
    //   add      token i32, colour u8, width u8, count u16, count x (x i32, z i32)
    //   ids      count u16, count x id i64                      (erase and removed)
    //   clear    mode u8, target i64
    //   strokes  token i32, reset u8, count u16, count x stroke
    //   stroke   id i64, owner i64, name (u8 length, UTF-8), colour u8, width u8, day i32, count u16, points
    //   refused  token i32, reason u8
    internal static class Wire
    {
        // Net.TryRead takes no payload over this.
        public const int MaxPayload = 65536;
        // ClientState sends erases in batches of 64.
        public const int MaxEraseIds = 64;
        public const int RemovedPerChunk = 4096;
        // 64 characters are at most 192 UTF-8 bytes, which fits the name's one-byte length.
        public const int MaxNameChars = 64;

        private const int StrokesHeader = 7;

        public static byte[] EncodeAdd(AddRequest r)
        {
            return Write(w =>
            {
                w.Write(r.Token); w.Write(r.Color); w.Write(r.Width);
                WritePoints(w, r.Xs, r.Zs, r.Xs.Length);
            });
        }

        // Colour, width and points are left to the service, so that its refusal can say which was wrong.
        public static bool TryDecodeAdd(byte[] data, out AddRequest request)
        {
            request = null;
            var r = new Reader(data);
            var q = new AddRequest { Token = r.I32(), Color = r.U8(), Width = r.U8() };
            int n = r.U16();
            if (!r.Ok || n < Rules.MinPoints || n > Rules.MaxPoints) return false;
            r.Points(n, out q.Xs, out q.Zs);
            if (!r.Done) return false;
            request = q;
            return true;
        }

        // The token and claimed point count of an add that may not decode, so it can still be answered.
        public static bool TryPeekAdd(byte[] data, out int token, out int points)
        {
            var r = new Reader(data);
            token = r.I32(); r.U8(); r.U8(); points = r.U16();
            return r.Ok;
        }

        public static byte[] EncodeErase(IList<long> ids) { return EncodeIds(ids, 0, ids.Count); }

        public static bool TryDecodeErase(byte[] data, out List<long> ids) { return TryDecodeIds(data, MaxEraseIds, out ids); }

        public static List<byte[]> EncodeRemoved(IList<long> ids)
        {
            var chunks = new List<byte[]>();
            for (int at = 0; at < ids.Count; at += RemovedPerChunk)
                chunks.Add(EncodeIds(ids, at, Math.Min(RemovedPerChunk, ids.Count - at)));
            return chunks;
        }

        public static bool TryDecodeRemoved(byte[] data, out List<long> ids) { return TryDecodeIds(data, RemovedPerChunk, out ids); }

        public static byte[] EncodeClear(ClearMode mode, long target)
        {
            return Write(w => { w.Write((byte)mode); w.Write(target); });
        }

        public static bool TryDecodeClear(byte[] data, out ClearMode mode, out long target)
        {
            var r = new Reader(data);
            mode = (ClearMode)r.U8();
            target = r.I64();
            bool ok = r.Done && mode >= ClearMode.All && mode <= ClearMode.Mine;
            if (!ok) { mode = ClearMode.None; target = 0; }
            return ok;
        }

        public static byte[] EncodeRefused(int token, Refusal reason)
        {
            return Write(w => { w.Write(token); w.Write((byte)reason); });
        }

        public static bool TryDecodeRefused(byte[] data, out int token, out Refusal reason)
        {
            var r = new Reader(data);
            token = r.I32();
            reason = (Refusal)r.U8();
            // NotAdmin is the last reason; a refusal without one says nothing.
            bool ok = r.Done && reason > Refusal.None && reason <= Refusal.NotAdmin;
            if (!ok) { token = 0; reason = Refusal.None; }
            return ok;
        }

        public static byte[] EncodeStrokes(StrokesMessage m)
        {
            var parts = new List<byte[]>();
            foreach (Stroke s in m.Strokes) parts.Add(StrokeBytes(s));
            return Join(m.Token, m.Reset, parts);
        }

        // Received lines must pass the same rules as stored ones.
        public static bool TryDecodeStrokes(byte[] data, out StrokesMessage message)
        {
            message = null;
            var r = new Reader(data);
            var m = new StrokesMessage { Token = r.I32() };
            int reset = r.U8(), n = r.U16();
            if (!r.Ok || reset > 1) return false;
            m.Reset = reset == 1;
            for (int i = 0; i < n; i++)
            {
                var s = new Stroke { Id = r.I64(), Owner = r.I64(), Name = r.Text(), Color = r.U8(), Width = r.U8(), Day = r.I32() };
                int count = r.U16();
                if (!r.Ok || count > Rules.MaxPoints) return false;
                r.Points(count, out s.Xs, out s.Zs);
                if (!r.Ok || !s.Usable) return false;
                m.Strokes.Add(s);
            }
            if (!r.Done) return false;
            message = m;
            return true;
        }

        // The whole store in chunks within the bound. The first chunk is marked Reset so the receiver
        // drops what it had; an empty store still sends that one chunk.
        public static List<byte[]> EncodeSnapshot(IList<Stroke> strokes)
        {
            var chunks = new List<byte[]>();
            var part = new List<byte[]>();
            int size = StrokesHeader;
            foreach (Stroke s in strokes)
            {
                byte[] one = StrokeBytes(s);
                if (part.Count > 0 && size + one.Length > MaxPayload)
                {
                    chunks.Add(Join(0, chunks.Count == 0, part));
                    part.Clear();
                    size = StrokesHeader;
                }
                part.Add(one);
                size += one.Length;
            }
            if (part.Count > 0 || chunks.Count == 0) chunks.Add(Join(0, chunks.Count == 0, part));
            return chunks;
        }

        // ---- helpers ------------------------------------------------------------------------

        private static byte[] Write(Action<BinaryWriter> body)
        {
            using (var ms = new MemoryStream())
            {
                using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) body(w);
                return ms.ToArray();
            }
        }

        private static byte[] StrokeBytes(Stroke s)
        {
            return Write(w =>
            {
                w.Write(s.Id); w.Write(s.Owner);
                string name = s.Name ?? "";
                if (name.Length > MaxNameChars) name = name.Substring(0, MaxNameChars);
                byte[] text = Encoding.UTF8.GetBytes(name);
                w.Write((byte)text.Length); w.Write(text);
                w.Write((byte)s.Color); w.Write((byte)s.Width); w.Write(s.Day);
                WritePoints(w, s.Xs, s.Zs, s.Count);
            });
        }

        // The point list of an add and of a stroke: count u16, then x and z of each point.
        private static void WritePoints(BinaryWriter w, int[] xs, int[] zs, int n)
        {
            w.Write((ushort)n);
            for (int i = 0; i < n; i++) { w.Write(xs[i]); w.Write(zs[i]); }
        }

        private static byte[] Join(int token, bool reset, List<byte[]> strokes)
        {
            return Write(w =>
            {
                w.Write(token); w.Write((byte)(reset ? 1 : 0)); w.Write((ushort)strokes.Count);
                foreach (byte[] b in strokes) w.Write(b);
            });
        }

        private static byte[] EncodeIds(IList<long> ids, int from, int count)
        {
            return Write(w =>
            {
                w.Write((ushort)count);
                for (int i = from; i < from + count; i++) w.Write(ids[i]);
            });
        }

        // An empty list or an id below 1 is out of range: ids start at 1.
        private static bool TryDecodeIds(byte[] data, int max, out List<long> ids)
        {
            ids = null;
            var r = new Reader(data);
            int n = r.U16();
            if (!r.Ok || n < 1 || n > max) return false;
            var list = new List<long>(n);
            for (int i = 0; i < n; i++)
            {
                long id = r.I64();
                if (id < 1) return false;
                list.Add(id);
            }
            if (!r.Done) return false;
            ids = list;
            return true;
        }

        // Reads forward; once a read runs past the end it stays failed and returns zeros.
        private sealed class Reader
        {
            private readonly byte[] _d;
            private int _p;
            public bool Ok = true;

            public Reader(byte[] data) { _d = data ?? Array.Empty<byte>(); }

            public bool Done => Ok && _p == _d.Length;

            private bool Take(int n)
            {
                if (!Ok || _d.Length - _p < n) { Ok = false; return false; }
                _p += n;
                return true;
            }

            public byte U8() { return Take(1) ? _d[_p - 1] : (byte)0; }
            public int U16() { return Take(2) ? BinaryPrimitives.ReadUInt16LittleEndian(_d.AsSpan(_p - 2)) : 0; }
            public int I32() { return Take(4) ? BinaryPrimitives.ReadInt32LittleEndian(_d.AsSpan(_p - 4)) : 0; }
            public long I64() { return Take(8) ? BinaryPrimitives.ReadInt64LittleEndian(_d.AsSpan(_p - 8)) : 0; }
            public void Points(int n, out int[] xs, out int[] zs)
            {
                xs = new int[n]; zs = new int[n];
                for (int i = 0; i < n; i++) { xs[i] = I32(); zs[i] = I32(); }
            }

            public string Text()
            {
                int n = U8();
                return Take(n) ? Encoding.UTF8.GetString(_d, _p - n, n) : "";
            }
        }
    }
}
