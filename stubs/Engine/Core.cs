// Plain stand-in for the engine's object model and frame loop: only what the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        internal bool dead;
        string _name;
        public virtual string name { get => _name; set => _name = value; }
        static bool Dead(Object o) => o is null || o.dead;
        public static void Destroy(Object o) { if (!Dead(o)) EngineLoop.doomed.Add(o); }
        /// <summary>
        /// Empty in this stub. In Unity the call keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && dead;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        bool _active = true;
        public Transform transform { get; }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.go = this;
            comps.Add(transform);
            EngineLoop.objects.Add(this);
            EngineLoop.roots.Add(transform);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !dead && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This stub only runs Awake on components not yet awoken, in the object and its active
        /// children, when the object is turned on. It never calls OnEnable or OnDisable, here or
        /// when enabled changes. Unity calls OnEnable on activation and OnDisable on deactivation.
        /// </summary>
        public void SetActive(bool on) { _active = on; if (on) EngineLoop.Wake(transform); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.go = this;
            comps.Add(c);
            EngineLoop.components.Add(c);
            if (activeInHierarchy) EngineLoop.Awake(c);
            return c;
        }
        public T GetComponent<T>() where T : class
        {
            foreach (var c in comps) if (!c.dead && c is T t) return t;
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() where T : class => go.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, it = routine };
            EngineLoop.routines.Add(c);
            EngineLoop.Resume(c);
            return c;
        }
    }

    public sealed class Coroutine { internal MonoBehaviour owner; internal IEnumerator it; internal float until; }

    public class YieldInstruction { }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // The frame loop; tests drive it with Step.
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Transform> roots = new List<Transform>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly List<Object> doomed = new List<Object>();
        internal static readonly List<Graphic> dirty = new List<Graphic>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Lifecycle methods run through MethodInfo.Invoke so patches on them take effect.
        static void Call(MonoBehaviour b, string method)
        {
            var t = b.GetType();
            if (!methods.TryGetValue((t, method), out var m))
            {
                for (var s = t; m == null && s != null; s = s.BaseType)
                    m = s.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(t, method)] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine("Exception in " + t.Name + "." + method + ": " + e.InnerException); }
        }

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour b && !b.awoken && !b.dead) { b.awoken = true; Call(b, "Awake"); }
        }

        internal static void Wake(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.comps.ToArray()) Awake(c);
            foreach (var ch in t.children.ToArray()) Wake(ch);
        }

        internal static void Resume(Coroutine c)
        {
            bool more;
            try { more = c.it.MoveNext(); }
            catch (Exception e) { System.Console.WriteLine("Exception in a coroutine: " + e); more = false; }
            if (!more) { routines.Remove(c); return; }
            // Any yielded value other than WaitForSecondsRealtime resumes on the next Step. That
            // includes a yielded Coroutine, where Unity would wait for that coroutine to finish.
            c.until = c.it.Current is WaitForSecondsRealtime w ? Time.unscaledTime + w.seconds : 0f;
        }

        public static void Step(float seconds = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = seconds;
            Time.unscaledTime += seconds;
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour b && !b.started && b.enabled && !b.dead && b.gameObject.activeInHierarchy)
                {
                    Awake(b);
                    b.started = true;
                    Call(b, "Start");
                }
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour b && b.started && b.enabled && !b.dead && b.gameObject.activeInHierarchy) Call(b, "Update");
            foreach (var c in routines.ToArray())
            {
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) routines.Remove(c);
                else if (Time.unscaledTime >= c.until) Resume(c);
            }
            foreach (var g in dirty.ToArray())
                if (!g) dirty.Remove(g);
                else if (g.enabled && g.gameObject.activeInHierarchy) { dirty.Remove(g); g.Rebuild(); }
            while (doomed.Count > 0)
            {
                var o = doomed[0];
                doomed.RemoveAt(0);
                if (o is GameObject go) Kill(go);
                else if (o is Component c && !(c is Transform) && !c.dead) { Kill(c); c.go.comps.Remove(c); }
            }
        }

        static void Kill(GameObject go)
        {
            if (go.dead) return;
            foreach (var ch in go.transform.children.ToArray()) Kill(ch.gameObject);
            foreach (var c in go.comps.ToArray()) Kill(c);
            go.dead = true;
            objects.Remove(go);
            go.transform.Detach();
        }

        static void Kill(Component c)
        {
            if (c.dead) return;
            if (c is MonoBehaviour b && b.awoken) Call(b, "OnDestroy");
            c.dead = true;
            components.Remove(c);
        }

        public static void Reset()
        {
            foreach (var go in objects) { go.dead = true; foreach (var c in go.comps) c.dead = true; }
            objects.Clear(); components.Clear(); roots.Clear(); routines.Clear(); doomed.Clear(); dirty.Clear();
            Time.frameCount = 0; Time.unscaledTime = 0f; Time.deltaTime = 0f;
            EventSystems.EventSystem.Clear();
        }
    }
}
