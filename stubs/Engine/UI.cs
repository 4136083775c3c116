// Plain stand-in for the engine's UI and pointer events: only what the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class Sprite : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        Color _color = Color.white;
        public virtual Color color { get => _color; set { if (!_color.Equals(value)) { _color = value; SetVerticesDirty(); } } }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        // The frame loop calls OnPopulateMesh at the end of the frame.
        public virtual void SetVerticesDirty() { if (!EngineLoop.dirty.Contains(this)) EngineLoop.dirty.Add(this); }
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
        internal void Rebuild() => OnPopulateMesh(new VertexHelper());
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class RectMask2D : UIBehaviour { }

    public class VertexHelper
    {
        public int currentVertCount { get; private set; }
        public void Clear() { currentVertCount = 0; }
        /// <summary>
        /// Only counts vertices here; Unity's VertexHelper stores positions, colours and UVs, and
        /// AddTriangle below ignores its indices instead of recording them.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => currentVertCount++;
        public void AddTriangle(int i0, int i1, int i2) { }
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier;
    }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        /// <summary>
        /// These start as all-zero structs here, with a colour multiplier of 0 and navigation mode
        /// None; Unity's Selectable starts with ColorBlock.defaultColorBlock and
        /// Navigation.defaultNavigation.
        /// </summary>
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData e)
        {
            // Only the button's own interactable flag is checked here; Unity's Selectable also
            // blocks interaction when a parent CanvasGroup has interactable turned off.
            if (e.button == PointerEventData.InputButton.Left && interactable && enabled && gameObject.activeInHierarchy) onClick.Invoke();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) { }
        public InputButton button { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    // Stub-only static routing of presses: raycast to the top-most graphic, then up its parents to a handler.
    public class EventSystem : UIBehaviour
    {
        static readonly Dictionary<PointerEventData.InputButton, (GameObject down, GameObject click)> pressed =
            new Dictionary<PointerEventData.InputButton, (GameObject, GameObject)>();
        internal static void Clear() { pressed.Clear(); }

        public static void PointerDown(PointerEventData.InputButton button, Vector2 screen)
        {
            var e = new PointerEventData(null) { button = button };
            var hit = Raycast(screen);
            var down = Find<IPointerDownHandler>(hit);
            foreach (var h in Handlers<IPointerDownHandler>(down)) h.OnPointerDown(e);
            pressed[button] = (down ?? hit, Find<IPointerClickHandler>(hit));
        }

        public static void PointerUp(PointerEventData.InputButton button, Vector2 screen)
        {
            if (!pressed.Remove(button, out var p)) return;
            var e = new PointerEventData(null) { button = button };
            foreach (var h in Handlers<IPointerUpHandler>(Find<IPointerUpHandler>(p.down))) h.OnPointerUp(e);
            var click = Find<IPointerClickHandler>(Raycast(screen));
            if (click != null && click == p.click)
                foreach (var h in Handlers<IPointerClickHandler>(click)) h.OnPointerClick(e);
        }

        static GameObject Raycast(Vector2 screen)
        {
            GameObject top = null;
            foreach (var r in EngineLoop.roots.ToArray()) Hit(r, screen, ref top);
            return top;
        }

        // Depth first; a later hit draws on top.
        static void Hit(Transform t, Vector2 p, ref GameObject top)
        {
            var go = t.gameObject;
            if (!go.activeSelf) return;
            var cg = go.GetComponent<CanvasGroup>();
            if (cg != null && cg.enabled && !cg.blocksRaycasts) return;
            var g = go.GetComponent<UI.Graphic>();
            // No RectMask2D clipping is applied here, so a graphic outside its mask can still be
            // hit; Unity filters raycasts through the mask's rectangle.
            if (g != null && g.enabled && g.raycastTarget && g.rectTransform != null
                && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, p, null)) top = go;
            foreach (var c in t.children) Hit(c, p, ref top);
        }

        static List<T> Handlers<T>(GameObject go) where T : class
        {
            var l = new List<T>();
            if (go != null)
                foreach (var c in go.comps.ToArray())
                    if (c is T h && !c.dead && (!(c is Behaviour b) || b.enabled) && go.activeInHierarchy) l.Add(h);
            return l;
        }

        static GameObject Find<T>(GameObject go) where T : class
        {
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }
    }
}
