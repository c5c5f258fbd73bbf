// Stand-in for the Unity engine's core (UnityEngine): objects, game objects and components, the frame
// loop with coroutines, time, and the math types. A plain host written from the plugin's calls so its code
// can run outside the engine; it renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        internal virtual bool IsDestroyed => destroyed;

        public static implicit operator bool(Object obj) => obj != null && !obj.IsDestroyed;

        /// <summary>Destroys at once, running OnDestroy on every component of a game object and its children.</summary>
        public static void Destroy(Object obj)
        {
            // Unity defers the actual destruction until after the current Update loop, so
            // OnDestroy runs later there than here.
            if (obj is GameObject gameObject) gameObject.DestroyAll();
            else if (obj is Component component) component.DestroyComponent();
            else if (obj != null) obj.destroyed = true;
        }

        /// <summary>An active copy of the prefab, its components and children, with serialized data copied.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The copy keeps the original's name here, while Unity appends "(Clone)".
            var copy = original.CloneInto(null);
            // The copy is always made active here; Unity keeps the original's active state, so an
            // inactive prefab gives an inactive clone.
            copy.SetActive(true);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Awaken();
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Component : Object
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool IsDestroyed => destroyed || (gameObject != null && gameObject.destroyed);

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);

        internal static MethodInfo Message(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out var method)) return method;
            for (var t = type; method == null && t != null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, message)] = method;
        }

        /// <summary>Runs the engine message (Awake, Update, OnDestroy) the component declares, if any.</summary>
        internal void Send(string message)
        {
            try { Message(GetType(), message)?.Invoke(this, null); }
            catch (TargetInvocationException ex) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
        }

        internal void DestroyComponent()
        {
            if (destroyed) return;
            destroyed = true;
            Send("OnDestroy");
            gameObject.components.Remove(this);
        }

        /// <summary>Copies fields; classes marked Serializable are copied too, as the engine's serializer does.</summary>
        internal Component CloneFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            CopySerialized(copy);
            return copy;
        }

        private static void CopySerialized(object target)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(target);
                    if (value == null || value is Object || value is IEnumerable || value is Delegate || !value.GetType().IsClass ||
                        !value.GetType().IsDefined(typeof(SerializableAttribute), false)) continue;
                    var copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
                    field.SetValue(target, copy);
                    CopySerialized(copy);
                }
            }
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the routine to its first yield now, then a step each frame.</summary>
        public void StartCoroutine(IEnumerator routine) => PlayerLoop.Start(this, routine);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }

        public Vector3 position
        {
            // Only the parent's position is added here; Unity also applies the parents' rotation
            // and scale.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        private bool activeSelf = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes in this stub, whereas Unity also sends OnEnable or OnDisable, and
        /// Awake on first activation.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds the component and runs its Awake at once.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs here even on an inactive object, such as a host prefab; Unity defers it
            // until the object first becomes active.
            component.Send("Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        internal GameObject CloneInto(Transform parent)
        {
            var copy = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localScale = transform.localScale;
            copy.transform.SetParent(parent, false);
            foreach (var component in components.Where(c => c is not Transform))
                copy.components.Add(component.CloneFor(copy));
            foreach (var child in transform.children)
                child.gameObject.CloneInto(copy.transform);
            return copy;
        }

        internal void Awaken()
        {
            foreach (var component in components.ToArray()) component.Send("Awake");
            foreach (var child in transform.children.ToArray()) child.gameObject.Awaken();
        }

        internal void DestroyAll()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyAll();
            foreach (var component in components.ToArray()) component.DestroyComponent();
            transform.SetParent(null, false);
            all.Remove(this);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// The engine's frame: one call to RunFrame updates every active behaviour and steps the coroutines.
    /// The game hooks in for its peers and its messages.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly List<(MonoBehaviour owner, Stack<IEnumerator> stack)> routines = new();
        public static Action BeforeUpdate, AfterUpdate;
        public static Action<GameObject, Action> RunForPeers = (gameObject, update) => update();

        public static void RunFrame()
        {
            float now = (float)clock.Elapsed.TotalSeconds;
            Time.deltaTime = now - Time.time;
            Time.time = now;
            BeforeUpdate?.Invoke();
            foreach (var gameObject in GameObject.all.Where(g => g.activeInHierarchy).ToArray())
            {
                foreach (var behaviour in gameObject.components.OfType<MonoBehaviour>().ToArray())
                {
                    // Only Update is sent by this loop; Unity also calls Start before the first
                    // Update, and LateUpdate after it.
                    if (Component.Message(behaviour.GetType(), "Update") == null) continue;
                    RunForPeers(gameObject, () =>
                    {
                        if (!behaviour || !gameObject.activeInHierarchy) return;
                        try { behaviour.Send("Update"); }
                        catch (Exception ex) { Console.Error.WriteLine("Exception in " + behaviour.GetType().Name + ".Update: " + ex); }
                    });
                }
            }
            foreach (var routine in routines.ToArray())
                if (!routine.owner || Step(routine.stack)) routines.Remove(routine);
            AfterUpdate?.Invoke();
        }

        internal static void Start(MonoBehaviour owner, IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            if (!Step(stack)) routines.Add((owner, stack));
        }

        /// <summary>Runs to the next yield; true once the routine has finished.</summary>
        private static bool Step(Stack<IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                // Any value that is not an IEnumerator waits exactly one frame here; Unity waits
                // on yield instructions such as WaitForSeconds until they finish.
                return false;
            }
            return true;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 right => new(1, 0, 0);
        public float magnitude => Mathf.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        /// <summary>
        /// Trailing zeros are trimmed here, as in "(3, 0, 4)", and Color does the same; Unity
        /// prints a fixed number of decimals for both.
        /// </summary>
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0, 0, 0, 1);

        /// <summary>Yaw about the up axis, then pitch, so the forward axis points along the direction.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            var f = forward.normalized;
            float yaw = MathF.Atan2(f.x, f.z) / 2, pitch = -MathF.Asin(Math.Clamp(f.y, -1f, 1f)) / 2;
            float sy = MathF.Sin(yaw), cy = MathF.Cos(yaw), sp = MathF.Sin(pitch), cp = MathF.Cos(pitch);
            return new Quaternion(cy * sp, sy * cp, -sy * sp, cy * cp);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public override string ToString() => $"RGBA({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static implicit operator Color32(Color c) =>
            new((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255));
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Max(params float[] values) => values.Max();
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    }

    public static class Random
    {
        private static readonly System.Random source = new();
        public static float value => (float)source.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1, 1), Range(-1, 1), Range(-1, 1));
                    if (v.magnitude <= 1) return v;
                }
            }
        }
    }
}
