// Stand-in for the Unity engine (UnityEngine): objects, components, the messages the engine sends, transforms,
// maths, textures and sprites, as far as the mod and the game's stand-in call them. Engine.Frame is the host's step.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
public class Object {
    internal bool destroyed;
    public string name { get; set; }
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public static T[] FindObjectsOfType<T>() => GameObject.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
    /// <summary>
    /// Unity defers Destroy to the end of the current frame. This stub tears down the object, its
    /// children and its components at once and marks them destroyed immediately.
    /// </summary>
    public static void Destroy(Object o) {
        if (o is GameObject g) {
            foreach (var child in g.transform.children.ToList()) Destroy(child.gameObject);
            foreach (var c in g.components.ToList()) Destroy(c);
            GameObject.scene.Remove(g);
        } else if (o is Component c) {
            if (c is Behaviour { enabled: true } && c.gameObject.activeInHierarchy) Engine.Send(c, "OnDisable");
            if (c.awake) Engine.Send(c, "OnDestroy");
            c.gameObject.components.Remove(c);
        }
        o.destroyed = true;
    }
}

public class GameObject : Object {
    internal static readonly List<GameObject> scene = new();
    internal readonly List<Component> components = new();
    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public GameObject(string name, params Type[] components) {
        this.name = name;
        transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        transform.gameObject = this; this.components.Add(transform); scene.Add(this);
        foreach (var type in components) if (type != typeof(RectTransform)) AddComponent(type);
    }
    public Component AddComponent(Type type) {
        var c = (Component)Activator.CreateInstance(type);
        c.gameObject = this; components.Add(c);
        // Only Awake is sent here. Unlike Unity, this stub never sends OnEnable or Start, whether
        // on adding a component or anywhere else.
        if (activeInHierarchy) c.Wake();
        return c;
    }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public void SetActive(bool value) {
        bool was = activeInHierarchy; activeSelf = value;
        if (was != activeInHierarchy) Activate(value);
    }
    void Activate(bool active) {
        foreach (var c in components.ToList())
            if (active) c.Wake(); else if (c is Behaviour { enabled: true }) Engine.Send(c, "OnDisable");
        foreach (var child in transform.children.ToList()) if (child.gameObject.activeSelf) child.gameObject.Activate(active);
    }
}

public class Component : Object {
    internal bool awake;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    internal void Wake() { if (!awake) { awake = true; Engine.Send(this, "Awake"); } }
}

public class Behaviour : Component {
    bool on = true;
    public bool enabled {
        get => on;
        set { if (on == value) return; on = value; if (!value && gameObject.activeInHierarchy) Engine.Send(this, "OnDisable"); }
    }
    public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour { }

public class ScriptableObject : Object {
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public class Transform : Component {
    internal readonly List<Transform> children = new();
    public Transform parent { get; private set; }
    public Vector3 localScale { get; set; } = new(1, 1, 1);
    public Vector3 position { get; set; }
    /// <summary>
    /// worldPositionStays is ignored here. position is a plain value that is not derived from the
    /// parent, whereas in Unity position is the world position and follows the parent.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays) {
        this.parent?.children.Remove(this);
        this.parent = parent; parent?.children.Add(this);
    }
    public Transform GetChild(int index) => children[index];
    public Transform Find(string path) {
        Transform found = this;
        foreach (var part in path.Split('/')) if ((found = found.children.FirstOrDefault(c => c.gameObject.name == part)) == null) return null;
        return found;
    }
    public void SetAsFirstSibling() { if (parent == null) return; parent.children.Remove(this); parent.children.Insert(0, this); }
    public bool IsChildOf(Transform ancestor) {
        for (var t = this; t != null; t = t.parent) if (t == ancestor) return true;
        return false;
    }
    /// <summary>
    /// Only the scale of this transform and its ancestors is applied, here and in
    /// InverseTransformVector. Unity's versions also apply rotation.
    /// </summary>
    public Vector3 TransformVector(Vector3 v) {
        for (var t = this; t != null; t = t.parent) v = new(v.x * t.localScale.x, v.y * t.localScale.y, v.z * t.localScale.z);
        return v;
    }
    public Vector3 InverseTransformVector(Vector3 v) {
        for (var t = this; t != null; t = t.parent) v = new(v.x / t.localScale.x, v.y / t.localScale.y, v.z / t.localScale.z);
        return v;
    }
}

public class RectTransform : Transform {
    public Vector2 pivot = new(.5f, .5f), anchorMin, anchorMax, offsetMin, offsetMax;
}

public record struct Vector2(float x, float y) {
    public static Vector2 zero => default;
    public static Vector2 one => new(1, 1);
}

public record struct Vector3(float x, float y, float z = 0) {
    public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
}

public record struct Vector4(float x, float y, float z, float w) {
    public static Vector4 zero => default;
    public static Vector4 operator +(Vector4 a, Vector4 b) => new(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
}

public record struct Color(float r, float g, float b, float a = 1) {
    public static Color white => new(1, 1, 1);
    public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
}

public record struct Color32(byte r, byte g, byte b, byte a);

public record struct Rect(float x, float y, float width, float height);

public enum FilterMode { Point, Bilinear }
public enum TextureWrapMode { Repeat, Clamp }

public class Texture2D : Object {
    public int width { get; internal set; }
    public int height { get; internal set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
    public Texture2D(int width, int height) { this.width = width; this.height = height; }
}

public static class ImageConversion {
    static readonly byte[] Png = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 };
    // Takes the size from a PNG's header; anything else is refused.
    public static bool LoadImage(Texture2D texture, byte[] data) {
        if (data == null || data.Length < 24 || !data.Take(16).SequenceEqual(Png)) return false;
        // Unity's LoadImage also accepts JPG and decodes the pixels. This stub keeps no pixels,
        // only the width and height read from the header.
        texture.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
        texture.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
        return true;
    }
}

public class Sprite : Object {
    public Texture2D texture { get; private set; }
    public float pixelsPerUnit { get; private set; }
    public Vector4 border { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100, Vector4 border = default) =>
        new() { texture = texture, pixelsPerUnit = pixelsPerUnit, border = border };
}

public class Material : Object { }

public static class Time {
    public static float time { get; internal set; }
}

public static class Application {
    public static string version { get; set; } = "0.8.071";
}

// The host's part: one frame advances Time.time, then sends Update and LateUpdate to enabled behaviours on active objects.
public static class Engine {
    public static void Frame(float deltaTime) {
        Time.time += deltaTime;
        foreach (var message in new[] { "Update", "LateUpdate" })
            foreach (var b in GameObject.scene.SelectMany(g => g.GetComponents<Behaviour>()).ToList())
                if (b.isActiveAndEnabled && !b.destroyed) Send(b, message);
    }

    // Calls the script's own method of that name, private or not, as the engine does; an exception reaches the host unwrapped.
    internal static void Send(Component target, string message) {
        if (target is not MonoBehaviour) return;
        for (var type = target.GetType(); type != typeof(MonoBehaviour); type = type.BaseType) {
            var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method != null) { method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); return; }
        }
    }
}
}
