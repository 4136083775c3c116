using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PeldeBex.Core;

namespace PeldeBex.Rista
{
    /// Rista's own panel on the large map, built with the map's own font and frame sprite.
    ///
    /// It holds a title and a show/hide toggle, a note on the kind of map this is, the colour
    /// row, the line width, undo, clear mine, clear all (admins on a shared map only), the counts
    /// and a hint about drawing. Clicks go through RistaControl with the same rules as keys.
    ///
    /// It is built with its CanvasGroup at zero alpha and not blocking raycasts, anchored at the
    /// bottom-left of its parent, and ticked every frame while the map is open. Its contents are
    /// only rewritten when what it shows has changed, and it is only moved (through its
    /// anchoredPosition) when the screen, its height or the controls it keeps clear of change -
    /// at most every few frames. Once placed it goes to full alpha and takes input.
    internal sealed class Panel
    {
        public const float Width = 244f;
        private const float Pad = 10f;
        private const float RowH = 26f;
        /// How long clear-all stays armed for its confirming second click.
        private const float ArmWindow = 3f;

        private static readonly Color Ink = new Color(0.93f, 0.89f, 0.80f);
        private static readonly Color Muted = new Color(0.78f, 0.74f, 0.66f, 0.90f);
        private static readonly Color Amber = new Color(1f, 0.78f, 0.38f);
        private static readonly Color ButtonBack = new Color(1f, 1f, 1f, 0.08f);

        public Rect ScreenRect { get; private set; }

        /// Whether the panel's objects still exist - they are destroyed with their minimap.
        public bool Alive => _root != null;

        /// What the panel's note currently says, for diagnostics.
        public string NoteText => _note != null ? _note.text : "";

        /// <summary>
        /// Any alpha above one half counts as shown. Placement only ever sets 0 or 1.
        /// </summary>
        public bool Visible => _root != null && _root.gameObject.activeInHierarchy && _group.alpha > 0.5f;

        private readonly Minimap _mm;
        private readonly RectTransform _root;
        private readonly CanvasGroup _group;
        private readonly TMP_FontAsset _font;

        private readonly TextMeshProUGUI _title;
        private readonly TextMeshProUGUI _note;
        private readonly TextMeshProUGUI _counts;
        private readonly TextMeshProUGUI _hint;
        private readonly Button _toggle;
        private readonly Button _width;
        private readonly Button _undo;
        private readonly Button _clearMine;
        private readonly Button _clearAll;
        private readonly TextMeshProUGUI _toggleText;
        private readonly TextMeshProUGUI _widthText;
        private readonly TextMeshProUGUI _clearAllText;
        private readonly Image[] _swatches = new Image[6];
        private readonly Image[] _swatchRings = new Image[6];
        /// <summary>
        /// -1 means not armed.
        /// </summary>
        private float _clearAllArmedUntil = -1f;
        private float _height;

        /// What it showed the last time it looked, to decide whether to look again - a change
        /// of any of these, and the panel is otherwise at rest. Admin is part of it: the
        /// clear-all row is there for whoever is allowed to press it, and group membership can
        /// change while the map is open.
        private Seen _seen;
        private bool _hasSeen;
        private int _adminCheckFrame;
        private bool _admin;
        private readonly float _clearAllY;
        private readonly float _fullHeight;

        /// The placement inputs last used, so the panel is only moved when they change.
        private readonly List<float> _placedKey = new List<float>();
        private readonly List<float> _key = new List<float>();
        /// <summary>
        /// Far in the past, so the first Tick is always due to place.
        /// </summary>
        private int _placeFrame = -100;

        /// Where the panel ended up - diagnostics only.
        public string Where { get; private set; } = "";

        /// What it asked its placement to keep clear: Cartographer's legend and the map's
        /// own controls.
        public readonly List<Rect> Avoided = new List<Rect>();

