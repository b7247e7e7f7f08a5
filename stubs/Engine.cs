// Stand-in for the Unity engine core (UnityEngine): objects, hierarchy, life cycle, frames, value types,
// textures, materials and asset bundles. Written from the plug-in's calls; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string m_name; internal bool m_destroyed;
        public string name { get => this is Component c ? c.gameObject.name : m_name; set { if (this is Component c) c.gameObject.name = value; else m_name = value; } }
        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        // The stand-in destroys at once: the object leaves its parent and OnDestroy runs.
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (var b in go.transform.GetComponentsInChildren<MonoBehaviour>(true)) b.Send("OnDestroy");
                foreach (var part in go.transform.GetComponentsInChildren<Component>(true)) { part.m_destroyed = true; part.gameObject.m_destroyed = true; }
                go.transform.Reparent(null);
            }
            else if (o is Component c) { (c as MonoBehaviour)?.Send("OnDestroy"); c.gameObject.m_components.Remove(c); }
            o.m_destroyed = true;
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        // One scene: nothing is unloaded, so every object already survives.
        public static void DontDestroyOnLoad(Object o) { }

        static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        // Copies the whole hierarchy with its components; references inside it point into the copy and
        // plain data objects are copied, while references to objects outside it stay as they are.
        public static T Instantiate<T>(T original, Transform parent = null, bool worldPositionStays = false) where T : Object
        {
            var source = original is Component oc ? oc.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var tree = source.transform.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
            foreach (var go in tree) { map[go] = Memberwise.Invoke(go, null); foreach (var c in go.m_components) map[c] = Memberwise.Invoke(c, null); }
            foreach (var pair in map.ToList()) CopyFields(pair.Value, map);
            var copy = (GameObject)map[source];
            foreach (var b in copy.transform.GetComponentsInChildren<MonoBehaviour>(true)) b.m_awake = false;
            copy.transform.m_parent = null; copy.transform.Reparent(parent);
            if (copy.activeInHierarchy) copy.Wake();
            return original is Component ? (T)map[original] : (T)(Object)copy;
        }
        static void CopyFields(object copy, Dictionary<object, object> map)
        {
            for (var t = copy.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType) f.SetValue(copy, Map(f.GetValue(copy), map));
        }
        static object Map(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v is Delegate || v is MemberInfo || v.GetType().IsValueType) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Object) return v;
            var type = v.GetType();
            if (v is Array array)
            {
                var a = (Array)array.Clone(); map[v] = a;
                if (!type.GetElementType().IsValueType) for (int i = 0; i < a.Length; i++) a.SetValue(Map(a.GetValue(i), map), i);
                return a;
            }
            if (v is IList list && type.IsGenericType) { var l = (IList)Activator.CreateInstance(type); map[v] = l; foreach (var e in list) l.Add(Map(e, map)); return l; }
            if (v is IDictionary dict) { var d = (IDictionary)Activator.CreateInstance(type); map[v] = d; foreach (DictionaryEntry e in dict) d[Map(e.Key, map)] = Map(e.Value, map); return d; }
            if (type.Assembly == typeof(object).Assembly) return v;
            var plain = Memberwise.Invoke(v, null); map[v] = plain; CopyFields(plain, map); return plain;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new(); bool m_active = true; Transform m_transform;
        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name; m_transform = (Transform)Add(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public Transform transform => m_transform;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Deactivating sends no OnDisable here, unlike Unity.
        /// </summary>
        public void SetActive(bool value) { bool was = activeInHierarchy; m_active = value; if (!was && activeInHierarchy) Wake(); }
        internal void Wake() { foreach (var b in transform.GetComponentsInChildren<MonoBehaviour>(false)) b.Wake(); }
        Component Add(Type t) { var c = (Component)Activator.CreateInstance(t, true); c.m_gameObject = this; m_components.Add(c); return c; }
        public Component AddComponent(Type t) { var c = Add(t); if (activeInHierarchy) (c as MonoBehaviour)?.Wake(); return c; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too. Unity's GetComponentInParent skips them unless
            // told to include inactive ones.
            for (var t = transform; t; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>(); Collect(transform, includeInactive, found); return found.ToArray();
            static void Collect(Transform t, bool all, List<T> found)
            {
                if (!all && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.m_components.OfType<T>());
                foreach (var child in t.m_children.ToList()) Collect(child, all, found);
            }
        }
    }

    /// <summary>
    /// Setting enabled sends neither OnEnable nor OnDisable here, unlike Unity.
    /// </summary>
    public class Behaviour : Component { public bool enabled { get; set; } = true; }

    // Awake, then OnEnable, once the object is active in its hierarchy; Update each frame; OnDestroy.
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awake; static readonly List<MonoBehaviour> live = new();
        internal void Wake() { if (!m_awake) { m_awake = true; live.Add(this); Send("Awake"); } if (this && enabled) Send("OnEnable"); }
        internal void Send(string message)
        {
            if (message == "OnDestroy") { if (!live.Remove(this)) return; }
            for (var t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
        /// <summary>
        /// Start is never sent here. Unity sends it once before a behaviour's first Update.
        /// </summary>
        internal static void UpdateAll() { foreach (var b in live.ToList()) if (b && b.enabled && b.gameObject.activeInHierarchy) b.Send("Update"); }
    }

    // The host's engine-side call: one frame.
    public static class Engine
    {
        public static void RunFrame() { Time.frameCount++; MonoBehaviour.UpdateAll(); }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Read from a running clock, so it changes within a frame. Unity's value stays fixed for
        /// the whole frame.
        /// </summary>
        public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount { get; internal set; }
    }

    public class Transform : Component
    {
        internal Transform m_parent; internal List<Transform> m_children = new();
        /// <summary>
        /// position is a plain field here, not derived from the parent chain, so moving a parent
        /// moves no child. In Unity it is the world position.
        /// </summary>
        public Vector3 position; public Quaternion rotation = Quaternion.identity; public Vector3 localScale = Vector3.one;
        public Transform parent => m_parent;
        public Vector3 lossyScale => m_parent ? Vector3.Scale(m_parent.lossyScale, localScale) : localScale;
        /// <summary>
        /// worldPositionStays is ignored. Unity would adjust the local position to keep the world
        /// position.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true) { bool was = gameObject.activeInHierarchy; Reparent(p); if (!was && gameObject.activeInHierarchy) gameObject.Wake(); }
        internal void Reparent(Transform p) { m_parent?.m_children.Remove(this); m_parent = p; p?.m_children.Add(this); }
        /// <summary>
        /// Only a direct child's name matches. Unity's Find also follows paths such as "a/b".
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);
        public void SetAsLastSibling() { if (m_parent) { m_parent.m_children.Remove(this); m_parent.m_children.Add(this); } }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot = new(.5f, .5f), anchoredPosition, sizeDelta;
        /// <summary>
        /// Size comes from sizeDelta alone. Unity also counts the anchors' span over the parent
        /// rect, so the two agree only when the anchors meet.
        /// </summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public class Canvas : Behaviour
    {
        public Canvas rootCanvas { get { var root = this; for (var t = transform.parent; t; t = t.parent) if (t.GetComponent<Canvas>() is Canvas c && c) root = c; return root; } }
    }

    /// <summary>
    /// Only the constructor runs here. Unity also sends the new object Awake and OnEnable.
    /// </summary>
    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new(a.x * f, a.y * f);
        public static Vector2 operator /(Vector2 a, float f) => new(a.x / f, a.y / f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new(0, 0, 0, 0);
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new(width, height);
    }

    public static class Mathf { public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v; }

    public enum FilterMode { Point, Bilinear }
    public class Texture : Object { public int width, height; public FilterMode filterMode = FilterMode.Bilinear; }
    public class Texture2D : Texture { public Texture2D(int width, int height) { this.width = width; this.height = height; } }
    public class Sprite : Object
    {
        public Texture2D texture; public Rect rect;
        /// <summary>
        /// The pivot is dropped here, while Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect };
    }

    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        // Reads a PNG's size from its header; anything that is not a PNG is refused.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Unity also accepts JPG data and decodes the pixels themselves. Here only the PNG's
            // width and height are read.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(Signature)) return false;
            tex.width = ReadInt(data, 16); tex.height = ReadInt(data, 20); return true;
        }
        static int ReadInt(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    public class Shader : Object { public string[] m_properties = { }; }
    public class Material : Object
    {
        public Shader shader; public Texture mainTexture; readonly Dictionary<string, Color> colors = new();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; mainTexture = source.mainTexture; colors = new(source.colors); }
        public Color color { get => colors.GetValueOrDefault("_Color", Color.white); set => colors["_Color"] = value; }
        public bool HasProperty(string property) => shader && shader.m_properties.Contains(property);
        public void SetColor(string property, Color value) => colors[property] = value;
    }
    public class Renderer : Component { public bool enabled = true; public Material[] sharedMaterials = { }; }
    public class MeshRenderer : Renderer { }

    // The stand-in's bundle is a text file naming one model per line; each model loads as a plain
    // object with a mesh renderer.
    public class AssetBundle : Object
    {
        List<string> assets;
        public static AssetBundle LoadFromFile(string path) => new() { assets = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToList() };
        public T LoadAsset<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(GameObject) || !assets.Contains(path)) return null;
            var model = new GameObject(Path.GetFileNameWithoutExtension(path)); model.SetActive(false);
            model.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material((Shader)null) };
            return (T)(Object)model;
        }
        public void Unload(bool unloadAllLoadedObjects) { assets.Clear(); m_destroyed = true; }
    }

    /// <summary>
    /// Fixed to Vulkan and settable here. In Unity it is read-only and reports the device in use.
    /// </summary>
    public static class SystemInfo { public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Vulkan; }
}

namespace UnityEngine.Rendering { public enum GraphicsDeviceType { Null = 4, Vulkan = 21 } }
