using System;
using System.Collections.Generic;
using PeldeBex.Core;
using UnityEngine;
using UnityEngine.UI;

namespace PeldeBex.Rista
{
    /// <summary>
    /// Runs the per-frame drawing work while it is needed, and switches itself off when it is not or
    /// when it keeps failing.
    /// </summary>
    internal sealed class Driver : MonoBehaviour
    {
        internal static Driver Instance;

        // Frames this driver has run.
        internal static int Frames;

        private int _faults;
        private bool _off;
        private float _nextFaultLog;

        /// <summary>Creates the driver once. It starts disabled.</summary>
        public static void Create()
        {
            if (Instance != null) return;
            GameObject driver = new GameObject("Rista Driver");
            // The driver survives scene loads, so Create must not run again per scene. The
            // Instance check guards that.
            UnityEngine.Object.DontDestroyOnLoad(driver);
            Instance = driver.AddComponent<Driver>();
            // Update does not run until Refresh finds frames are needed.
            Instance.enabled = false;
        }

        /// <summary>
        /// Enables the driver only while drawing needs frames and it has not given up; hides every
        /// drawing otherwise.
        /// </summary>
        public static void Refresh()
        {
            if (Instance == null) return;
            // A check that throws turns drawing off cleanly.
            bool want = false;
            // Only this file's Update sets _off, and nothing here clears it. After giving up, the
            // driver stays disabled.
            try { want = !Instance._off && RistaControl.NeedsFrames(); }
            catch (Exception) { want = false; }
            // Hiding runs on every call that does not want frames, even when the component is
            // already disabled.
            if (!want) RistaControl.HideAll();
            if (Instance.enabled != want) Instance.enabled = want;
        }

        private void Update()
        {
            Frames++;

            // One bad frame must not stop every other frame. Five frames in a row that all throw mean
            // the game changed underneath us, so say so once and stop being called.
            try
            {
                // Once frames are no longer needed, Refresh hides everything and disables this
                // component, which stops Update from being called.
                if (!RistaControl.NeedsFrames()) { Refresh(); return; }
                RistaControl.Tick();
                // Only consecutive failures count. One good frame resets the streak.
                _faults = 0;
            }
            catch (Exception e)
            {
                _faults++;
                if (_faults >= 5)
                {
                    _off = true;
                    enabled = false; RistaControl.HideAll();
                    Log.Error("Drawing on the map failed on " + _faults + " frames in a row and is off until the game restarts. The game may have changed. Cause: " + e);
                }
                else if (Time.unscaledTime >= _nextFaultLog)
                {
                    // Single-frame failures are logged at most once every 30 seconds of unscaled
                    // time.
                    _nextFaultLog = Time.unscaledTime + 30f;
                    Log.Error("Drawing on the map failed this frame: " + e);
                }
            }
        }

        /// <summary>Whether the driver gave up after repeated failures.</summary>
        internal static bool Failed => Instance != null && Instance._off;
    }

    /// <summary>
    /// One map's drawing layer: a clipped container following the map, one graphic per line, and an
    /// optional preview. The small map and the large map each get their own.
    /// </summary>
    internal sealed class MapLayer
    {
        // How often lines were laid out, and how often the container followed the map.
        public int Builds { get; private set; }
        public int Moves  { get; private set; }
        public int Shown  => _shown.Count;

        public bool Alive => _root != null && _map != null;

        public RectTransform Root => _root;

        /// <summary>Whether this layer is active in the hierarchy.</summary>
        public bool Visible => _root != null && _root.gameObject.activeInHierarchy;

        private readonly Dictionary<long, StrokeGraphic> _shown = new Dictionary<long, StrokeGraphic>();
        private readonly Stack<StrokeGraphic> _pool = new Stack<StrokeGraphic>();
        private readonly Minimap _mm;
        private readonly RawImage _map;
        private readonly bool _large;

        private readonly RectTransform _root;     // clips what lies outside the map's own area
        private readonly RectTransform _content;  // the coordinate space, scaled and panned with the map

        /// <summary>
        /// Generation starts at 0 and only rises, so starting at -1 makes the first Tick sync.
        /// </summary>
        private int _seenGen = -1;
        private int _seenVer = -1;        // the store's identity, not just its size: drawing on one world
                                          // and then another can leave the count unchanged
        private bool _seenOthers;         // "Other players' drawings" is a setting, applied the frame it changes
        private long _seenMe;             // and so is whose the player is
        private StrokeGraphic _preview;   // the stroke being traced right now