        public Panel(Minimap mm)
        {
            _mm = mm;
            // With no map font, TextMeshPro's default font is kept (see Text).
            _font = mm.m_biomeNameLarge != null ? mm.m_biomeNameLarge.font : null;

            var go = new GameObject("Rista Panel", typeof(RectTransform));
            _root = (RectTransform)go.transform;
            // Parented to the large map's root, or else to the map image's parent.
            RectTransform parentRt =
                (mm.m_largeRoot.transform as RectTransform)
                ?? (((RectTransform)mm.m_mapImageLarge.transform).parent as RectTransform);
            _root.SetParent(parentRt, false);
            // Bottom-left anchor and pivot: anchoredPosition is the panel's bottom-left corner
            // measured from the parent's bottom-left, with y up like screen pixels.
            _root.anchorMin = _root.anchorMax = Vector2.zero;
            _root.pivot = Vector2.zero;
            _group = go.AddComponent<CanvasGroup>();
            // Starts invisible and not taking input; it is brought in once it has been placed.
            _group.alpha = 0f;
            // An invisible panel must not swallow clicks meant for the map beneath it.
            _group.blocksRaycasts = false;

            var back = go.AddComponent<Image>();
            // The pin-details frame's own sprite, so the panel reads as one of the map's own
            // frames, or a plain dark backing if the sprite isn't there.
            Image pinPanel = PinPanelImage(mm);
            if (pinPanel != null && pinPanel.sprite != null)
            {
                back.sprite = pinPanel.sprite;
                back.type = pinPanel.type;
                back.color = pinPanel.color;
                back.pixelsPerUnitMultiplier = pinPanel.pixelsPerUnitMultiplier;
            }
            else
            {
                back.color = new Color(0.09f, 0.075f, 0.06f, 0.88f);
            }
            // Clicks on the panel's empty space land on the panel rather than passing to the map
            // under it.
            back.raycastTarget = true;

            float y = Pad;
            _title = Text(_root, "Title", 20, Amber, TextAlignmentOptions.MidlineLeft);
            Place(_title.rectTransform, Pad, y, 90, RowH);
            _title.text = "Rista";
            _toggle = MakeButton("Toggle", 142, y, 92, RowH, out _toggleText);
            _toggle.onClick.AddListener(() => Safe(() => RistaControl.SetShown(!RistaControl.Shown)));
            y += 28;

            _note = Text(_root, "Note", 14, Muted, TextAlignmentOptions.TopLeft);
            _note.textWrappingMode = TextWrappingModes.Normal;
            Place(_note.rectTransform, Pad, y, Width - 2 * Pad, 34);
            y += 36;

            // Six swatches, one per colour, each with a white ring that shows while it is
            // the chosen one.
            float swatchSize = RowH;
            // The space left after six swatches is split into five equal gaps: (224 - 156) / 5 =
            // 13.6 units.
            float gap = ((Width - 2 * Pad) - swatchSize * 6) / (6 - 1);
            for (int i = 0; i < 6; i++)
            {
                // A copy per pass: the lambda below would otherwise capture the single loop
                // variable i and every swatch would see its final value, 6.
                int idx = i;
                float x = Pad + (swatchSize + gap) * i;
                var ring = Plain(_root, "Ring" + i, new Color(1f, 1f, 1f, 0.9f));
                // Three units larger on every side and created before its swatch. As the earlier
                // sibling it draws underneath, so only a 3-unit border shows.
                Place(ring.rectTransform, x - 3, y - 3, swatchSize + 6, swatchSize + 6);
                _swatchRings[i] = ring;
                var swatch = Plain(_root, "Colour" + i, MapLayer.ColorOf(i));
                swatch.raycastTarget = true;
                Place(swatch.rectTransform, x, y, swatchSize, swatchSize);
                var btn = swatch.gameObject.AddComponent<Button>();
                btn.targetGraphic = swatch;
                // No colour transition, so a swatch always shows exactly its palette colour.
                btn.transition = Selectable.Transition.None;
                btn.navigation = new Navigation { mode = Navigation.Mode.None };
                btn.onClick.AddListener(() => Safe(() => RistaControl.SetColor(idx)));
                _swatches[i] = swatch;
            }
            y += swatchSize + 8;

            // Three equal buttons with two 6-unit gaps between them: (244 - 20 - 12) / 3 ≈ 70.7
            // units each.
            float smallW = (Width - 2 * Pad - 12) / 3;
            // The line width: your own choice, thin or thick.
            _width = MakeButton("Width", Pad, y, smallW, RowH, out _widthText);
            _width.onClick.AddListener(() => Safe(() => RistaControl.SetThick(!RistaControl.Thick)));
            _undo = MakeButton("Undo", Pad + smallW + 6, y, smallW, RowH, out var undoLabel);
            undoLabel.text = "Undo";
            _undo.onClick.AddListener(() => Safe(() => RistaControl.Undo()));
            _clearMine = MakeButton("ClearMine", Pad + 2 * (smallW + 6), y, smallW, RowH, out var clearLabel);
            clearLabel.text = "Clear mine";
            _clearMine.onClick.AddListener(() => Safe(() => RistaControl.ClearMine()));
            y += RowH + 6;

            // Admin-only, and clears everyone's lines, your own included, so it takes a second
            // click to confirm. Shown only to admins on a shared map.
            _clearAll = MakeButton("ClearAll", Pad, y, Width - 2 * Pad, RowH, out _clearAllText);
            _clearAll.onClick.AddListener(() => Safe(ClickClearAll));
            _clearAllY = y;
            y += RowH + 6;

            _counts = Text(_root, "Counts", 14, Muted, TextAlignmentOptions.TopLeft);
            Place(_counts.rectTransform, Pad, y, Width - 2 * Pad, 18);
            y += 18;

            _hint = Text(_root, "Hint", 13, Muted, TextAlignmentOptions.TopLeft);
            _hint.textWrappingMode = TextWrappingModes.Normal;
            Place(_hint.rectTransform, Pad, y, Width - 2 * Pad, 34);
            y += 34 + Pad;
            _fullHeight = y;

            _height = y;
            _root.sizeDelta = new Vector2(Width, _height);

            // Active but still invisible: _group.alpha rises from the panel's own update, once placed.
            go.SetActive(true);
        }

