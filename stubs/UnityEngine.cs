// Stand-in for the Unity engine: only what the plug-in and the example call. Real math (System.Numerics
// inside); a GUI that draws nothing but records each label with its rect in GUI.Drawn, this stand-in's screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine;

public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } }

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    internal Vector3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }
    internal N.Vector3 V => new(x, y, z);
    public float this[int i]
    {
        // Any index but 0 and 1 reads z, and the setter below writes z, in this stub, unlike
        // Unity, which throws for an index outside 0 to 2.
        get => i == 0 ? x : i == 1 ? y : z;
        set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
    }
    public static Vector3 zero => default;
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.V + b.V);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.V - b.V);
    public static Vector3 operator *(Vector3 a, float k) => new(a.V * k);
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(N.Vector3.Cross(a.V, b.V));
    public static float Distance(Vector3 a, Vector3 b) => N.Vector3.Distance(a.V, b.V);
    public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
}

public struct Quaternion
{
    internal N.Quaternion q;
    internal Quaternion(N.Quaternion q) { this.q = q; }
    public static Quaternion identity => new(N.Quaternion.Identity);
    // Unity turns about z, then x, then y, as roll, pitch, yaw do.
    public static Quaternion Euler(Vector3 e) => new(N.Quaternion.CreateFromYawPitchRoll(e.y * Rad, e.x * Rad, e.z * Rad));
    const float Rad = (float)Math.PI / 180;
    // Takes +Z to forward and +Y as near up as it can; the rows are the images of x, y and z.
    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
        N.Vector3 f = N.Vector3.Normalize(forward.V), r = N.Vector3.Normalize(N.Vector3.Cross(up.V, f)), u = N.Vector3.Cross(f, r);
        return new(N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(r.X, r.Y, r.Z, 0, u.X, u.Y, u.Z, 0, f.X, f.Y, f.Z, 0, 0, 0, 0, 1)));
    }
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(a.q * b.q);
    public static Vector3 operator *(Quaternion a, Vector3 v) => new(N.Vector3.Transform(v.V, a.q));
}

// In System.Numerics' row form (p maps to p * m), so Unity's a * b, b applied first, is b.m * a.m.
public struct Matrix4x4
{
    internal N.Matrix4x4 m;
    internal Matrix4x4(N.Matrix4x4 m) { this.m = m; }
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new(b.m * a.m);
    public Vector3 MultiplyPoint3x4(Vector3 p) => new(N.Vector3.Transform(p.V, m));
}

public struct Bounds
{
    public Vector3 center, extents;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    public Vector3 size => extents * 2;
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;
    public void Encapsulate(Vector3 p)
    {
        N.Vector3 lo = N.Vector3.Min(min.V, p.V), hi = N.Vector3.Max(max.V, p.V);
        this = new(new((lo + hi) * .5f), new(hi - lo));
    }
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1, 1, 1);
    public static Color operator *(Color c, float k) => new(c.r * k, c.g * k, c.b * k, c.a * k);
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
}

public static class Mathf
{
    public static float Abs(float f) => Math.Abs(f);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Clamp(float v, float min, float max) => Math.Max(min, Math.Min(max, v));
    public static int RoundToInt(float f) => (int)Math.Round(f);
}

public enum HideFlags { None, DontSave, DontUnloadUnusedAsset }
public enum TextureFormat { RGBA32 }
public enum FilterMode { Bilinear }
public enum TextureWrapMode { Clamp }
public enum ScaleMode { StretchToFill }
public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
public enum FontStyle { Normal, Bold, Italic }
public enum TextClipping { Overflow }
public enum CursorLockMode { None, Locked }
public enum EventType { MouseDown, KeyDown, Repaint, Used }
public enum KeyCode { None, Backspace, Escape }

public class Object
{
    internal static readonly List<Object> Live = new();
    internal bool destroyed, kept;
    public virtual string name { get; set; }
    public HideFlags hideFlags;
    public Object() { Live.Add(this); }
    // A destroyed object equals null, as in the engine.
    static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Dead(o);

