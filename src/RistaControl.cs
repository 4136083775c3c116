/*
 * Shows, edits and erases hand-drawn map strokes, and keeps the server's copy of them.
 * RistaControl wraps ClientState and the plugin settings for callers. Its Tick builds a large-map
 * layer, a minimap layer and a panel for the current Minimap, then passes them the client's stroke
 * view each frame. On the large map, pointer handlers with the draw key held start a drawing (left
 * button) or erase (right button) gesture and swallow the click that follows. A finished stroke is
 * sent through ClientState and stays as a preview until it is accepted or refused, or three
 * seconds pass. ServerState loads one world's strokes from a file, saves two seconds after a
 * change and removes old strokes every ten seconds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using PeldeBex.Core;

namespace PeldeBex.Rista
{
    public static class RistaControl
    {
        /// <summary>
        /// Layer drawn over the large map image; EnsureViews creates it together with _small and
        /// _panel, so all three are set or all are null.
        /// </summary>
        private static MapLayer _large;
        /// <summary>
        /// Minimap layer; it starts hidden and Tick shows it only in small mode with the minimap
        /// option on.
        /// </summary>
        private static MapLayer _small;
        private static Panel _panel;
        /// <summary>
        /// The Minimap instance the views were built for; a different instance makes EnsureViews
        /// rebuild everything.
        /// </summary>
        private static Minimap _builtFor;
        /// <summary>
        /// Only one of _drawing and _erasing can be set, because OnPointerDown refuses to start one
        /// gesture while the other runs.
        /// </summary>
        private static bool _drawing;
        private static bool _erasing;

        // ----- read-only information --------------------------------------

        public static bool Active => Plugin.Active && ClientState.Enabled;
        /// <summary>
        /// With no config loaded, Shown and Thick read false and Color reads 0.
        /// </summary>
        public static bool Shown => Plugin.Cfg != null && Plugin.Cfg.Shown.Value;
        public static bool Thick => Plugin.Cfg != null && Plugin.Cfg.Thick.Value;
        public static int Color => Plugin.Cfg?.Color.Value ?? 0;
        public static string Mode => ClientState.Mode.ToString();
        public static int StrokeCount => ClientState.View.Count;
        /// <summary>
        /// A Me of 0 returns 0 without counting.
        /// </summary>
        public static int MineCount => ClientState.Me == 0 ? 0 : ClientState.View.CountOf(ClientState.Me);
        public static string ModeNote => ClientState.ModeNote();
        public static bool Capturing => _drawing || _erasing;
        public static bool Drawing => _drawing;
        public static string LastRefusal => ClientState.LastRefusal.ToString();
        public static string LastRefusalText => ClientState.LastRefusalText;
        public static int RefusalsSeen => ClientState.RefusalsSeen;
        public static int LastAcceptedToken => ClientState.LastAcceptedToken;
        public static int LastSentToken => ClientState.LastSentToken;

        /// <summary>
        /// Setting the current value again does nothing. Hiding drops any gesture in progress
        /// without sending it and clears the preview.
        /// </summary>
        public static void SetShown(bool on)
        {
            if (Plugin.Cfg == null || Plugin.Cfg.Shown.Value == on) return;
            Plugin.Cfg.Shown.Value = on;
            if (!on) EndGesture(false);
            Driver.Refresh();
        }

        public static void SetThick(bool on) { if (Plugin.Cfg != null) Plugin.Cfg.Thick.Value = on; }

        /// <summary>
        /// A colour that Rules.ColorOk rejects leaves the setting unchanged.
        /// </summary>
        public static void SetColor(int c) { if (Plugin.Cfg != null && Rules.ColorOk(c)) Plugin.Cfg.Color.Value = c; }

        public static bool Undo() => Active && ClientState.Undo();
        public static bool ClearMine() => Active && ClientState.ClearMine();
        public static bool AdminClearAll() => Active && ClientState.AdminClear(ClearMode.All, 0L);
        /// <summary>
        /// An owner of 0 is refused here and never reaches ClientState.
        /// </summary>
        public static bool AdminClearOwner(long owner) => Active && owner != 0 && ClientState.AdminClear(ClearMode.Owner, owner);

        public static bool IsAdmin => ClientState.IsAdmin;
        public static long Me => ClientState.Me;
        /// <summary>
        /// Each stroke becomes one space-separated line: id, owner, colour, width, point count and
        /// day.
        /// </summary>
        public static string[] ListStrokes() => ClientState.View.Snapshot()
            .Select(s => s.Id + " " + s.Owner + " " + s.Color + " " + s.Width + " " + s.Count + " " + s.Day).ToArray();

        /// <summary>
        /// An unknown id gives NaN for x and z; y is always 0 because strokes are flat.
        /// </summary>
        public static Vector3 FirstPointOf(long id)
        {
            var s = ClientState.View.Get(id);
            if (s == null) return new Vector3(float.NaN, 0f, float.NaN);
            return new Vector3(Rules.ToMetres(s.Xs[0]), 0f, Rules.ToMetres(s.Zs[0]));
        }

        /// <summary>
        /// The index is clamped to the stroke. For a 4-point stroke, index 10 gives point 3 and
        /// index -2 gives point 0.
        /// </summary>
        public static Vector3 PointOf(long id, int index)
        {
            var s = ClientState.View.Get(id);
            if (s == null) return new Vector3(float.NaN, 0f, float.NaN);
            var i = Mathf.Clamp(index, 0, s.Count - 1);
            return new Vector3(Rules.ToMetres(s.Xs[i]), 0f, Rules.ToMetres(s.Zs[i]));
        }

        public static int PointCount(long id) => ClientState.View.Get(id)?.Count ?? 0;

        /// <summary>
        /// The builder step is 1 unit, so a point closer than that to the last kept point is
        /// dropped, as is a point out of range. The request fails when fewer than two points remain
        /// after simplifying.
        /// </summary>
        public static bool RequestStroke(Vector3[] world, int color, int width)
        {
            if (!Active || world == null) return false;
            var b = new StrokeBuilder(1d);
            foreach (var p in world) b.Add(p.x, p.z);
            if (!b.Finish(out int[] xs, out int[] zs)) return false;
            return ClientState.Add(xs, zs, color, width);
        }

        /// <summary>
        /// Only the caller's own strokes within the radius are erased. The result is the count
        /// ClientState.Erase returns.
        /// </summary>
        public static int EraseNear(Vector3 world, float radiusMetres)
        {
            if (!Active) return 0;
            return ClientState.Erase(ClientState.OwnNear(world, radiusMetres));
        }

        public static int EraseIds(long[] ids)
        {
            if (!Active || ids == null) return 0;
            return ClientState.Erase(ids);
        }

        public static string ServerFile => ServerState.FilePath;
        public static string PrivateFile => ClientState.PrivatePath;

        /// <summary>
        /// The server file is written only if it is loaded and has changes; the client's private
        /// file is flushed next.
        /// </summary>
        public static void FlushNow()
        {
            ServerState.Flush();
            ClientState.FlushPrivate();
        }

        /// <summary>
        /// Runs on the server only. It adds up to count two-point strokes for the given owner in a
        /// grid, 20 to a row.
        /// </summary>
        public static int TestAddAs(long owner, string name, int count, Vector3 near)
        {
            var zn = ZNet.instance;
            if (!Plugin.Active || zn == null || !zn.IsServer() || !ServerState.EnsureLoaded()) return 0;
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                // Stroke i sits in column i % 20 and row i / 20, 6 units apart. Each stroke is a
                // 4-unit diagonal. For i = 25 this gives x offsets 30 and 34 and z offsets 6 and
                // 10.
                var xs = new[] { Rules.ToUnits(near.x) + i % 20 * 6, Rules.ToUnits(near.x) + i % 20 * 6 + 4 };
                var zs = new[] { Rules.ToUnits(near.z) + i / 20 * 6, Rules.ToUnits(near.z) + i / 20 * 6 + 4 };
                var req = new AddRequest { Color = (byte)(i % 6), Width = 0, Xs = xs, Zs = zs };
                // Colours cycle through 0 to 5. A Today of -1 is passed as day 0.
                var r = ServerState.Service.HandleAdd(0, owner, name, req, Time.unscaledTime, System.Math.Max(0, ServerState.Today()), false);
                // The first refused stroke stops the loop, so n counts only accepted strokes; each
                // one is broadcast on its own.
                if (!r.Ok) break;
                n++;
                Net.BroadcastStrokes(new StrokesMessage { Strokes = { r.Stroke } });
            }
            // One save is scheduled for the whole batch.
            if (n > 0) ServerState.MarkChanged(Time.unscaledTime);
            return n;
        }

        // ----- the panel --------------------------------------------------

        public static string PanelNote => _panel == null ? "" : _panel.NoteText;

        // ----- test reads -------------------------------------------------

        internal static MapLayer Large => _large;
        internal static MapLayer Small => _small;
        internal static Panel PanelUi => _panel;
        public static bool LargeLayerVisible => _large != null && _large.Visible;
        public static bool SmallLayerVisible => _small != null && _small.Visible;
        /// <summary>
        /// Both counts read 0 when the layer is missing or hidden.
        /// </summary>
        public static int LargeShown => _large == null || !_large.Visible ? 0 : _large.Shown;
        public static int SmallShown => _small == null || !_small.Visible ? 0 : _small.Shown;

        public static int LargeBuilds => _large == null ? 0 : _large.Builds;
        public static int LargeMoves => _large == null ? 0 : _large.Moves;
        public static int LargeSiblingIndex => _large == null ? -1 : _large.SiblingIndex;
        public static bool PreviewShown => _large != null && _large.PreviewShown;
        public static bool LargeIsShowing(long id) => _large != null && _large.Visible && _large.IsShowing(id);
        public static bool SmallIsShowing(long id) => _small != null && _small.Visible && _small.IsShowing(id);
        /// <summary>
        /// Without a large layer the screen point is NaN on both axes.
        /// </summary>
        public static Vector2 LargeScreenOf(Vector3 world) => _large == null ? new Vector2(float.NaN, float.NaN) : _large.ScreenOf(world);

        public static bool DriverEnabled => Driver.Instance != null && Driver.Instance.enabled;
        public static int DriverFrames => Driver.Frames;
        public static bool PanelVisible => _panel != null && _panel.Visible;
        public static Rect PanelRect => _panel == null ? Rect.zero : _panel.ScreenRect;
        public static string PanelWhere => _panel == null ? "" : _panel.Where;
        /// <summary>
        /// Returns a copy, so callers cannot change the panel's list.
        /// </summary>
        public static Rect[] PanelAvoided => _panel == null ? new Rect[0] : _panel.Avoided.ToArray();
        public static bool PanelClick(string button) => _panel != null && _panel.Click(button);
        public static Vector2 PanelPoint(string button) => _panel == null ? new Vector2(float.NaN, float.NaN) : _panel.PointOf(button);

        // ----- internal ---------------------------------------------------

        private static void EnsureViews(Minimap mm)
        {
            // The views are kept only if they belong to this Minimap and all three are still
            // alive; otherwise all three are torn down and rebuilt.
            if (_builtFor == mm && _large != null && _large.Alive && _small != null && _small.Alive && _panel != null && _panel.Alive) return;
            DestroyViews();
            // If the map images or the large root are missing, everything stays null and Tick
            // stops at its _large check.
            if (mm == null || mm.m_mapImageLarge == null || mm.m_mapImageSmall == null || mm.m_largeRoot == null) return;
            _builtFor = mm;
            _large = new MapLayer(mm, mm.m_mapImageLarge, true);
            _small = new MapLayer(mm, mm.m_mapImageSmall, false);
            _small.Hide();
            _panel = new Panel(mm);
            Log.Debug("Map views built.");
        }

        /// <summary>
        /// EndGesture runs first because it clears the preview through _large, which is destroyed
        /// below.
        /// </summary>
        internal static void DestroyViews()
        {
            EndGesture(false);
            _large?.Destroy();
            _small?.Destroy();
            _panel?.Destroy();
            _small = null;
            _large = null;
            _panel = null;
            _builtFor = null;
        }

        /// <summary>
        /// Refresh runs after the views are gone, so the driver sees the world has ended with no
        /// views left.
        /// </summary>
        internal static void WorldEnded()
        {
            DestroyViews();
            Driver.Refresh();
        }

        /// <summary>
        /// Leaving the large map sends a stroke that is being drawn rather than dropping it.
        /// </summary>
        internal static void OnMapMode(Minimap mm)
        {
            if (mm == null) return;
            if (mm.m_mode != Minimap.MapMode.Large) EndGesture(true);
            Driver.Refresh();
            // Shown is checked before ShowOnMinimap, and Shown is false when the config is null,
            // so Plugin.Cfg is not null by the time it is read.
            if (_small != null && (mm.m_mode != Minimap.MapMode.Small || !Shown || !Plugin.Cfg.ShowOnMinimap.Value)) _small.Hide();
        }

        /// <summary>
        /// The large map always needs frames while active. The minimap needs them only when strokes
        /// are shown and the minimap option is on.
        /// </summary>
        internal static bool NeedsFrames()
        {
            if (!Active) return false;
            var mm = Minimap.instance;
            if (mm == null) return false;
            if (mm.m_mode == Minimap.MapMode.Large) return true;
            return mm.m_mode == Minimap.MapMode.Small && Shown && Plugin.Cfg.ShowOnMinimap.Value;
        }

        internal static void HideAll() { _small?.Hide(); _large?.Hide(); }

        /// <summary>
        /// Per-frame update. Views are checked first, then the large map is handled, then the
        /// minimap, so the minimap layer is hidden in every mode but small.
        /// </summary>
        internal static void Tick()
        {
            var mm = Minimap.instance;
            if (mm == null) return;
            EnsureViews(mm);
            if (_large == null) return;

            var view = ClientState.View;
            int gen = ClientState.Generation;
            long me = ClientState.Me;
            bool showOthers = Plugin.Cfg.ShowOthers.Value;
            bool shown = Shown;

            if (mm.m_mode == Minimap.MapMode.Large)
            {
                // The toggle key is read before the layer updates, so a press shows or hides
                // strokes on the same frame.
                Keys();
                shown = Shown; // the toggle key may just have changed it
                if (shown) _large.Tick(view, gen, showOthers, me);
                else _large.Hide();
                _panel?.Tick();
                // The gesture ticks run after the panel tick, and PreviewTick runs last, so a
                // stroke finished this frame is judged with its new token.
                if (_drawing) DrawTick(mm);
                if (_erasing) EraseTick(mm);
                PreviewTick();
            }
            if (mm.m_mode == Minimap.MapMode.Small && shown && Plugin.Cfg.ShowOnMinimap.Value) _small.Tick(view, gen, showOthers, me);
            else _small.Hide();
        }

        /// <summary>
        /// True while chat, the console, a text input, map text entry or a menu has focus; the
        /// toggle key is ignored then.
        /// </summary>
        private static bool Typing()
        {
            if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() || Menu.IsActive()) return true;
            return false;
        }

        /// <summary>
        /// KeyCode.None turns the toggle key off.
        /// </summary>
        private static void Keys()
        {
            var key = Plugin.Cfg.ToggleKey.Value;
            if (key == KeyCode.None || Typing()) return;
            if (ZInput.GetKeyDown(key, false)) SetShown(!Shown);
        }

        // ----- drawing and erasing on the large map -----------------------

        private static readonly StrokeBuilder Builder = new StrokeBuilder(4d);
        /// <summary>
        /// Ids already sent for erasing in the current right-button gesture, so dragging over a
        /// stroke erases it once.
        /// </summary>
        private static readonly HashSet<long> _erased = new HashSet<long>();
        /// <summary>
        /// A far-off start point, so the first EraseTick of a gesture always passes the 3-pixel
        /// movement check.
        /// </summary>
        private static Vector2 _lastErasePoint = new Vector2(-1e6f, -1e6f);
        /// <summary>
        /// Set when a press or release was taken, so the click the UI sends afterwards is consumed
        /// once in OnPointerClick.
        /// </summary>
        private static bool _swallowLeftClick, _swallowRightClick;

        /// <summary>
        /// Drawing needs the draw key held, strokes shown, a draw mode other than Off and the large
        /// map open. Gamepad-only input is refused.
        /// </summary>
        internal static bool KeyHeld()
        {
            // Once the driver has given up, drawing is off and no press is taken.
            if (!Active || Plugin.Cfg == null || Driver.Failed) return false;
            var key = Plugin.Cfg.DrawKey.Value;
            if (key == KeyCode.None) return false;
            if (!Shown || ClientState.Mode == DrawMode.Off) return false;
            if (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large) return false;
            if (ZInput.IsGamepadActive() && !ZInput.IsMouseActive()) return false;
            return ZInput.GetKey(key, false);
        }

        private static bool IsLargeMapHandler(UIInputHandler h) => h != null && Minimap.instance != null && Minimap.instance.m_mapImageLarge != null && h.gameObject == Minimap.instance.m_mapImageLarge.gameObject;

        /// <summary>
        /// Returns true when the press is taken. A new press of a button clears that button's stale
        /// swallow flag, and middle presses are never taken.
        /// </summary>
        internal static bool OnPointerDown(UIInputHandler h, PointerEventData e)
        {
            if (e == null || !IsLargeMapHandler(h)) return false;
            if (e.button == PointerEventData.InputButton.Left) _swallowLeftClick = false;
            if (e.button == PointerEventData.InputButton.Right) _swallowRightClick = false;
            if (e.button == PointerEventData.InputButton.Middle) return false;
            if (!KeyHeld()) return false;
            var mm = Minimap.instance;
            if (e.button == PointerEventData.InputButton.Left)
            {
                // Only one gesture runs at a time. A left press during an erase is taken, with its
                // click, but starts nothing.
                if (_erasing) { _swallowLeftClick = true; return true; }
                // A new drawing starts empty, with a step that matches the current zoom. The first
                // point is added only if the pointer is over the map image.
                _drawing = true;
                Builder.Clear();
                SetStep(mm);
                if (PointerWorld(mm, out var p)) Builder.Add(p.x, p.z);
                return true;
            }
            if (e.button == PointerEventData.InputButton.Right)
            {
                if (_drawing) { _swallowRightClick = true; return true; }
                // A new erase starts with no ids remembered and erases at the press point at once.
                _erasing = true;
                _erased.Clear();
                _lastErasePoint = new Vector2(-1e6f, -1e6f);
                EraseTick(mm);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Releasing the left button sends the stroke, and releasing the right button ends the
        /// erase. Each release marks the click that follows to be swallowed.
        /// </summary>
        internal static bool OnPointerUp(UIInputHandler h, PointerEventData e)
        {
            if (e == null || !IsLargeMapHandler(h)) return false;
            if (e.button == PointerEventData.InputButton.Left && _drawing)
            {
                FinishStroke();
                _swallowLeftClick = true;
                return true;
            }
            if (e.button == PointerEventData.InputButton.Right && _erasing)
            {
                _erasing = false;
                _swallowRightClick = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each swallow flag consumes one click, then resets.
        /// </summary>
        internal static bool OnPointerClick(UIInputHandler h, PointerEventData e)
        {
            if (e == null || !IsLargeMapHandler(h)) return false;
            if (e.button == PointerEventData.InputButton.Left && _swallowLeftClick) { _swallowLeftClick = false; return true; }
            if (e.button == PointerEventData.InputButton.Right && _swallowRightClick) { _swallowRightClick = false; return true; }
            return false;
        }

        public static int PressesTaken { get; private set; }
        internal static void CountTaken() => PressesTaken++;

        /// <summary>
        /// Returns false when the pointer is outside the large map image. The null camera is used
        /// for the rectangle test.
        /// </summary>
        private static bool PointerWorld(Minimap mm, out Vector3 world)
        {
            world = Vector3.zero;
            var rt = (RectTransform)mm.m_mapImageLarge.transform;
            var screen = (Vector2)ZInput.pointerPosition;
            if (!RectTransformUtility.RectangleContainsScreenPoint(rt, screen, null)) return false;
            world = mm.ScreenToWorldPoint(screen);
            return true;
        }

        /// <summary>World metres covered by the given number of screen pixels at the pointer; falls back to the pixel count when that cannot be measured.</summary>
        private static float MetresPerPixels(Minimap mm, float pixels)
        {
            // Two screen points the given number of pixels apart are converted to the world and
            // their distance is measured. For example, if 4 pixels span 8 metres, the result is 8.
            var p = (Vector2)ZInput.pointerPosition;
            var a = mm.ScreenToWorldPoint(p);
            var b = mm.ScreenToWorldPoint(p + new Vector2(pixels, 0f));
            float m = Vector3.Distance(a, b);
            return m > 0f && !float.IsNaN(m) ? m : pixels;
        }

        /// <summary>
        /// The step is recomputed each frame so point spacing follows the zoom. If 4 pixels span 3
        /// metres, the step is 6; the builder raises anything below 1 to 1.
        /// </summary>
        private static void SetStep(Minimap mm) => Builder.SetStep(MetresPerPixels(mm, 4f) * 2f);

        /// <summary>
        /// If the left button is up without a pointer-up event, the stroke is finished here. The
        /// preview updates only when a point was accepted and at least two exist.
        /// </summary>
        private static void DrawTick(Minimap mm)
        {
            if (!ZInput.GetMouseButton(0)) { FinishStroke(); return; }
            SetStep(mm);
            if (PointerWorld(mm, out var p) && Builder.Add(p.x, p.z) && Builder.Count >= 2)
                _large.SetPreview(Builder.Xs, Builder.Zs, Color, Thick ? 1 : 0);
        }

        /// <summary>
        /// _drawing is cleared first, so a second call returns at once. A sent stroke keeps showing
        /// as a preview under its token and send time. A failed one clears the preview. The builder
        /// is emptied either way.
        /// </summary>
        private static void FinishStroke()
        {
            if (!_drawing) return;
            _drawing = false;
            if (Builder.Finish(out var xs, out var zs) && ClientState.Add(xs, zs, Color, Thick ? 1 : 0))
            {
                _previewToken = ClientState.LastSentToken;
                _previewSentAt = Time.unscaledTime;
                if (_large != null) _large.SetPreview(xs, zs, Color, Thick ? 1 : 0);
            }
            else _large?.ClearPreview();
            Builder.Clear();
        }

        /// <summary>
        /// 0 means no sent stroke is waiting for an answer.
        /// </summary>
        private static int _previewToken;
        private static float _previewSentAt;

        /// <summary>
        /// The preview is cleared once the server accepts this token or a later one, a refusal
        /// arrives at or after the send, or 3 seconds pass. For a stroke sent at 10.0 with no
        /// answer, the preview clears on the first tick after 13.0.
        /// </summary>
        private static void PreviewTick()
        {
            if (_previewToken == 0 || _drawing) return;
            if (ClientState.LastAcceptedToken >= _previewToken || ClientState.LastRefusalAt >= _previewSentAt || Time.unscaledTime - _previewSentAt > 3f)
            {
                _previewToken = 0;
                _large?.ClearPreview();
            }
        }

        /// <summary>
        /// Points closer than 3 pixels to the last checked point are skipped (9 is 3 squared). The
        /// search radius is the world width of 10 pixels, and ids already erased in this gesture
        /// are left out.
        /// </summary>
        private static void EraseTick(Minimap mm)
        {
            if (!ZInput.GetMouseButton(1)) { _erasing = false; return; }
            var p = (Vector2)ZInput.pointerPosition;
            if ((p - _lastErasePoint).sqrMagnitude < 9f) return;
            _lastErasePoint = p;
            if (!PointerWorld(mm, out var world)) return;
            var hits = ClientState.OwnNear(world, MetresPerPixels(mm, 10f));
            hits.RemoveAll(id => _erased.Contains(id));
            if (hits.Count == 0) return;
            foreach (var id in hits) _erased.Add(id);
            ClientState.Erase(hits);
        }

        /// <summary>
        /// With keepStroke, a stroke being drawn is sent. Without it, the stroke is dropped and the
        /// preview cleared. An erase always just stops.
        /// </summary>
        internal static void EndGesture(bool keepStroke)
        {
            if (_drawing)
            {
                if (keepStroke) FinishStroke();
                else { _drawing = false; Builder.Clear(); }
            }
            _erasing = false;
            if (!keepStroke) _large?.ClearPreview();
        }
    }

    /// <summary>
    /// The server's copy of one world's drawings: loading, saving and
    /// removing old ones.
    /// </summary>
    internal static class ServerState
    {
        /// <summary>
        /// The delay groups changes made close together into one write.
        /// </summary>
        private const float SaveDelaySeconds = 2f;
        private const float FadeEverySeconds = 10f;

        private static StrokeService _service = new StrokeService();
        private static string _path;
        private static bool _loaded;
        /// <summary>
        /// _saveAt of 0 means no save is pending. _nextFade starts at 0, so the first Tick after
        /// loading fades old strokes at once.
        /// </summary>
        private static float _saveAt, _nextFade;
        /// <summary>
        /// Set after a failed save, so the error is logged once and later failures are logged at
        /// debug level.
        /// </summary>
        private static bool _saveFailing;

        public static StrokeService Service => _service;
        public static StrokeStore Store => _service.Store;
        public static string Directory => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "PeldeBex.Rista");
        public static string FilePath => _path;

        /// <summary>
        /// Returns to the unloaded state with an empty service, so the next EnsureLoaded reads the
        /// file again.
        /// </summary>
        public static void Reset()
        {
            _service = new StrokeService();
            _path = null;
            _loaded = false;
            _saveAt = 0f;
            _nextFade = 0f;
            _saveFailing = false;
        }

        /// <summary>
        /// Loads once per world, on the server only, and needs a world name. The current UTC time
        /// is passed to the file loader as a timestamp string.
        /// </summary>
        public static bool EnsureLoaded()
        {
            if (_loaded) return true;
            var zn = ZNet.instance;
            if (zn == null || !zn.IsServer()) return false;
            var world = ZNet.World?.m_name;
            if (world == null) return false;
            _path = StrokeFileStorage.PathFor(Directory, world);
            var loaded = StrokeFileStorage.Load(_path, System.DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            switch (loaded.Status)
            {
                case LoadStatus.Ok:
                    int skipped = _service.Store.Restore(loaded.Contents.Strokes, loaded.Contents.NextId);
                    _service.Store.ClearDirty();
                    Log.Info("Loaded " + _service.Store.Count + " drawn lines for world '" + world + "'" + (skipped > 0 ? " (" + skipped + " skipped)." : "."));
                    break;
                // A damaged file leaves an empty store with next id 1. If the file could not be
                // moved away, _path becomes null and Save writes nothing.
                case LoadStatus.Corrupt:
                    _service.Store.Restore(new Stroke[0], 1);
                    _service.Store.ClearDirty();
                    Log.Error("The drawings file for world '" + world + "' is damaged (" + loaded.Error + ")." + (loaded.MovedTo != null ? " It was moved to " + loaded.MovedTo + " and the world starts with no drawings." : " It could not be moved, so saving is paused until it is fixed."));
                    if (loaded.MovedTo == null) _path = null;
                    break;
                default:
                    Log.Debug("No drawings file yet for world '" + world + "'.");
                    break;
            }
            // The world counts as loaded in every case, including a damaged file, so loading is
            // not retried.
            _loaded = true;
            return true;
        }

        /// <summary>
        /// A pending save time is not pushed back. Changes at 5.0 and 6.5 both save at 7.0.
        /// </summary>
        public static void MarkChanged(float now)
        {
            if (_saveAt <= 0f) _saveAt = now + SaveDelaySeconds;
        }

        /// <summary>
        /// A save needs unsaved changes and a due time. Fading runs every ten seconds of the passed
        /// time.
        /// </summary>
        public static void Tick(float now)
        {
            if (!_loaded) return;
            if (_service.Store.Dirty && _saveAt > 0f && now >= _saveAt) Save();
            if (now >= _nextFade) { _nextFade = now + FadeEverySeconds; FadeNow(now); }
        }

        /// <summary>Remove the drawings older than the configured number of in-game days. Returns how many it removed.</summary>
        public static int FadeNow(float now)
        {
            // A setting of 0 or less turns fading off, and an unknown day (-1) skips it.
            if (!_loaded || Plugin.Cfg == null) return 0;
            int days = Plugin.Cfg.FadeAfterDays.Value;
            if (days <= 0) return 0;
            int today = Today();
            if (today < 0) return 0;
            var removed = _service.Store.Fade(today, days);
            if (removed.Count == 0) return 0;
            // Removed ids are broadcast to clients and a save is scheduled.
            MarkChanged(now);
            Net.BroadcastRemoved(removed);
            Log.Info("Removed " + removed.Count + " drawn lines older than " + days + " in-game days.");
            return removed.Count;
        }

        /// <summary>
        /// The day number is game seconds divided by day length. For example, 4500 seconds with
        /// 1800-second days gives day 2. Returns -1 if the game objects are missing or the read
        /// throws.
        /// </summary>
        public static int Today()
        {
            try
            {
                var env = EnvMan.instance;
                var zn = ZNet.instance;
                if (env == null || zn == null || env.m_dayLengthSec <= 0) return -1;
                return (int)(zn.GetTimeSeconds() / env.m_dayLengthSec);
            }
            catch (System.Exception) { return -1; }
        }

        /// <summary>
        /// Saves at once, ignoring any pending delay, but only if loaded and changed.
        /// </summary>
        public static void Flush()
        {
            if (_loaded && _service.Store.Dirty) Save();
        }

        /// <summary>
        /// The pending time is cleared first. With no path, nothing is written and the store stays
        /// changed until a later MarkChanged schedules another try.
        /// </summary>
        private static void Save()
        {
            _saveAt = 0f;
            if (_path == null) return;
            var text = StrokeFile.Serialize(_service.Store.Snapshot(), _service.Store.NextId);
            var error = StrokeFileStorage.Save(_path, text);
            if (error == null)
            {
                _service.Store.ClearDirty();
                if (_saveFailing) Log.Info("Saved the drawings to " + _path + " again.");
                else Log.Debug("Saved " + _service.Store.Count + " drawn lines to " + _path);
                _saveFailing = false;
                return;
            }
            // A failure schedules a retry 10 seconds later on Time.unscaledTime, not on the time
            // Tick was given.
            if (!_saveFailing) Log.Error("Could not save the drawings to " + _path + ": " + error + " Will keep trying every 10 seconds.");
            else Log.Debug("Still could not save the drawings: " + error);
            _saveFailing = true;
            _saveAt = Time.unscaledTime + 10f;
        }

        /// <summary>
        /// Returns the store's Snapshot for callers that only need the list of strokes.
        /// </summary>
        public static List<Stroke> Snapshot() => _service.Store.Snapshot();
    }
}
