/*
 * Stand-in for the Unity engine: the members that the plug-ins call, and the host-side EngineLoop
 * that plays the engine's part (scene load, frames, messages). No physics, rendering or input
 * devices: transforms have position and scale but no rotation, Rigidbody only adds up the forces
 * it is given, and keys are pressed by Input.Press/Release.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        private static readonly List<Object> pendingDestroy = new();

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b) && !b.destroyed;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj) => pendingDestroy.Add(obj);
        /// <summary>
        /// Any object is marked, child or root, unlike Unity, where DontDestroyOnLoad works only
        /// for root objects; LoadScene here checks the mark only on root objects, so a marked child
        /// still goes with its parent.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) =>
            ((target as Component)?.gameObject ?? (GameObject)target).keptOnLoad = true;
        /// <summary>
        /// Gives the same result as Resources.FindObjectsOfTypeAll here, unlike Unity, where
        /// FindObjectsOfType leaves out inactive objects and assets.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Resources.FindObjectsOfTypeAll<T>();

        internal static void DestroyPending()
        {
            foreach (var obj in pendingDestroy.ToArray()) DestroyNow(obj);
            pendingDestroy.Clear();
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components) c.destroyed = true;
                go.transform.parent?.children.Remove(go.transform);
                GameObject.all.Remove(go);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        internal bool keptOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            all.Add(this);
        }

        public Transform transform { get; }
        public SceneManagement.Scene scene => new(!destroyed);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<Renderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour) EngineLoop.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        /// <summary>Calls the named method on every behaviour of this object.</summary>
        public void SendMessage(string methodName, object value)
        {
            // A message that no behaviour receives is dropped silently, unlike Unity, where
            // SendMessage with its default options logs an error.
            foreach (var b in GetComponents<MonoBehaviour>()) EngineLoop.Call(b, methodName, value);
        }

        internal IEnumerable<GameObject> SelfAndDescendants() =>
            transform.children.SelectMany(t => t.gameObject.SelfAndDescendants()).Prepend(this);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() =>
            gameObject.SelfAndDescendants().SelectMany(g => g.GetComponents<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new();

        /// <summary>Runs the routine up to its first yield at once, then from the engine loop.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine) => coroutines.Remove(routine);

        internal void Step(Coroutine c)
        {
            // Only WaitForSeconds delays the next step, and any other yielded value, a nested
            // routine included, waits one frame, unlike Unity, which waits for a yielded coroutine
            // to finish.
            if (!c.routine.MoveNext()) coroutines.Remove(c);
            else c.wait = c.routine.Current is WaitForSeconds w ? w.seconds : 0f;
        }
    }

    public class Coroutine
    {
        internal readonly IEnumerator routine;
        internal float wait;
        internal Coroutine(IEnumerator routine) => this.routine = routine;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>Position and scale only: forward is always +z.</summary>
    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 forward => new(0f, 0f, 1f);

        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
                localPosition = newParent == null ? world : newParent.InverseTransformPoint(world);
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var inParent = new Vector3(localPosition.x + p.x * localScale.x, localPosition.y + p.y * localScale.y, localPosition.z + p.z * localScale.z);
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = parentTransform == null ? p : parentTransform.InverseTransformPoint(p);
            return new Vector3((q.x - localPosition.x) / localScale.x, (q.y - localPosition.y) / localScale.y, (q.z - localPosition.z) / localScale.z);
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds localBounds { get; set; } = new(Vector3.zero, Vector3.one);
        public Material material { get; } = new();
    }

    public class Material
    {
        public Color color { get; set; }
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public bool isTrigger { get; set; }
    }

    /// <summary>No physics: forces add up in velocity.</summary>
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        /// <summary>
        /// The mode and the body's mass are ignored and the whole force goes into velocity at once,
        /// unlike Unity, where Acceleration adds the force times the physics time step each fixed
        /// update.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force;
    }

    public enum ForceMode { Acceleration = 5 }
    public enum PrimitiveType { Cube }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            lo = new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z));
            hi = new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z));
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color yellow => new(1f, 0.92f, 0.016f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Errors print like any other line, unlike Unity, which logs them at error level.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.all.ToArray().SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>().ToArray();
    }

    public enum KeyCode
    {
        None = 0,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new(), down = new();
        private static readonly List<(KeyCode key, bool pressed)> changes = new();

        /// <summary>Host side: the key is held from the next frame on.</summary>
        public static void Press(KeyCode key) => changes.Add((key, true));
        public static void Release(KeyCode key) => changes.Add((key, false));
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        /// <summary>The presses and releases since the last frame, in their order.</summary>
        internal static void NextFrame()
        {
            down.Clear();
            foreach (var (key, pressed) in changes)
                if (!pressed) held.Remove(key);
                else if (held.Add(key)) down.Add(key);
            changes.Clear();
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed sizes, unlike Unity, where Screen gives the current window's size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUI
    {
        /// <summary>Host side: the boxes and labels drawn in the last frame's OnGUI.</summary>
        public static readonly List<(Rect rect, string text)> Drawn = new();
        public static void Box(Rect position, string text) => Drawn.Add((position, text));
        public static void Label(Rect position, string text) => Drawn.Add((position, text));
    }

    /// <summary>Host side: what the engine does around the plug-ins' code.</summary>
    public static class EngineLoop
    {
        /// <summary>A new scene: every object not kept by DontDestroyOnLoad is gone.</summary>
        public static void LoadScene()
        {
            foreach (var go in GameObject.all.ToArray())
                if (go.transform.parent == null && !go.keptOnLoad) Object.DestroyNow(go);
        }

        /// <summary>One frame: Start, Update, coroutines, OnGUI, then the frame's Destroy calls.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Input.NextFrame();
            foreach (var b in Behaviours().Where(b => !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (var b in Behaviours().Where(b => b.started)) Call(b, "Update");
            foreach (var b in Behaviours())
                foreach (var c in b.coroutines.ToArray())
                    if (b.coroutines.Contains(c) && (c.wait -= deltaTime) <= 0f) b.Step(c);
            GUI.Drawn.Clear();
            // OnGUI runs once a frame here, unlike Unity, which calls it several times a frame,
            // for layout, repaint and input events.
            foreach (var b in Behaviours()) Call(b, "OnGUI");
            Object.DestroyPending();
        }

        private static MonoBehaviour[] Behaviours() => Resources.FindObjectsOfTypeAll<MonoBehaviour>();

        internal static void Call(Component target, string method, params object[] args)
        {
            var m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null && !target.destroyed) m.Invoke(target, m.GetParameters().Length == 0 ? null : args);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool loaded;
        internal Scene(bool loaded) => this.loaded = loaded;
        public bool IsValid() => loaded;
    }
}
