// Plain stand-in for the engine's transforms and screen-space layout: only what the plug-in calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// Always zero and read-only for a plain Transform here, whereas Unity's localPosition
        /// keeps whatever value is set on it.
        /// </summary>
        public virtual Vector3 localPosition => Vector3.zero;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        List<Transform> Siblings => _parent is null ? EngineLoop.roots : _parent.children;

        // Local values are kept either way.
        public void SetParent(Transform p, bool worldPositionStays = false)
        {
            // Unity defaults worldPositionStays to true and then changes local values to hold the
            // world position; this stub never changes them.
            Detach();
            _parent = p;
            Siblings.Add(this);
            EngineLoop.Wake(this);
        }

        internal void Detach() { Siblings.Remove(this); _parent = null; }

        public Transform Find(string n)
        {
            // Only an exact name among direct children matches here; Unity's Find also follows a
            // slash-separated path down the hierarchy.
            foreach (var c in children) if (c.name == n) return c;
            return null;
        }

        public int GetSiblingIndex() => Siblings.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            var s = Siblings;
            s.Remove(this);
            s.Insert(Mathf.Clamp(i, 0, s.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Vector3 TransformPoint(Vector3 p)
        {
            // No rotation is applied here, unlike Unity's TransformPoint.
            var l = localPosition + Scale(localScale, p);
            return _parent is null ? l : _parent.TransformPoint(l);
        }

        internal Vector3 InverseTransformPoint(Vector3 w)
        {
            var l = (_parent is null ? w : _parent.InverseTransformPoint(w)) - localPosition;
            var s = localScale;
            return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
        }

        static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    }

    // A RectTransform with no RectTransform parent is a screen-space overlay canvas covering the screen.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        RectTransform Up => _parent as RectTransform;

        public Rect rect
        {
            get
            {
                if (Up is null) return new Rect(0, 0, Screen.width, Screen.height);
                var p = Up.rect;
                float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (Up is null) return Vector3.zero;
                var p = Up.rect;
                return new Vector3(p.xMin + p.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x) + anchoredPosition.x,
                                   p.yMin + p.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y) + anchoredPosition.y, 0f);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Mul(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Mul(d, pivot);
            }
        }

        static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        public void GetWorldCorners(Vector3[] c)
        {
            var r = rect;
            c[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            c[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            c[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            c[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public sealed class Camera : Behaviour { }

    // Screen space overlay only: the camera is ignored and world units are screen pixels.
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 world) => new Vector2(world.x, world.y);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rt, Vector2 screen, Camera cam, out Vector2 local)
        {
            // Always reports success here; Unity returns false when the screen point cannot be
            // projected onto the rectangle's plane.
            local = rt.InverseTransformPoint(screen);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rt, Vector2 screen, Camera cam)
            => ScreenPointToLocalPointInRectangle(rt, screen, cam, out var l) && rt.rect.Contains(l);
    }
}