        public void Destroy()
        {
            // Destroying the root takes every row and button with it, since all are its children.
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        }

        /// A UI callback must never throw into the game's layout pass.
        private static void Safe(Action a)
        {
            // Only the message is logged. The click is dropped and the panel carries on.
            try { a(); } catch (Exception e) { Log.Warning("A Rista panel button failed: " + e.Message); }
        }

        private void ClickClearAll()
        {
            // Unscaled time, so the window runs at wall-clock speed even when the game's time
            // scale is changed or zero. -1 never tests as armed.
            if (Time.unscaledTime < _clearAllArmedUntil)
            {
                _clearAllArmedUntil = -1f;
                RistaControl.AdminClearAll();
            }
            else
            {
                _clearAllArmedUntil = Time.unscaledTime + ArmWindow;
            }
            // Forces the next Refresh to rewrite the label, so arming or firing shows in the same
            // frame. Expiry needs no such push, because Armed is recomputed every frame as part of
            // Seen.
            _hasSeen = false;
        }

        /// Invoke a panel control's button by name, through the same listener the mouse drives.
        /// Fails if the panel is hidden or the button is missing, inactive or not interactable.
        public bool Click(string name)
        {
            if (!Visible) return false;
            var t = _root.Find(name);
            var b = t != null ? t.GetComponent<Button>() : null;
            if (b == null || !b.gameObject.activeInHierarchy || !b.interactable) return false;
            // Runs the same listeners as a mouse click, including the Safe wrapper and clear-all's
            // two-click arming.
            b.onClick.Invoke();
            return true;
        }

