using System;
using System.Collections.Generic;

namespace PeldeBex.Rista
{
    // What a line may be. A stroke unit is half a metre, so whole units are fine enough for a
    // hand-drawn line and small enough to send.
    internal static class Rules
    {
        public const int MinPoints = 2;
        public const int MaxPoints = 200;
        // The map spans 12 m per pixel over 2048 pixels, 24576 m centred on 0: 12288 m or 24576
        // units either way.
        public const int MaxCoord = 24576;

        // int.MinValue marks a value that can't be converted; it is never a real coordinate.
        public static int ToUnits(double metres)
        {
            double u = Math.Round(metres * 2.0);
            if (double.IsNaN(u) || u <= int.MinValue || u > int.MaxValue) return int.MinValue;
            return (int)u;
        }

        public static float ToMetres(int units) { return units * 0.5f; }

        public static bool CoordOk(int units) { return units >= -MaxCoord && units <= MaxCoord; }

        public static bool ColorOk(int color) { return color >= 0 && color < Palette.Rgb.Length; }

        // The one check behind a new line, a loaded one and a received one, so the three agree.
        public static Refusal Check(int[] xs, int[] zs, int color, int width)
        {
            if (xs == null || zs == null || xs.Length != zs.Length || xs.Length < MinPoints) return Refusal.Invalid;
            if (xs.Length > MaxPoints) return Refusal.TooManyPoints;
            if (!ColorOk(color)) return Refusal.BadColor;
            if (width != 0 && width != 1) return Refusal.BadWidth;
            for (int i = 0; i < xs.Length; i++)
                if (!CoordOk(xs[i]) || !CoordOk(zs[i])) return Refusal.OffMap;
            return Refusal.None;
        }
    }

    // The pen colours, in the order ModConfig's Color setting names them.
    internal static class Palette
    {
        public static readonly byte[][] Rgb =
        {
            new byte[] { 214, 48, 39 },     // red
            new byte[] { 242, 166, 28 },    // amber
            new byte[] { 244, 242, 236 },   // white
            new byte[] { 58, 170, 72 },     // green
            new byte[] { 45, 110, 220 },    // blue
            new byte[] { 22, 20, 18 },      // black
        };
    }

    // One drawn line, in stroke units. Width 0 is thin, 1 thick; Day is the in-game day it was drawn.
    internal sealed class Stroke
    {
        public long Id;
        public long Owner;
        public string Name = "";
        public int Color;
        public int Width;
        public int Day;
        public int[] Xs;
        public int[] Zs;

        public int Count => Xs == null ? 0 : Xs.Length;

        public bool Usable => Id > 0 && Day >= 0 && Rules.Check(Xs, Zs, Color, Width) == Refusal.None;

        public static double SegmentDistanceSq(double px, double pz, double ax, double az, double bx, double bz)
        {
            double dx = bx - ax, dz = bz - az, len = dx * dx + dz * dz;
            // Where the point's foot falls along the segment, held to its ends; a zero-length
            // segment is its first point.
            double t = len > 0 ? ((px - ax) * dx + (pz - az) * dz) / len : 0;
            t = Math.Max(0, Math.Min(1, t));
            double ex = ax + t * dx - px, ez = az + t * dz - pz;
            return ex * ex + ez * ez;
        }
    }

    // A set of lines by id. It checks nothing on Put: the service and the wire format do that.
    internal sealed class StrokeStore
    {
        private readonly SortedDictionary<long, Stroke> _byId = new SortedDictionary<long, Stroke>();

        public int Count => _byId.Count;
        public long NextId { get; private set; } = 1;
        // Rises with every change, so a view can tell it must redraw without comparing lines.
        public int Version { get; private set; }
        public bool Dirty { get; private set; }

        public void ClearDirty() { Dirty = false; }

        public Stroke Get(long id)
        {
            Stroke s;
            return _byId.TryGetValue(id, out s) ? s : null;
        }

        public int CountOf(long owner)
        {
            int n = 0;
            foreach (Stroke s in _byId.Values) if (s.Owner == owner) n++;
            return n;
        }

        // Each author once, in the order of their first line, with the latest name they drew under.
        public List<KeyValuePair<long, string>> Owners()
        {
            var order = new List<long>();
            var names = new Dictionary<long, string>();
            foreach (Stroke s in _byId.Values)
            {
                string known;
                if (!names.TryGetValue(s.Owner, out known)) { order.Add(s.Owner); known = ""; }
                names[s.Owner] = string.IsNullOrEmpty(s.Name) ? known : s.Name;
            }
            var list = new List<KeyValuePair<long, string>>();
            foreach (long o in order) list.Add(new KeyValuePair<long, string>(o, names[o].Length > 0 ? names[o] : "unnamed"));
            return list;
        }

        // Ids rise, so the owner's highest id is the most recent line.
        public Stroke LastOf(long owner)
        {
            Stroke last = null;
            foreach (Stroke s in _byId.Values) if (s.Owner == owner) last = s;
            return last;
        }

        // The owner's lines that pass within radius of the point, all in units.
        public List<long> OwnNear(long owner, double x, double z, double radius)
        {
            var ids = new List<long>();
            if (!(radius >= 0)) return ids;
            double rsq = radius * radius;
            foreach (Stroke s in _byId.Values)
            {
                if (s.Owner != owner) continue;
                for (int i = 0; i + 1 < s.Count; i++)
                {
                    if (!(Stroke.SegmentDistanceSq(x, z, s.Xs[i], s.Zs[i], s.Xs[i + 1], s.Zs[i + 1]) <= rsq)) continue;
                    ids.Add(s.Id);
                    break;
                }
            }
            return ids;
        }

        public List<Stroke> Snapshot() { return new List<Stroke>(_byId.Values); }

        // Adds a line or replaces the one with its id.
        public void Put(Stroke s)
        {
            _byId[s.Id] = s;
            if (s.Id >= NextId) NextId = s.Id + 1;
            Changed();
        }

        public bool Remove(long id)
        {
            if (!_byId.Remove(id)) return false;
            Changed();
            return true;
        }

        // Replaces everything. Lines that break the rules or repeat an id are skipped and counted;
        // the next id never falls to one already taken.
        public int Restore(IEnumerable<Stroke> strokes, long nextId)
        {
            _byId.Clear();
            int skipped = 0;
            long next = Math.Max(1, nextId);
            if (strokes != null)
            {
                foreach (Stroke s in strokes)
                {
                    if (s == null || !s.Usable || _byId.ContainsKey(s.Id)) { skipped++; continue; }
                    _byId[s.Id] = s;
                    if (s.Id >= next) next = s.Id + 1;
                }
            }
            NextId = next;
            Changed();
            return skipped;
        }

        // Removes the lines whose age in days has reached the limit; 0 days or fewer keeps them all.
        public List<long> Fade(int today, int days)
        {
            var gone = new List<long>();
            if (days <= 0) return gone;
            foreach (Stroke s in _byId.Values) if ((long)today - s.Day >= days) gone.Add(s.Id);
            foreach (long id in gone) Remove(id);
            return gone;
        }

        private void Changed() { Version++; Dirty = true; }
    }
}
