// Stand-in for Unity: the engine members that the plug-in, the example and the tests call.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public class Object
{
    internal const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    internal static readonly List<Object> all = new List<Object>();
    public Object() { all.Add(this); }
    public virtual string name { get; set; }
    public static implicit operator bool(Object o) => o != null;

    // Copies as Unity does: the GameObject, its components, children and plain objects, but no other Unity object.
    public static T Instantiate<T>(T original) where T : Object
    {
        // original must be a GameObject here; Unity copies any Object, such as a Material, and
        // also runs Awake on the copy's components.
        var inside = (original as GameObject).GetComponentsInChildren<Component>().SelectMany(c => new Object[] { c, c.gameObject }).ToHashSet();
        var copies = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        object Copy(object o)
        {
            if (o == null || o is string || o.GetType().IsPrimitive || o.GetType().IsEnum || o is Object u && !inside.Contains(u)) return o;
            if (copies.TryGetValue(o, out object c)) return c;
            copies[o] = c = o is Array a ? a.Clone() : RuntimeHelpers.GetUninitializedObject(o.GetType());
            if (c is Object n) all.Add(n);
            if (c is Array array) for (int i = 0; i < array.Length; ++i) array.SetValue(Copy(array.GetValue(i)), i);
            else for (Type t = o.GetType(); t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Members | BindingFlags.DeclaredOnly)) f.SetValue(c, Copy(f.GetValue(o)));
            return c;
        }
        T copy = (T)Copy(original);
        copy.name += "(Clone)";
        return copy;
    }
}
public class GameObject : Object
{
    private readonly List<Component> components = new List<Component>();
    public GameObject(string name) { this.name = name; AddComponent<Transform>(); }
    public Transform transform => (Transform)components[0];
    public T AddComponent<T>() where T : Component
    {
        T c = Activator.CreateInstance<T>(); c.gameObject = this; components.Add(c);
        typeof(T).GetMethod("Awake", Members)?.Invoke(c, null);
        return c;
    }
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();
}
public class Component : Object
{
    public GameObject gameObject;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
}
public class MonoBehaviour : Component { }
public class Transform : Component
{
    internal readonly List<Transform> children = new List<Transform>();
    public Vector3 localScale = new Vector3(1, 1, 1), position;
    /// <summary>
    /// The old parent keeps this child and no parent is recorded, unlike Unity, which moves the
    /// transform.
    /// </summary>
    public void SetParent(Transform parent) => parent.children.Add(this);
    public Transform Find(string n) => children.Find(c => c.name == n);
}
public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>(); }
public class Renderer : Component
{
    private Material[] materials;
    public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
}
public class Shader : Object { internal string[] properties; }
public class Material : Object
{
    private readonly Shader shader;
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source) { shader = source.shader; name = source.name; values = new Dictionary<string, object>(source.values); }
    public bool HasProperty(string n) => shader.properties.Contains(n);
    public void SetColor(string n, Color v) => values[n] = v;
    public void SetFloat(string n, float v) => values[n] = v;
    public void SetTexture(string n, Texture2D v) => values[n] = v;
    /// <summary>
    /// A property that was never set throws KeyNotFoundException here; Unity returns a default
    /// value instead.
    /// </summary>
    public Color GetColor(string n) => (Color)values[n];
    public float GetFloat(string n) => (float)values[n];
    public Texture2D GetTexture(string n) => (Texture2D)values[n];
}
public class Texture2D(int width, int height) : Object
{
    public int width = width, height = height;
    /// <summary>
    /// Only the width and height in the PNG header are read; Unity decodes the pixels and returns
    /// false on data it cannot read.
    /// </summary>
    public bool LoadImage(byte[] png) { width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)); height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)); return true; }
}
public class Sprite : Object { public Rect rect; public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { rect = rect }; }
public static class Resources { public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.all.OfType<T>().ToArray(); }
public static class Random
{
    private static System.Random random = new System.Random();
    /// <summary>
    /// NextDouble never returns 1, while Unity's Random.value can return 1.0.
    /// </summary>
    public static float value => (float)random.NextDouble();
    public static void InitState(int seed) => random = new System.Random(seed);
}
public record struct Vector2(float x, float y);
public record struct Vector3(float x, float y, float z) { public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f); }
public record struct Rect(float x, float y, float width, float height);
public record struct Color(float r, float g, float b, float a);