        /// The centre of a named control, from its world corners; NaN if there is no such control.
        public Vector2 PointOf(string name)
        {
            var t = _root != null ? _root.Find(name) as RectTransform : null;
            if (t == null) return new Vector2(float.NaN, float.NaN);
            var corners = new Vector3[4];
            t.GetWorldCorners(corners);
            // The midpoint of the bottom-left and top-right corners.
            return (corners[0] + corners[2]) * 0.5f;
        }

        /// Called every frame while the map is open: keeps the panel last among its siblings,
        /// refreshes what it shows, and re-places it every few frames (or while it is not yet shown).
        public void Tick()
        {
            if (_root == null) return;
            // Last sibling draws above the map's other children and is hit first by raycasts, even
            // if the map adds or reorders controls while open.
            _root.SetAsLastSibling();
            Refresh();
            // While the panel is not yet shown, placement runs every frame, so it appears as soon
            // as it can be placed.
            if (Time.frameCount - _placeFrame >= PlaceIntervalFrames || _group.alpha < 0.5f) PlaceNow();
        }

        /// Everything it shows comes down to this key; the panel's contents are only rewritten
        /// when it has changed.
        private void Refresh()
        {
            StrokeStore v = ClientState.View;
            bool shown = RistaControl.Shown;
            // Group membership can change while the map is open - recheck on a cadence rather
            // than every frame.
            if (Time.frameCount >= _adminCheckFrame)
            {
                _adminCheckFrame = Time.frameCount + AdminCheckIntervalFrames;
                _admin = ClientState.IsAdmin;
            }
            DrawMode mode = ClientState.Mode;
            long me = ClientState.Me;
            bool armed = Time.unscaledTime < _clearAllArmedUntil;
            KeyCode key = Plugin.Cfg.DrawKey.Value;
            var seen = new Seen
            {
                Version = v.Version, Generation = ClientState.Generation, Shown = shown,
                Admin = _admin, Mode = mode, Color = Plugin.Cfg.Color.Value,
                Thick = Plugin.Cfg.Thick.Value, Armed = armed, DrawKey = key,
                Others = Plugin.Cfg.ShowOthers.Value, Me = me, Note = ClientState.ModeNote(),
            };
            // Nothing it shows has changed: no text is rewritten and no layout is touched this
            // frame.
            if (_hasSeen && seen.Equals(_seen)) return;
            _seen = seen;
            _hasSeen = true;

            _toggleText.text = shown ? "Hide all" : "Show all";
            _note.text = seen.Note;
            for (int i = 0; i < 6; i++)
                _swatchRings[i].enabled = i == Plugin.Cfg.Color.Value;
            _widthText.text = Plugin.Cfg.Thick.Value ? "Thick" : "Thin";

            // Me of 0 counts as no identity, so nothing is counted as yours.
            int mine = me != 0 ? v.CountOf(me) : 0;
            _counts.text = v.Count + (v.Count == 1 ? " line, " : " lines, ")
                         + mine + " yours" + (shown ? "" : " (hidden)");

            // Checked in this order: no draw key outranks hidden drawings.
            if (key == KeyCode.None)
                _hint.text = "Drawing is off: no draw key is set.";
            else if (!shown)
                _hint.text = "Drawings are hidden. Show them to draw.";
            else
                _hint.text = "Hold " + KeyName(key)
                           + " and drag to draw. Right-drag rubs out your own lines.";
            bool active = shown && mode != DrawMode.Off;
            _width.interactable = true;
            // Undo and clear-mine need drawings shown, a mode other than Off, and at least one
            // line of your own.
            _undo.interactable = active && mine > 0;
            _clearMine.interactable = active && mine > 0;
            bool showClearAll = _admin && mode == DrawMode.Shared;
            // SetActive is only called on a change, so the button is not toggled every refresh.
            if (_clearAll.gameObject.activeSelf != showClearAll)
                _clearAll.gameObject.SetActive(showClearAll);
            _clearAllText.text = armed ? "Click again to clear everyone's lines" : "Clear all (admin)";
            // Without clear-all, the panel is one row plus its 6-unit gap (32 units) shorter than
            // built.
            float wanted = _fullHeight - (showClearAll ? 0f : RowH + 6);
            if (!Mathf.Approximately(wanted, _height))
            {
                _height = wanted;
                _root.sizeDelta = new Vector2(Width, _height);
                // The rows below the button shift up the same amount (their x and width are the panel's).
                float rowShift = showClearAll ? 0f : RowH + 6;
                // With clear-all shown, the counts sit one row plus its 6-unit gap below the
                // button, as built. With it hidden, the counts take the button's own y.
                Place(_counts.rectTransform, Pad, _clearAllY + RowH + 6 - rowShift, Width - 2 * Pad, 18);
                Place(_hint.rectTransform, Pad, _clearAllY + RowH + 6 - rowShift + 18, Width - 2 * Pad, 34);
                // Forces a placement on the next Tick: frameCount minus -100 always reaches the
                // interval. The height is also part of the placement key, so SameKey fails too.
                _placeFrame = -100;
            }
        }

