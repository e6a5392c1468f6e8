// Stand-in for Unity's engine core as the IL2CPP game exposes it: maths, objects and the scene (a registry of
// live GameObjects), components, transforms, Time and Input. Only the members the mod, the example and the tests
// call; Time and Input are set by whoever runs the frame loop.
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using N = System.Numerics;

namespace UnityEngine;

/// <summary>
/// Imitates Unity's core types: vector, quaternion and matrix maths, an Object whose destroyed
/// instances compare equal to null, GameObjects kept in the static Live list as the scene, and
/// components with the transform hierarchy. Transforms find their world pose by walking up the
/// parent links on every read, so nothing is cached. Destroy, SetParent and the component lookups
/// all work on the Components and Children lists directly.
/// </summary>
public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

public enum PrimitiveType { Quad = 5 }

public enum KeyCode { F9 = 290, F10 = 291 }

// ---- maths

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y) { this.x = x; this.y = y; }

    public static Vector2 zero => new(0, 0);
    public static Vector2 one => new(1, 1);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 forward => new(0, 0, 1);

    public float this[int i]
    {
        get => i == 0 ? x : i == 1 ? y : z;
        set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
    }

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }
    public void Normalize() => this = normalized;

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));

    public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
    {
        var sq = Dot(normal, normal);
        return sq < 1e-12f ? v : v - normal * (Dot(v, normal) / sq);
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Vector4
{
    public float x, y, z, w;

    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
}

public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new(0, 0, 0, 1);

    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static Quaternion AngleAxis(float degrees, Vector3 axis)
    {
        var h = degrees * MathF.PI / 360f;
        var a = axis.normalized * MathF.Sin(h);
        return new(a.x, a.y, a.z, MathF.Cos(h));
    }

    /// <summary>The rotation whose forward is <paramref name="forward"/> and whose up leans toward <paramref name="up"/>.</summary>
    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
        var f = forward.normalized;
        if (f.sqrMagnitude == 0) return identity;
        var r = Vector3.Cross(up, f).normalized;
        if (r.sqrMagnitude == 0) return FromTo(f);
        var u = Vector3.Cross(f, r);
        // System.Numerics keeps the basis in rows; its quaternion rotates the same way Unity's does.
        var q = N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(
            r.x, r.y, r.z, 0, u.x, u.y, u.z, 0, f.x, f.y, f.z, 0, 0, 0, 0, 1));
        return new(q.X, q.Y, q.Z, q.W);
    }

    // Straight up or down: the shortest turn from forward.
    private static Quaternion FromTo(Vector3 f)
    {
        var axis = Vector3.Cross(Vector3.forward, f);
        return axis.sqrMagnitude < 1e-12f ? AngleAxis(180, Vector3.up)
            : AngleAxis(MathF.Acos(Math.Clamp(f.z, -1, 1)) * 180f / MathF.PI, axis);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = Vector3.Cross(u, v) * 2f;
        return v + t * q.w + Vector3.Cross(u, t);
    }
}

/// <summary>mRC is row R, column C; points are column vectors, as in Unity.</summary>
public struct Matrix4x4
{
    public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

    public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
    {
        Vector3 x = q * Vector3.right * s.x, y = q * Vector3.up * s.y, z = q * Vector3.forward * s.z;
        return new()
        {
            m00 = x.x, m10 = x.y, m20 = x.z, m01 = y.x, m11 = y.y, m21 = y.z,
            m02 = z.x, m12 = z.y, m22 = z.z, m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1,
        };
    }

    public Matrix4x4 inverse => N.Matrix4x4.Invert(Num(), out var inv) ? From(inv) : default;

    public Vector3 MultiplyPoint3x4(Vector3 p) => new(
        m00 * p.x + m01 * p.y + m02 * p.z + m03,
        m10 * p.x + m11 * p.y + m12 * p.z + m13,
        m20 * p.x + m21 * p.y + m22 * p.z + m23);

    public Vector3 MultiplyVector(Vector3 v) => new(
        m00 * v.x + m01 * v.y + m02 * v.z,
        m10 * v.x + m11 * v.y + m12 * v.z,
        m20 * v.x + m21 * v.y + m22 * v.z);

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => From(a.Num() * b.Num());

    // The same entries in System.Numerics (M11 = m00, M12 = m01): products and inverses carry over unchanged.
    internal N.Matrix4x4 Num() => new(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);