        private Rect _lastUv, _lastRect;


        // ---- lifetime ------------------------------------------------------------------------------

        public MapLayer(Minimap mm, RawImage map, bool large)
        {
            _mm = mm; _map = map; _large = large;

            // RectMask2D clips every line to the map image's area.
            GameObject holder = new GameObject(large ? "Rista Drawings Large" : "Rista Drawings Small", typeof(RectTransform), typeof(RectMask2D));
            _root = (RectTransform)holder.transform;
            _root.SetParent(map.transform, false);
            // Stretched over the whole image and clipped to it.
            _root.anchorMin = Vector2.zero; _root.anchorMax = Vector2.one;
            _root.offsetMin = Vector2.zero; _root.offsetMax = Vector2.zero;
            _root.pivot = Vector2.zero;       // content coordinates not relative to the middle

            GameObject content = new GameObject("Content", typeof(RectTransform));
            _content = (RectTransform)content.transform;
            _content.SetParent(_root, false);
            // Content is a zero-sized point at the bottom-left corner of root. Follow positions
            // and scales it, and the line graphics hang from it.
            _content.anchorMin = _content.anchorMax = Vector2.zero;
            _content.pivot = Vector2.zero;
            _content.sizeDelta = Vector2.zero;

            Place();
        }

        /// <summary>Destroys the holder and forgets every graphic.</summary>
        public void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            _shown.Clear(); _pool.Clear(); _preview = null;
        }

        /// <summary>
        /// Hides the layer without destroying it.
        /// </summary>
        public void Hide()
        {
            if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
        }

        // ---- the per frame work ----------------------------------------------------------------------

        public void Tick(StrokeStore view, int generation, bool showOthers, long me)
        {
            if (_root == null) return;
            // Tick reactivates a layer that Hide switched off.
            if (!_root.gameObject.activeSelf)
                _root.gameObject.SetActive(true);
            Place();
            Follow();

            if (generation != _seenGen || view.Version != _seenVer || showOthers != _seenOthers || me != _seenMe)
            {
                _seenGen = generation; _seenVer = view.Version; _seenOthers = showOthers; _seenMe = me;
                Sync(view, showOthers, me);
            }
        }

