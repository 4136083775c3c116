using System;
using System.Collections.Generic;

namespace PeldeBex.Rista
{
    /// <summary>
    /// Douglas-Peucker style reduction with a point cap, keeping an ordered
    /// subset of the existing points.
    /// </summary>
    internal static class Simplify
    {
        /// <summary>
        /// Works in place. Both lists must be the same length and max at least 2. Repeated
        /// neighbours are removed first.
        /// </summary>
        public static void Reduce(List<int> xs, List<int> zs, int max, double tolerance)
        {
            if (xs == null || zs == null || xs.Count != zs.Count) throw new ArgumentException("Point lists differ.");
            if (max < 2) throw new ArgumentOutOfRangeException(nameof(max));
            RemoveRepeats(xs, zs);
            int n = xs.Count;
            if (n <= 2) return;

            // Rank every interior point by its distance from the chord of the
            // span it splits, capped by the ranks of that span's ends. The
            // endpoints are always kept.
            double[] rank = new double[n];
            // The endpoints get the top rank, so they come first in the sort and pass the
            // tolerance check.
            rank[0] = rank[n - 1] = double.MaxValue;
            for (int i = 1; i < n - 1; i++) rank[i] = -1;
            // The order in which points got their rank: a span's point always before the points
            // inside its two halves.
            int[] ranked = new int[n];
            int next = 0;

            var pending = new Stack<int[]>();
            pending.Push(new[] { 0, n - 1 });
            while (pending.Count > 0)
            {
                var span = pending.Pop();
                int i = span[0], j = span[1];
                if (j - i < 2) continue;
                double cap = Math.Min(rank[i], rank[j]);
                int worst = -1;
                double worstD = -1;
                for (int k = i + 1; k < j; k++)
                {
                    double dsq = Stroke.SegmentDistanceSq(xs[k], zs[k], xs[i], zs[i], xs[j], zs[j]);
                    if (dsq > worstD) { worstD = dsq; worst = k; }
                }
                // A point's rank is capped by the ends of its span. That way a point is never kept
                // before the point whose split created its span.
                rank[worst] = Math.Min(Math.Sqrt(worstD), cap);
                ranked[worst] = ++next;
                pending.Push(new[] { i, worst });
                pending.Push(new[] { worst, j });
            }

            var byRank = new int[n];
            for (int i = 0; i < n; i++) byRank[i] = i;
            // Sorts by descending rank, with ties going to the point ranked first, so a capped point
            // never comes before the point whose split created its span.
            Array.Sort(byRank, (p, q) =>
            {
                int rankOrder = rank[q].CompareTo(rank[p]);
                return rankOrder == 0 ? ranked[p].CompareTo(ranked[q]) : rankOrder;
            });
            var keep = new bool[n];
            int kept = 0;
            foreach (int i in byRank)
            {
                // Stops at max or at the first rank under tolerance. Since max is at least 2, both
                // endpoints are always kept.
                if (kept >= max || (rank[i] != double.MaxValue && rank[i] < tolerance)) break;
                keep[i] = true;
                kept++;
            }

            int at = 0;
            // Compacts the kept points without changing their order.
            for (int i = 0; i < n; i++) if (keep[i]) { xs[at] = xs[i]; zs[at] = zs[i]; at++; }
            xs.RemoveRange(at, n - at);
            zs.RemoveRange(at, n - at);
        }

        public static void RemoveRepeats(List<int> xs, List<int> zs)
        {
            int at = 0;
            for (int i = 0; i < xs.Count; i++)
            {
                if (at > 0 && xs[i] == xs[at - 1] && zs[i] == zs[at - 1]) continue;
                xs[at] = xs[i];
                zs[at] = zs[i];
                at++;
            }
            xs.RemoveRange(at, xs.Count - at);
            zs.RemoveRange(at, zs.Count - at);
        }
    }

    /// <summary>Collects the points of one gesture on the large map and shapes them ready to send.</summary>
    internal sealed class StrokeBuilder
    {
        public const double Tolerance = 1.0;

        private readonly List<int> _xs = new List<int>(), _zs = new List<int>();
        private double _stepSq;

        public StrokeBuilder(double stepUnits) { SetStep(stepUnits); }

        public int Count => _xs.Count;
        public IList<int> Xs => _xs;
        public IList<int> Zs => _zs;

        /// <summary>The smallest distance kept between sampled points; anything below 1 counts as 1.</summary>
        public void SetStep(double stepUnits)
        {
            // A NaN step or one under 1 is treated as 1.
            if (double.IsNaN(stepUnits) || stepUnits < 1.0) stepUnits = 1.0;
            _stepSq = stepUnits * stepUnits;
        }

        /// <summary>Add a point given in world metres. Returns false if it is out of range or too close to the last point.</summary>
        public bool Add(float x, float z)
        {
            int ux = Rules.ToUnits(x), uz = Rules.ToUnits(z);
            // int.MinValue from ToUnits marks a value that could not be converted.
            if (ux == int.MinValue || uz == int.MinValue || !Rules.CoordOk(ux) || !Rules.CoordOk(uz)) return false;
            int n = _xs.Count;
            if (n > 0)
            {
                double dx = ux - _xs[n - 1], dz = uz - _zs[n - 1];
                if (dx * dx + dz * dz < _stepSq) return false;
            }
            _xs.Add(ux);
            _zs.Add(uz);
            // Once there are more than 200 points they are cut to at most 150, which keeps a long
            // gesture bounded.
            if (_xs.Count > Rules.MaxPoints) Simplify.Reduce(_xs, _zs, 150, Tolerance);
            return true;
        }

        public bool Finish(out int[] xs, out int[] zs)
        {
            // Reduces copies of the points, so the collected points stay as they are.
            var cx = new List<int>(_xs);
            var cz = new List<int>(_zs);
            Simplify.Reduce(cx, cz, Rules.MaxPoints, Tolerance);
            xs = cx.ToArray();
            zs = cz.ToArray();
            return xs.Length >= 2;
        }

        public void Clear() { _xs.Clear(); _zs.Clear(); }
    }
}
