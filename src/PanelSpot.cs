/*
 * Picks a rectangle for a panel of the given size inside a map rectangle, keeping a margin from
 * the edges and staying off every non-empty avoid area. Choose builds an ordered list of named
 * candidates and returns the first one that Clear accepts. If none does, it scans a grid in 16
 * unit steps, rows from the bottom up and each row left to right. After that it falls back to the
 * bottom-left box tagged "overlaps". Clear is the single test both passes use.
 */
using System;
using System.Collections.Generic;

namespace PeldeBex.Rista
{
    // Finds a place on the map for the panel: named spots first, then a scan in 16 unit steps, and
    // bottom-left as the last resort even when it overlaps.
    internal static class PanelSpot
    {
        public static SpotChoice Choose(Area map, IList<Area> avoid, float width, float height, float margin)
        {
            var candidates = new List<KeyValuePair<string, Area>>();
            float left = map.X + margin;
            float bottom = map.Y + margin;
            // Right and top are the last origins that still fit inside the margins. For example,
            // map X 0, W 512, margin 8 and width 100 give left 8, right 404 and centre 206.
            float right = map.Right - margin - width;
            float top = map.Top - margin - height;
            float centre = map.X + (map.W - width) / 2f;

            candidates.Add(Pair("bottom-left", left, bottom, width, height));
            if (avoid != null)
            {
                // Just below anything on the left half of the map.
                foreach (Area a in avoid)
                    if (!a.Empty && !(a.X + a.W / 2f > map.X + map.W / 2f))
                        candidates.Add(Pair("below", Math.Max(left, a.X), a.Y - margin - height, width, height));
            }
            candidates.Add(Pair("top-left", left, top, width, height));
            candidates.Add(Pair("bottom-centre", centre, bottom, width, height));
            candidates.Add(Pair("top-centre", centre, top, width, height));
            candidates.Add(Pair("bottom-right", right, bottom, width, height));
            candidates.Add(Pair("top-right", right, top, width, height));

            foreach (var kv in candidates)
                if (Clear(kv.Value, map, avoid)) return new SpotChoice { Box = kv.Value, Where = kv.Key };

            // The 0.01 slack keeps the last row and column reachable despite rounding in the
            // repeated float adds. If the panel is larger than the map minus its margins, neither
            // loop runs and the fallback is returned.
            for (float y = bottom; y <= top + 0.01f; y += 16f)
            {
                for (float x = left; x <= right + 0.01f; x += 16f)
                {
                    var box = new Area(x, y, width, height);
                    if (Clear(box, map, avoid)) return new SpotChoice { Box = box, Where = "scan" };
                }
            }
            return new SpotChoice { Box = new Area(left, bottom, width, height), Where = "overlaps" };
        }

        public static bool Clear(Area box, Area map, IList<Area> avoid)
        {
            if (!box.Inside(map)) return false;
            if (avoid == null) return true;
            foreach (Area a in avoid)
                if (!a.Empty && box.Overlaps(a)) return false;
            return true;
        }

        private static KeyValuePair<string, Area> Pair(string name, float x, float y, float w, float h)
        {
            return new KeyValuePair<string, Area>(name, new Area(x, y, w, h));
        }
    }
}