    private static Matrix4x4 From(N.Matrix4x4 n) => new()
    {
        m00 = n.M11, m01 = n.M12, m02 = n.M13, m03 = n.M14, m10 = n.M21, m11 = n.M22, m12 = n.M23, m13 = n.M24,
        m20 = n.M31, m21 = n.M32, m22 = n.M33, m23 = n.M34, m30 = n.M41, m31 = n.M42, m32 = n.M43, m33 = n.M44,
    };
}

public struct Bounds
{
    public Vector3 m_Center, m_Extents;

    public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }

    public Vector3 center { get => m_Center; set => m_Center = value; }
    public Vector3 extents { get => m_Extents; set => m_Extents = value; }
    public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
    public Vector3 min => m_Center - m_Extents;
    public Vector3 max => m_Center + m_Extents;

    public void SetMinMax(Vector3 min, Vector3 max)
    {
        m_Extents = (max - min) * 0.5f;
        m_Center = min + m_Extents;
    }

    public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
    public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

    public static Color white => new(1, 1, 1, 1);
    public static Color black => new(0, 0, 0, 1);
    public static Color green => new(0, 1, 0, 1);
    public static Color yellow => new(1, 0.92156863f, 0.015686275f, 1);
    public static Color cyan => new(0, 1, 1, 1);
    public static Color clear => new(0, 0, 0, 0);
}

public struct Color32
{
    public byte r, g, b, a;

    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
}

public static class Mathf
{
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Pow(float f, float p) => MathF.Pow(f, p);
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0, 1);
}

// ---- frame state, set by the frame loop

public static class Time
{
    public static float time { get; set; }
    public static float unscaledTime { get; set; }
    public static float deltaTime { get; set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
}

public static class Input
{
    /// <summary>Stand-in only: the keys pressed this frame, filled by the frame loop.</summary>
    public static readonly HashSet<KeyCode> KeysDown = new();

    public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
}

// ---- objects and the scene

public class Object : Il2CppObjectBase
{
    private string objName = "";

    /// <summary>Set by Destroy: from then on the object compares equal to null.</summary>
    internal bool Destroyed;
    /// <summary>Set by DontDestroyOnLoad: a level change keeps the object.</summary>
    internal bool KeepOnLoad;

    public Object() { }
    public Object(IntPtr pointer) : base(pointer) { }

    public virtual string name { get => objName; set => objName = value; }
    public HideFlags hideFlags { get; set; }

    /// <summary>Immediate: a GameObject goes with its children and components, a component leaves its object,
    /// an asset is only marked destroyed.</summary>
    public static void Destroy(Object obj)
    {
        if (obj is null || obj.Destroyed || obj is Transform) return;
        if (obj is GameObject go)
        {
            var t = go.transform;
            for (int i = t.childCount - 1; i >= 0; i--) Destroy(t.GetChild(i).gameObject);
            t.SetParent(null, false);
            foreach (var c in go.Components) c.Destroyed = true;
            GameObject.Live.Remove(go);
        }
        else if (obj is Component c) c.gameObject.Components.Remove(c);
        obj.Destroyed = true;
    }

    /// <summary>Stand-in only: what a level change does to the scene: every object goes but those kept by
    /// DontDestroyOnLoad (and those too when the whole game starts anew).</summary>
    public static void UnloadScene(bool all = false)
    {
        foreach (var go in GameObject.Live.ToList())
            if (go.transform.parent is null && (all || !go.KeepOnLoad)) Destroy(go);
    }

    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        if (go is not null) go.transform.Root().gameObject.KeepOnLoad = true;
    }

    /// <summary>The live GameObjects, or components, of the type on active objects.</summary>
    public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive = false) where T : Object
    {
        var found = new List<T>();
        foreach (var go in GameObject.Live)
        {
            if (!go.activeInHierarchy && !includeInactive) continue;
            if (go is T g) found.Add(g);
            foreach (var c in go.Components) if (c is T t) found.Add(t);
        }
        return new Il2CppReferenceArray<T>(found.ToArray());
    }

    private static bool Alive(Object o) => o is not null && !o.Destroyed;

    // Unity's null: a destroyed object equals null.
    public static bool operator ==(Object a, Object b) => a is null ? !Alive(b) : b is null ? !Alive(a) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();
}

public class Component : Object
{
    public Component() { }
    public Component(IntPtr pointer) : base(pointer) { }

    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
        gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    public Behaviour() { }
    public Behaviour(IntPtr pointer) : base(pointer) { }

    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }
}

