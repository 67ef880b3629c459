// Stand-in for the Unity engine (UnityEngine.CoreModule and friends) as IL2CPP interop hands it to a
// plug-in: only the members the mod and the game stand-in call. Objects live in one scene; a destroyed
// object reads as dead, transforms chain to their parents, and Engine (a stand-in-only class) steps
// one frame: time, keys and every active MonoBehaviour's Update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnhollowerBaseLib;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum Space { World, Self }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextureFormat { ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum KeyCode { None = 0, A = 97, D = 100, S = 115, W = 119, LeftShift = 304, F8 = 289, F9 = 290 }

    public class Object : Il2CppObjectBase
    {
        public IntPtr m_CachedPtr;

        public Object() : this(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { m_CachedPtr = Pointer; }

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Unlike Unity, which destroys at the end of the frame, this destroys at once: OnDestroy
        /// runs and the object reads as dead before Destroy returns. A second Destroy of the same
        /// object does nothing.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.m_CachedPtr == IntPtr.Zero) return;
            obj.OnDestroyed();
            obj.m_CachedPtr = IntPtr.Zero;
        }

        internal virtual void OnDestroyed() { }

        // No scene is ever unloaded here, so every object already outlives a load.
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.GameObjects.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.m_components.OfType<T>()).ToArray();

        /// <summary>
        /// Unity's ToString adds the type in brackets after the name; this returns only the name,
        /// which is null if none was set.
        /// </summary>
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            Engine.s_objects.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes. Unity would also run OnEnable or OnDisable on the object's
        /// behaviours, and this never calls them.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T GetComponent<T>() where T : Component => m_components.OfType<T>().FirstOrDefault();
        public IEnumerable<Component> Components => m_components;

        /// <summary>
        /// Like Unity, this runs Awake before returning. It never calls OnEnable or Start, and
        /// Engine.Step never calls Start later either.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var plain = typeof(T).GetConstructor(Type.EmptyTypes);
            if (plain == null && !UnhollowerRuntimeLib.ClassInjector.IsRegistered(typeof(T)))
                throw new InvalidOperationException($"{typeof(T).Name} is not registered with IL2CPP.");
            var component = plain != null ? (T)plain.Invoke(null) : (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            if (component is Transform replacement)
            {
                // A RectTransform takes the plain Transform's place in the hierarchy.
                var old = transform;
                replacement.m_parent = old.m_parent;
                replacement.m_children.AddRange(old.m_children);
                replacement.localRotation = old.localRotation;
                foreach (var child in replacement.m_children) child.m_parent = replacement;
                if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = replacement;
                m_components.Remove(old);
                old.m_CachedPtr = IntPtr.Zero;
                transform = replacement;
            }
            Attach(component);
            Engine.Call(component, "Awake");
            return component;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            m_components.Add(component);
            return component;
        }

        internal override void OnDestroyed()
        {
            foreach (var child in transform.m_children.ToArray()) Destroy(child.gameObject);
            foreach (var component in m_components.ToArray()) Destroy(component);
            transform.m_parent?.m_children.Remove(transform);
            Engine.s_objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        internal override void OnDestroyed()
        {
            Engine.Call(this, "OnDestroy");
            gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// Setting this calls neither OnEnable nor OnDisable, unlike Unity; only Engine.Step reads
        /// it, to skip Update.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Transform parent => m_parent;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Quaternion rotation => m_parent == null ? localRotation : m_parent.rotation * localRotation;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var world = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            // Only rotation carries over the reparent, since this Transform has no position or
            // scale; Unity keeps world position and scale as well.
            if (worldPositionStays) localRotation = parent == null ? world : Quaternion.Inverse(parent.rotation) * world;
        }

        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self)
        {
            var turn = Quaternion.Euler(x, y, z);
            if (relativeTo == Space.Self) { localRotation *= turn; return; }
            var world = turn * rotation;
            localRotation = m_parent == null ? world : Quaternion.Inverse(m_parent.rotation) * world;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class Font : Object
    {
        public static Font GetDefault() => new Font { name = "Default" };
        /// <summary>
        /// The size is ignored and no OS font is loaded, unlike Unity; the Font only carries the
        /// name.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public class Texture2D : Object
    {
        private Color[] m_pixels;
        /// <summary>
        /// The format and mipChain arguments are ignored; only width and height are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// The array is copied without the check Unity makes that it holds at least width times
        /// height colours.
        /// </summary>
        public void SetPixels(Color[] colors) => m_pixels = (Color[])colors.Clone();
        /// <summary>
        /// Unity uploads the pixels to the GPU here; this does nothing.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Only the texture is kept; rect, pivot, pixelsPerUnit, extrude, meshType and border are
        /// all ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border) => new Sprite { texture = texture };
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.s_down.Contains(key);
        public static bool GetKey(KeyCode key) => Engine.s_held.Contains(key) || Engine.s_down.Contains(key);
    }

    public static class Time
    {
        public static int frameCount => Engine.s_frame;
        public static float unscaledTime => Engine.s_time;
        public static float unscaledDeltaTime => Engine.s_delta;
        /// <summary>
        /// Unity's realtimeSinceStartup is wall-clock time that moves even within a frame; here it
        /// is the stepped frame time, always equal to unscaledTime.
        /// </summary>
        public static float realtimeSinceStartup => Engine.s_time;
    }

    /// <summary>
    /// Stand-in only: the engine's player loop. Step runs one frame; the game stand-in and the tests
    /// press and hold keys through it.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
        internal static int s_frame;
        internal static float s_time;
        internal static float s_delta;

        public static IReadOnlyList<GameObject> GameObjects => s_objects;

        public static void Press(KeyCode key) => s_pressed.Add(key);
        public static void Hold(KeyCode key) => s_held.Add(key);
        public static void Release(KeyCode key) => s_held.Remove(key);

        public static void Step(float deltaTime)
        {
            s_frame++;
            s_delta = deltaTime;
            s_time += deltaTime;
            (s_down, s_pressed) = (s_pressed, s_down);
            s_pressed.Clear();
            foreach (var behaviour in s_objects.ToArray().Where(g => g.activeInHierarchy)
                         .SelectMany(g => g.m_components.OfType<MonoBehaviour>().ToArray()))
            {
                if (behaviour.enabled && behaviour.m_CachedPtr != IntPtr.Zero) Call(behaviour, "Update");
            }
        }

        /// <summary>The application quits: OnApplicationQuit everywhere, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (var behaviour in s_objects.SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToArray())
                Call(behaviour, "OnApplicationQuit");
            foreach (var root in s_objects.Where(g => g.transform.parent == null).ToArray())
                Object.Destroy(root);
        }

        internal static void Call(Component component, string message)
        {
            for (var type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method == null) continue;
                try { method.Invoke(component, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine($"{component.GetType().Name}.{message}: {e.InnerException}"); }
                return;
            }
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Rad2Deg = 180f / PI;
        public const float Deg2Rad = PI / 180f;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float f) => f < 0f ? 0f : f > 1f ? 1f : f;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static float DeltaAngle(float current, float target)
        {
            float delta = Repeat(target - current, 360f);
            return delta > 180f ? delta - 360f : delta;
        }

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 operator -(Vector2 v) => new Vector2(-v.x, -v.y);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        private static Quaternion Axis(float degrees, float ax, float ay, float az)
        {
            float half = degrees * Mathf.Deg2Rad / 2f, s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        // Unity's order: around z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => Axis(y, 0f, 1f, 0f) * Axis(x, 1f, 0f, 0f) * Axis(z, 0f, 0f, 1f);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }

        public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###}, {w:0.###})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color Lerp(Color x, Color y, float t) =>
            new Color(Mathf.Lerp(x.r, y.r, t), Mathf.Lerp(x.g, y.g, t), Mathf.Lerp(x.b, y.b, t), Mathf.Lerp(x.a, y.a, t));
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public struct LayerMask
    {
        public int value;
        public override string ToString() => $"LayerMask({value})";
    }
}