        /// A readable name for the draw key, with the Mac names for the Alt keys.
        private static string KeyName(KeyCode k)
        {
            switch (k)
            {
                // Only the macOS player uses the Option names.
                case KeyCode.LeftAlt: return Application.platform == RuntimePlatform.OSXPlayer ? "Left Option" : "Left Alt";
                case KeyCode.RightAlt: return Application.platform == RuntimePlatform.OSXPlayer ? "Right Option" : "Right Alt";
                default: return k.ToString();
            }
        }

        /// Throttle for the placement - Tick runs every frame while the map is open.
        private const int PlaceIntervalFrames = 10;
        /// How many frames the group-membership check waits between passes.
        private const int AdminCheckIntervalFrames = 60;
        private void PlaceNow()
        {
            _placeFrame = Time.frameCount;
            var canvasRt = _root.parent as RectTransform;
            if (canvasRt == null) return;
            var fit = new Rect(0, 0, Screen.width, Screen.height);
            var mapRt = (RectTransform)_mm.m_mapImageLarge.transform;
            var mapRect = ScreenRectOf(mapRt);
            var avail = Rect.MinMaxRect(
                Mathf.Max(fit.xMin, mapRect.xMin), Mathf.Max(fit.yMin, mapRect.yMin),
                Mathf.Min(fit.xMax, mapRect.xMax), Mathf.Min(fit.yMax, mapRect.yMax));
            // If the map image overlaps the screen by less than 50 px either way, the whole screen
            // is used instead.
            if (avail.width < 50 || avail.height < 50) avail = fit;

            Avoided.Clear();
            // What the panel keeps clear of: Cartographer's legend, the map's selected-icon
            // controls, the public-position toggle, the shared-map hint, the biome name and the hints.
            var legendT = canvasRt.Find("Cartographer Legend") as RectTransform;
            // The legend is avoided only while it is active.
            if (legendT != null && legendT.gameObject.activeInHierarchy)
                Avoided.Add(ScreenRectOf(legendT));
            AddControl(_mm.m_selectedIcon0 != null ? _mm.m_selectedIcon0.transform : null, canvasRt, fit);
            AddControl(_mm.m_selectedIconBoss != null ? _mm.m_selectedIconBoss.transform : null, canvasRt, fit);
            AddControl(_mm.m_selectedIconDeath != null ? _mm.m_selectedIconDeath.transform : null, canvasRt, fit);
            AddControl(_mm.m_selectedIconPing != null ? _mm.m_selectedIconPing.transform : null, canvasRt, fit);
            AddControl(_mm.m_publicPosition != null ? _mm.m_publicPosition.transform : null, canvasRt, fit);
            AddControl(_mm.m_sharedMapHint != null ? _mm.m_sharedMapHint.transform : null, canvasRt, fit);
            AddControl(_mm.m_biomeNameLarge != null ? _mm.m_biomeNameLarge.transform : null, canvasRt, fit);
            if (_mm.m_hints != null)
                foreach (var hint in _mm.m_hints)
                    AddControl(hint != null ? hint.transform : null, canvasRt, fit);

            // Screen pixels per unit of the panel's parent.
            float fitScale = canvasRt.rect.height > 1f
                ? ScreenRectOf(canvasRt).height / canvasRt.rect.height : 1f;
            if (fitScale <= 0) fitScale = 1f;
            _key.Clear();
            _key.Add(Screen.width);
            _key.Add(Screen.height);
            _key.Add(fitScale);
            _key.Add(_height);
            foreach (var r in Avoided) { _key.Add(r.x); _key.Add(r.y); _key.Add(r.width); _key.Add(r.height); }
            // Unchanged inputs (each within 0.5 px) and already shown: nothing to move. While the
            // panel is still hidden it is placed anyway, so the first placement always runs.
            if (SameKey() && _group.alpha > 0.5f) return;
            _placedKey.Clear();
            _placedKey.AddRange(_key);
            var boxes = new List<Area>(Avoided.Count);
            foreach (var r in Avoided) boxes.Add(new Area(r.x, r.y, r.width, r.height));
            var choice = PanelSpot.Choose(new Area(avail.x, avail.y, avail.width, avail.height), boxes,
                Width * fitScale, _height * fitScale, 12f * fitScale);
            Where = choice.Where;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRt,
                new Vector2(choice.Box.X, choice.Box.Y), null, out var local))
                _root.anchoredPosition = local - canvasRt.rect.min;
            ScreenRect = new Rect(choice.Box.X, choice.Box.Y, choice.Box.W, choice.Box.H);
            // Placed means it can be shown.
            if (_group.alpha < 1f) _group.alpha = 1f;
            _group.blocksRaycasts = true;
            Log.Debug("Panel placed " + Where + " at " + choice.Box + " (unit " + fitScale.ToString("F2")
                + ", " + Avoided.Count + " controls avoided).");
        }

        private bool SameKey()
        {
            if (_key.Count != _placedKey.Count) return false;
            for (int i = 0; i < _key.Count; i++)
                if (Mathf.Abs(_key[i] - _placedKey[i]) > 0.5f) return false;
            return true;
        }

        /// A map control next to which the panel must not go. The box taken is the outermost
        /// ancestor below the given root that is still smaller than half the screen's width
        /// and nine tenths of its height, so a control's own frame is kept clear with it.
        private void AddControl(Transform t, RectTransform largeRoot, Rect screen)
        {
            if (t == null || !t.gameObject.activeInHierarchy) return;
            var rt = t as RectTransform;
            for (var p = t.parent; p != null && p != largeRoot; p = p.parent)
            {
                var prt = p as RectTransform;
                if (prt == null) break;
                var pr = ScreenRectOf(prt);
                // Climbing stops at the first ancestor as wide as half the screen or as tall as
                // nine tenths of it, so a full-screen container is never taken as a control's
                // frame.
                if (pr.width >= screen.width * 0.5f || pr.height >= screen.height * 0.9f) break;
                rt = prt;
            }
            if (rt == null) return;
            var r = ScreenRectOf(rt);
            // Controls with no area on screen are not avoided.
            if (r.width <= 0 || r.height <= 0) return;
            // Several controls can resolve to the same frame ancestor, and each box is kept once.
            foreach (var a in Avoided) if (a == r) return;
            Avoided.Add(r);
        }

        private static Rect ScreenRectOf(RectTransform rt)
        {
            // Null camera throughout, as for a screen-space overlay canvas.
            rt.GetWorldCorners(Corners);
            Vector2 a = RectTransformUtility.WorldToScreenPoint(null, Corners[0]);
            Vector2 c = RectTransformUtility.WorldToScreenPoint(null, Corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, c.x), Mathf.Min(a.y, c.y),
                                   Mathf.Max(a.x, c.x), Mathf.Max(a.y, c.y));
        }

        /// <summary>
        /// Shared by every ScreenRectOf call, so no array is allocated per rectangle.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        /// The map's own frame sprite, found as the sliced image on one of the first few
        /// ancestors of the selected-icon control rather than hardcoded.
        private static Image PinPanelImage(Minimap mm)
        {
            if (mm.m_selectedIcon0 == null) return null;
            Transform t = mm.m_selectedIcon0.transform.parent;
            // Looks at no more than four ancestors and stops at the large map's root.
            for (int i = 0; i < 4 && t != null && t != mm.m_largeRoot.transform; i++, t = t.parent)
            {
                var img = t.GetComponent<Image>();
                // Only a sliced image with a sprite counts, so a plain icon background is not
                // taken as the frame.
                if (img != null && img.sprite != null && img.type == Image.Type.Sliced) return img;
            }
            return null;
        }

        private TextMeshProUGUI Text(Transform parent, string name, float size, Color color, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (_font != null) t.font = _font;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            // Overlong single-line text ends in an ellipsis instead of running past its box.
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            // Text is shown literally, so angle brackets in a note or key name are never read as
            // tags.
            t.richText = false;
            return t;
        }

        private static Image Plain(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        private Button MakeButton(string name, float x, float y, float w, float h, out TextMeshProUGUI label)
        {
            var img = Plain(_root, name, ButtonBack);
            img.raycastTarget = true;
            Place(img.rectTransform, x, y, w, h);
            var btn = img.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            // Brighter and warmer while the pointer is over a button, brighter still while it's
            // being pressed - the resting back stays translucent so the map shows through it.
            var colors = btn.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.6f, 1.5f, 1.2f, 1f);
            colors.pressedColor = new Color(2.0f, 1.8f, 1.3f, 1f);
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color(1, 1, 1, 0.35f);
            colors.colorMultiplier = 1f;
            btn.colors = colors;
            // No keyboard/controller navigation: clicks are direct.
            btn.navigation = new Navigation { mode = Navigation.Mode.None };

            label = Text(img.rectTransform, "Label", 15, Ink, TextAlignmentOptions.Center);
            var lr = label.rectTransform;
            lr.anchorMin = Vector2.zero; lr.anchorMax = Vector2.one;
            lr.offsetMin = lr.offsetMax = Vector2.zero;
            return btn;
        }

        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            // Top-left anchored: x and y are measured down and right from the panel's own
            // top-left corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);
            // Negated because rows are measured downward from the top edge.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        private struct Seen : IEquatable<Seen>
        {
            public int Version;
            public int Generation;
            public int Color;
            public bool Shown;
            public bool Admin;
            public bool Thick;
            public bool Armed;
            public bool Others;
            public DrawMode Mode;
            public KeyCode DrawKey;
            public long Me;
            public string Note;

            public bool Equals(Seen o)
            {
                return Version == o.Version && Generation == o.Generation && Color == o.Color
                    && Shown == o.Shown && Admin == o.Admin && Thick == o.Thick && Armed == o.Armed
                    && Others == o.Others && Mode == o.Mode && DrawKey == o.DrawKey && Me == o.Me
                    && Note == o.Note;
            }
        }
    }

    /// An axis-aligned box on the screen, with an overlap test. Right and Top are edges,
    /// not sizes - two boxes that only touch do not overlap.
    internal struct Area
    {
        public float X, Y, W, H;
        public Area(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }
        public float Right => X + W;
        public float Top => Y + H;
        public bool Overlaps(Area o) => X < o.Right && o.X < Right && Y < o.Top && o.Y < Top;
        /// <summary>
        /// Half a pixel of slack on each edge, so rounding does not push a box outside.
        /// </summary>
        public bool Inside(Area o) => X >= o.X - 0.5f && Y >= o.Y - 0.5f && Right <= o.Right + 0.5f && Top <= o.Top + 0.5f;
        public bool Empty => W <= 0 || H <= 0;
        public override string ToString() => "(" + X.ToString("F0") + "," + Y.ToString("F0") + " " + W.ToString("F0") + "x" + H.ToString("F0") + ")";
    }
}