    /// <summary>
    /// Destruction is immediate here and no OnDestroy runs, unlike Unity, which calls OnDestroy and
    /// delays destruction until after the current Update loop; a destroyed component also stays in
    /// its object's component list here, unlike Unity, which removes it.
    /// </summary>
    public static void Destroy(Object o)
    {
        if (o is GameObject g)
        {
            foreach (Transform t in g.transform.children.ToList()) Destroy(t.gameObject);
            g.components.ForEach(Destroy);
            g.transform.SetParent(null);
        }
        o.destroyed = true; Live.Remove(o);
    }
    public static void DontDestroyOnLoad(Object o) => o.kept = true;
    // The hierarchy with its own copies of the components; Awake runs where the copy is active.
    public static GameObject Instantiate(GameObject original, Transform parent = null)
    {
        GameObject g = Copy(original, parent);
        g.name += "(Clone)";
        foreach (Component c in g.GetComponentsInChildren<Component>()) c.Wake();
        return g;
    }
    static GameObject Copy(GameObject o, Transform parent)
    {
        GameObject g = new(o.name) { activeSelf = o.activeSelf, layer = o.layer };
        Transform t = g.transform, from = o.transform;
        t.SetParent(parent); t.localPosition = from.localPosition; t.localRotation = from.localRotation; t.localScale = from.localScale;
        foreach (Component c in o.components.Skip(1)) { Component k = c.Copy(); k.gameObject = g; k.awake = false; g.components.Add(k); Live.Add(k); }
        foreach (Transform child in from.children) Copy(child.gameObject, t);
        return g;
    }
    public static T[] FindObjectsOfType<T>() where T : Component => Live.OfType<T>().Where(c => c.gameObject.activeInHierarchy).ToArray();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    public bool activeSelf { get; internal set; } = true;
    public int layer;
    public GameObject(string name) { this.name = name; Add(new Transform()); }
    public Transform transform => (Transform)components[0];
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Only Awake runs, and only once per component, unlike Unity, which also calls OnEnable on
    /// activation and OnDisable on deactivation.
    /// </summary>
    public void SetActive(bool value)
    {
        activeSelf = value;
        foreach (Component c in GetComponentsInChildren<Component>()) c.Wake();
    }
    public T AddComponent<T>() where T : Component, new() => (T)Add(new T());
    Component Add(Component c)
    {
        c.gameObject = this; components.Add(c);
        if (activeInHierarchy) c.Wake();
        return c;
    }
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => includeInactive || activeInHierarchy
        ? components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray()
        : new T[0];
    // As the engine calls Update and OnGUI.
    public void SendMessage(string methodName) { foreach (Component c in components.ToList()) c.Call(methodName); }
    public static GameObject Find(string name) => Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
}

public class Component : Object
{
    public GameObject gameObject;
    internal bool awake;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    protected internal virtual Component Copy() => (Component)MemberwiseClone();
    internal void Wake() { if (!awake) { awake = true; Call("Awake"); } }
    internal void Call(string method)
    {
        if (!destroyed && !(this is Behaviour { enabled: false }))
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }
}

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Transform parent { get; private set; }
    public Vector3 localPosition, localScale = Vector3.one;
    public Quaternion localRotation = Quaternion.identity;
    /// <summary>
    /// worldPositionStays is ignored, so the local position, rotation and scale are always kept and
    /// the world pose moves with the new parent, unlike Unity, which by default adjusts the local
    /// values to keep the world pose.
    /// </summary>
    public void SetParent(Transform p, bool worldPositionStays = true) { parent?.children.Remove(this); parent = p; p?.children.Add(this); }
    N.Matrix4x4 Local => N.Matrix4x4.CreateScale(localScale.V) * N.Matrix4x4.CreateFromQuaternion(localRotation.q) * N.Matrix4x4.CreateTranslation(localPosition.V);
    public Matrix4x4 localToWorldMatrix => new(parent == null ? Local : Local * parent.localToWorldMatrix.m);
    public Matrix4x4 worldToLocalMatrix { get { N.Matrix4x4.Invert(localToWorldMatrix.m, out N.Matrix4x4 i); return new(i); } }
    public Vector3 position
    {
        get => localToWorldMatrix.MultiplyPoint3x4(default);
        set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }
}

public class Behaviour : Component { public bool enabled = true; }
public class MonoBehaviour : Behaviour { }

public class Renderer : Component
{
    public bool enabled = true;
    public Material[] sharedMaterials = new Material[0];
    public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
}
public class MeshRenderer : Renderer { }
public class SkinnedMeshRenderer : Renderer { public Bounds localBounds; }
public class MeshFilter : Component { public Mesh sharedMesh; }

public class Mesh : Object
{
    public Vector3[] vertices, normals; public int subMeshCount; public Bounds bounds;
    /// <summary>
    /// Triangles are not stored in this stub, unlike Unity.
    /// </summary>
    public void SetTriangles(int[] triangles, int submesh) { }
    public void RecalculateBounds() { bounds = new(vertices[0], default); foreach (Vector3 v in vertices) bounds.Encapsulate(v); }
}