        /// <summary>
        /// Keeps the layer just above the map's marker or tile children among its siblings.
        /// </summary>
        private void Place()
        {
            Transform parent = _root.parent;
            if (parent == null) return;
            // The sibling search runs only when the map's child count or this layer's index has
            // changed since the last placement.
            if (parent.childCount == _placedChildCount && _root.GetSiblingIndex() == _placedIndex) return;

            int markers = -1, tiles = -1;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child == _root) continue;
                if (child.name.StartsWith("Cartographer Markers", StringComparison.Ordinal))
                    markers = i;
                else if (child.name.StartsWith("Cartographer Tiles", StringComparison.Ordinal))
                    tiles = i;
            }

            // Markers win over tiles when both exist. When neither is found, floor is -1 and the
            // layer goes to index 0, below every other child of the map.
            int floor = markers >= 0 ? markers : tiles;
            int index = floor + 1;
            // Moving this layer up removes it from below the floor, so the target slot shifts down by one.
            if (floor >= 0 && index > _root.GetSiblingIndex())
                index--;

            if (_root.GetSiblingIndex() != index)
                _root.SetSiblingIndex(index);
            _placedChildCount = parent.childCount; _placedIndex = _root.GetSiblingIndex();
        }

        /// <summary>
        /// The map's world span, used to scale drawings to the map.
        /// </summary>
        private float Span => Mathf.Max(1f, _mm.m_pixelSize * _mm.m_textureSize);

        /// <summary>
        /// Returns early on a zero-sized region or rect without changing scale. The rect is still
        /// recorded, so the same values are not retried.
        /// </summary>
        private void Follow()
        {
            Rect uv = _map.uvRect, rect = _root.rect;
            // Scale and offset are recomputed only when the visible texture region or the layer's
            // rect changes.
            if (uv == _lastUv && rect == _lastRect) return;
            _lastUv = uv; _lastRect = rect;
            // A zero-sized rectangle would turn these divisions into Infinity.
            if (uv.width <= 0f || uv.height <= 0f || rect.width <= 0f || rect.height <= 0f) return;

            float span = Span;
            // Content units per rect pixel follow from how much of the texture is visible.
            // Example: rect 1000 wide, uv width 0.5 and span 4096 give 1000 / 2048, about 0.49.
            float sx = rect.width / (uv.width * span);
            float sy = rect.height / (uv.height * span);
            _content.localScale = new Vector3(sx, sy, 1f);
            // Puts content origin, world position 0, where texture coordinate 0.5 falls. Example:
            // uv.xMin 0.25, uv.width 0.5 and a rect 1000 wide give (0.25) * 1000 / 0.5 = 500, the
            // middle of the rect.
            _content.anchoredPosition = new Vector2((0.5f - uv.xMin) * rect.width / uv.width,
                                                    (0.5f - uv.yMin) * rect.height / uv.height);

            Moves++;

            // Width is kept in screen pixels, so lines are re-laid only when the scale has moved by
            // a whole band rather than every frame.
            int band = Mathf.RoundToInt(Mathf.Log(Mathf.Max(sy, 1e-6f)) / Mathf.Log(BandStep));
            if (band == _band) return;
            _band = band;
            foreach (StrokeGraphic g in _shown.Values)
            {
                g.SetHalfWidth(HalfWidth(g.Id == 0 ? 0 : WidthOf(g)));
                Builds++;
            }
            if (_preview != null && _preview.gameObject.activeSelf) _preview.SetHalfWidth(HalfWidth(_previewWidth));
        }

        private int WidthOf(StrokeGraphic g)
        {
            int width;
            return _widths.TryGetValue(g.Id, out width) ? width : 0;
        }

        /// <summary>
        /// The half width of a line in content units at the current band, so it keeps roughly the same
        /// screen width at any zoom.
        /// </summary>
        private float HalfWidth(int width)
        {
            // The small map draws at 0.6 of the large map's pixel width.
            float pixels = width == 0 ? 3f : 7f;
            if (!_large) pixels *= 0.6f;
            // A band not yet set counts as band 0.
            float scale = Mathf.Pow(BandStep, _band == int.MinValue ? 0 : _band);
            return pixels * 0.5f / Mathf.Max(scale, 1e-6f);
        }

        private void Sync(StrokeStore view, bool showOthers, long me)
        {
            // Recycle first, build after.
            _drop.Clear();
            foreach (KeyValuePair<long, StrokeGraphic> kv in _shown)
            {
                Stroke s = view.Get(kv.Key);
                // Lines that are gone from the view, and other players' lines while they are
                // hidden, are dropped. Dropping before building lets the freed graphics be reused
                // in the same pass.
                if (s == null || (!showOthers && s.Owner != me)) _drop.Add(kv.Key);
            }
            foreach (long id in _drop)
            {
                StrokeGraphic g = _shown[id]; _shown.Remove(id);
                // _widths holds exactly the shown ids, so a band change re-lays each line at its
                // own width.
                _widths.Remove(id);
                // Graphics are deactivated and pooled, never destroyed. The layer's graphic count
                // only grows to the most it ever showed at once.
                g.gameObject.SetActive(false); _pool.Push(g);
            }

            foreach (Stroke s in view.Snapshot())
            {
                // A line that is already shown is left as it is here. Only ids that are new to
                // this layer are laid out.
                if (_shown.ContainsKey(s.Id)) continue;
                if (!showOthers && s.Owner != me) continue;
                StrokeGraphic g = _pool.Count > 0 ? _pool.Pop() : NewGraphic();
                g.gameObject.SetActive(true);
                g.Id = s.Id;
                _widths[s.Id] = s.Width;
                Draw(g, s.Xs, s.Zs, s.Count, s.Color, s.Width);
                _shown[s.Id] = g;
            }

            // The preview stays above every other line.
            if (_preview != null) _preview.transform.SetAsLastSibling();
        }

        // Scratch buffers for converting stroke points to metres, so a frame that draws many strokes
        // makes no allocations: each buffer grows only when a stroke is longer than any seen before.
        private float[] _xs = new float[Rules.MaxPoints], _zs = new float[Rules.MaxPoints];

        private void Draw(StrokeGraphic g, int[] xs, int[] zs, int n, int color, int width)
        {
            // Both buffers are replaced together, sized to exactly n, so they always have equal
            // length.
            if (_xs.Length < n) { _xs = new float[n]; _zs = new float[n]; }
            for (int i = 0; i < n; i++)
            {
                _xs[i] = Rules.ToMetres(xs[i]);
                _zs[i] = Rules.ToMetres(zs[i]);
            }
            g.Set(_xs, _zs, n, ColorOf(color), HalfWidth(width));
            Builds++;
        }

        public static Color ColorOf(int color)
        {
            // Colours outside 0..5 are clamped, for example 9 becomes 5. Alpha 235 leaves lines
            // slightly see-through.
            byte[] rgb = Palette.Rgb[Mathf.Clamp(color, 0, 5)];
            return new Color32(rgb[0], rgb[1], rgb[2], 235);
        }

        private StrokeGraphic NewGraphic()
        {
            GameObject go = new GameObject("Stroke", typeof(RectTransform));
            go.transform.SetParent(_content, false);
            StrokeGraphic g = go.AddComponent<StrokeGraphic>();
            // Lines do not intercept pointer events meant for the map beneath.
            g.raycastTarget = false;
            return g;
        }

        // The width the preview line is currently drawn at, so a width change can re-lay it.
        private int _previewWidth;

        /// <summary>
        /// Shows the stroke being traced right now, above every other line.
        /// </summary>
        public void SetPreview(IList<int> xs, IList<int> zs, int color, int width)
        {
            if (_root == null) return;
            if (_preview == null)
            {
                _preview = NewGraphic();
                _preview.name = "Stroke Being Drawn";
            }
            if (!_preview.gameObject.activeSelf)
                _preview.gameObject.SetActive(true);
            _preview.transform.SetAsLastSibling();

            // Only as many points as the shorter list holds are drawn.
            int n = Math.Min(xs.Count, zs.Count);
            int[] ix = new int[n], iz = new int[n];
            for (int i = 0; i < n; i++) { ix[i] = xs[i]; iz[i] = zs[i]; }
            _previewWidth = width;
            Draw(_preview, ix, iz, n, color, width);
        }

        /// <summary>Hides <see cref="SetPreview"/>'s line.</summary>
        public void ClearPreview() { if (_preview != null && _preview.gameObject.activeSelf) _preview.gameObject.SetActive(false); }

        public bool PreviewShown => _preview != null && _preview.gameObject.activeInHierarchy;

        /// <summary>Where a world position is on the screen right now.</summary>
        public Vector2 ScreenOf(Vector3 world)
        {
            // NaN marks "no position". Callers have to test for it before using the result.
            if (_content == null) return new Vector2(float.NaN, float.NaN);
            // Content units are world metres: world x maps to content x, and world z to content y.
            Vector3 p = _content.TransformPoint(new Vector3(world.x, world.z, 0f));
            return RectTransformUtility.WorldToScreenPoint(null, p);
        }

        /// <summary>Where one of this layer's shown lines starts, on the screen right now.</summary>
        public Vector2 ScreenOfStroke(long id, StrokeStore view)
        {
            Stroke stroke = view.Get(id);
            if (stroke == null || !_shown.ContainsKey(id))
                return new Vector2(float.NaN, float.NaN);
            return ScreenOf(new Vector3(Rules.ToMetres(stroke.Xs[0]), 0f, Rules.ToMetres(stroke.Zs[0])));
        }

        /// <summary>The content container's scale.</summary>
        public Vector3 ContentScale => _content == null ? Vector3.zero : _content.localScale;

        /// <summary>The content container's position.</summary>
        public Vector2 ContentOffset => _content == null ? Vector2.zero : _content.anchoredPosition;

        /// <summary>Where this layer stands among the map's own children.</summary>
        public int SiblingIndex => _root == null ? -1 : _root.GetSiblingIndex();

        /// <summary>Whether this layer shows the line <paramref name="id"/>.</summary>
        public bool IsShowing(long id) => _shown.ContainsKey(id);

        // Scratch list for Sync, and the width each shown line was drawn with.
        private readonly List<long> _drop = new List<long>();
        private readonly Dictionary<long, int> _widths = new Dictionary<long, int>();

        public const float BandStep = 1.25f;        // rebuild when the effective scale has moved this much
        /// <summary>
        /// int.MinValue never equals a computed band, so the first Follow with a valid rect always
        /// re-lays.
        /// </summary>
        private int _band = int.MinValue;            // the band the quads were last rebuilt for

        // Where the layer was last placed, so Place can skip the sibling search when nothing moved.
        private int _placedChildCount = -1;
        private int _placedIndex = -1;
    }
}