public sealed class GameObject : Object
{
    /// <summary>The scene: every GameObject not yet destroyed.</summary>
    internal static readonly List<GameObject> Live = new();
    internal readonly List<Component> Components = new();

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        Components.Add(transform);
        Live.Add(this);
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent is not { } p || p.gameObject.activeInHierarchy);

    /// <summary>
    /// Only the flag changes here. Unity would also send OnEnable or OnDisable to the behaviours of
    /// the affected objects.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    /// <summary>A type whose only constructor takes the native pointer exists in the game only once
    /// ClassInjector has registered it.</summary>
    public T AddComponent<T>() where T : Component
    {
        T c;
        if (typeof(T).GetConstructor(Type.EmptyTypes) is { } ctor) c = (T)ctor.Invoke(null);
        else if (ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(T))) c = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
        else throw new InvalidOperationException($"{typeof(T).FullName} isn't registered in Il2Cpp");
        // Unlike Unity, no Awake, OnEnable or Start runs on the new component; it is only
        // constructed and attached.
        c.gameObject = this;
        Components.Add(c);
        return c;
    }

    public T GetComponent<T>() where T : Component
    {
        foreach (var c in Components) if (c is T t) return t;
        return null;
    }

    /// <summary>On this object, else the nearest parent that has one.</summary>
    public T GetComponentInParent<T>() where T : Component
    {
        // Inactive objects are searched too, whereas Unity's GetComponentInParent without
        // includeInactive skips components on inactive objects.
        for (var t = transform; t is not null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is { } c) return c;
        return null;
    }

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
    {
        var found = new List<T>();
        Collect(this, includeInactive, found);
        return new Il2CppReferenceArray<T>(found.ToArray());
    }

    private static void Collect<T>(GameObject go, bool inactive, List<T> found) where T : Component
    {
        // Only activeSelf is checked, so if a parent of the starting object is inactive, its
        // components still come back. Unity checks activeInHierarchy and would return none.
        if (!inactive && !go.activeSelf) return;
        foreach (var c in go.Components) if (c is T t) found.Add(t);
        foreach (var child in go.transform.Children) Collect(child.gameObject, inactive, found);
    }

    /// <summary>PrimitiveType.Quad: a unit quad facing -Z, with its MeshFilter, MeshRenderer and MeshCollider.</summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        if (type != PrimitiveType.Quad) throw new NotSupportedException(type.ToString());
        var go = new GameObject("Quad");
        var back = new Vector3(0, 0, -1);
        var mesh = new Mesh
        {
            name = "Quad",
            vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) },
            normals = new[] { back, back, back, back },
            uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) },
            triangles = new[] { 0, 3, 1, 3, 0, 2 },
        };
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
        return go;
    }
}

public sealed class Transform : Component
{
    private Transform parentT;
    internal readonly List<Transform> Children = new();

    internal Transform() { }

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent { get => parentT; set => SetParent(value, true); }

    /// <summary>worldPositionStays keeps the world pose (the scale as far as the parents' scales allow), else
    /// the local one.</summary>
    public void SetParent(Transform p, bool worldPositionStays)
    {
        Vector3 pos = position, scale = Scale();
        var rot = rotation;
        parentT?.Children.Remove(this);
        parentT = p;
        p?.Children.Add(this);
        if (!worldPositionStays) return;
        position = pos;
        rotation = rot;
        var ps = p is null ? Vector3.one : p.Scale();
        localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
    }

    public Vector3 position
    {
        get => parentT is null ? localPosition : parentT.localToWorldMatrix.MultiplyPoint3x4(localPosition);
        set => localPosition = parentT is null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
    }

    public Quaternion rotation
    {
        get => parentT is null ? localRotation : parentT.rotation * localRotation;
        set => localRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
            return parentT is null ? local : parentT.localToWorldMatrix * local;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);

    public int childCount => Children.Count;
    public Transform GetChild(int index) => Children[index];

    /// <summary>True for the transform itself too, as in Unity.</summary>
    public bool IsChildOf(Transform p)
    {
        for (var t = this; t is not null; t = t.parentT)
            if (ReferenceEquals(t, p)) return true;
        return false;
    }

    internal Transform Root() => parentT is null ? this : parentT.Root();

    // The world scale along the local axes, ignoring skew.
    private Vector3 Scale() => parentT is null ? localScale : Vector3.Scale(parentT.Scale(), localScale);
}