// Nothing is rendered: the shader has every property and a material keeps no values.
public class Shader : Object { public static Shader Find(string name) => new() { name = name }; }
public class Material : Object
{
    public Material(Shader shader) { }
    public Material(Material source) { }
    public bool HasProperty(string name) => true;
    public void SetTexture(string name, Texture2D value) { } public void SetColor(string name, Color value) { }
    public void SetFloat(string name, float value) { } public void EnableKeyword(string keyword) { }
}

public class Texture2D : Object
{
    public int width, height; public FilterMode filterMode; public TextureWrapMode wrapMode;
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    public void SetPixels(Color[] colors) { } public void Apply() { }
    // The size from the PNG header: big-endian width and height at bytes 16 and 20.
    public bool LoadImage(byte[] data)
    {
        // Any data is read as a PNG header and true is always returned, unlike Unity, which also
        // decodes JPG, loads the pixels and returns false for data it cannot read.
        int At(int i) => data[i] << 24 | data[i + 1] << 16 | data[i + 2] << 8 | data[i + 3];
        (width, height) = (At(16), At(20));
        return true;
    }
}

public class Font : Object
{
    public bool dynamic;
    public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new() { name = fontnames[0], dynamic = true };
}

public class GUIStyleState { public Color textColor; }
public class GUIStyle
{
    public Font font; public int fontSize; public TextAnchor alignment; public bool wordWrap, richText;
    public FontStyle fontStyle; public TextClipping clipping; public GUIStyleState normal = new();
}

public class Event
{
    public static Event current;
    public EventType type; public int button; public Vector2 mousePosition; public KeyCode keyCode; public char character;
    public void Use() => type = EventType.Used;
}

// Controls answer Event.current as the immediate-mode GUI does.
public static class GUI
{
    public static readonly List<(Rect rect, string text)> Drawn = new();
    public static Color color = Color.white;
    public static int depth;
    public static void Label(Rect position, string text, GUIStyle style = null) => Drawn.Add((position, text));
    public static void DrawTexture(Rect position, Texture2D image, ScaleMode scaleMode, bool alphaBlend) { }
    // A left mouse-down inside the rect clicks, and is used up.
    public static bool Button(Rect position, string text)
    {
        // A single left mouse-down clicks in this stub, unlike Unity, whose button takes the press
        // and returns true only on the mouse-up over it.
        Label(position, text);
        Event e = Event.current;
        if (e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition)) return false;
        e.Use(); return true;
    }
    // A key-down with the mouse over the field types its character; Backspace takes the last one off.
    public static string TextField(Rect position, string text)
    {
        Label(position, text);
        Event e = Event.current;
        if (e.type != EventType.KeyDown || !position.Contains(e.mousePosition)) return text;
        e.Use();
        return e.keyCode == KeyCode.Backspace ? text.Substring(0, Math.Max(0, text.Length - 1)) : text + e.character;
    }
}

/// <summary>
/// Read from Event.current in this stub, unlike Unity, where it reports whether the key went down
/// this frame whatever event is being handled.
/// </summary>
public static class Input { public static bool GetKeyDown(KeyCode key) => Event.current.type == EventType.KeyDown && Event.current.keyCode == key; }
/// <summary>
/// Fixed, writable values here, unlike Unity, where these are read-only and give the real screen
/// size.
/// </summary>
public static class Screen { public static int width = 1920, height = 1080; }
public static class Time { public static float unscaledTime; }
public static class Resources { public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray(); }
// Started with -batchmode there is no graphics device, as on a dedicated server.
public static class SystemInfo
{
    public static Rendering.GraphicsDeviceType graphicsDeviceType =>
        Environment.GetCommandLineArgs().Contains("-batchmode") ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Direct3D11;
}

// The host's player loop: each frame moves the clock on, runs Update on every active object, then OnGUI.
public static class Engine
{
    public const float FrameTime = 0.2f;
    public static void Frame(Event input = null)
    {
        Time.unscaledTime += FrameTime;
        Event.current = input ?? new Event { type = EventType.Repaint };
        List<GameObject> active = Object.Live.OfType<GameObject>().Where(g => g.activeInHierarchy).ToList();
        foreach (GameObject g in active) g.SendMessage("Update");
        GUI.Drawn.Clear();
        foreach (GameObject g in active) g.SendMessage("OnGUI");
    }
    // Every root object not kept by DontDestroyOnLoad goes.
    public static void LoadScene()
    {
        foreach (GameObject g in Object.Live.OfType<GameObject>().Where(g => !g.kept && g.transform.parent == null).ToList()) Object.Destroy(g);
    }
}
