// Stand-in for UnityEngine, not the real engine: a small scene graph of GameObjects, components and
// transforms, with the rotation math the mod calls. Whoever runs the frames sets Time.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using N = System.Numerics;

namespace UnityEngine;

public class Object
{
    private static int lastId;
    private readonly int id = ++lastId;
    internal bool destroyed;

    public virtual string name { get; set; }

    public int GetInstanceID() => id;

    // The object leaves the scene at once, not at the end of the frame, and takes its children and
    // components with it.
    public static void Destroy(GameObject obj)
    {
        foreach (Transform child in obj.transform.children.ToArray())
        {
            Destroy(child.gameObject);
        }
        obj.transform.parent?.children.Remove(obj.transform);
        obj.destroyed = true;
        GameObject.all.Remove(obj);
    }

    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Component =>
        GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

    // As in Unity, a destroyed object, or a component of a destroyed GameObject, equals null.
    private static Object Live(Object o) => o is null || (o is Component c ? c.owner : o).destroyed ? null : o;

    public static bool operator ==(Object a, Object b) => ReferenceEquals(Live(a), Live(b));

    public static bool operator !=(Object a, Object b) => !(a == b);
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
        all.Add(this);
    }

    public Transform transform { get; }

    public bool activeSelf { get; private set; } = true;

    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component, new()
    {
        T component = new T { owner = this };
        components.Add(component);
        return component;
    }
}

public class Component : Object
{
    internal GameObject owner;

    // As in Unity, a component of a destroyed GameObject throws when it is used.
    public GameObject gameObject => owner.destroyed ? throw new InvalidOperationException($"'{owner.name}' was destroyed") : owner;

    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() where T : Component => gameObject.components.OfType<T>().FirstOrDefault();

    public Il2CppArrayBase<T> GetComponents<T>() where T : Component => gameObject.components.OfType<T>().ToArray();

    public T GetComponentInChildren<T>(bool includeInactive) where T : Component => InChildren<T>(includeInactive).FirstOrDefault();

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component => InChildren<T>(includeInactive).ToArray();

    // Itself first, then the children depth-first; inactive objects are skipped unless asked for.
    private IEnumerable<T> InChildren<T>(bool includeInactive) where T : Component
    {
        if (!includeInactive && !gameObject.activeInHierarchy) return Enumerable.Empty<T>();
        return gameObject.components.OfType<T>().Concat(transform.children.SelectMany(c => c.InChildren<T>(includeInactive)));
    }
}

public class Transform : Component
{
    internal readonly List<Transform> children = new List<Transform>();

    public Transform parent { get; private set; }

    public Vector3 localPosition { get; set; }

    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        (N.Vector3 position, N.Quaternion rotation, N.Vector3 scale) = World();
        parent?.children.Remove(this);
        parent = newParent;
        parent?.children.Add(this);
        if (!worldPositionStays) return;

        // The world pose read before the move is written back in the new parent's space.
        (N.Vector3 p, N.Quaternion r, N.Vector3 s) = parent?.World() ?? (N.Vector3.Zero, N.Quaternion.Identity, N.Vector3.One);
        N.Quaternion inverse = N.Quaternion.Inverse(r);
        localRotation = new Quaternion(inverse * rotation);
        localScale = new Vector3(scale / s);
        localPosition = new Vector3(N.Vector3.Transform(position - p, inverse) / s);
    }

    // Scale is taken per axis, leaving out the skew a scaled parent gives a rotated child.
    private (N.Vector3, N.Quaternion, N.Vector3) World()
    {
        N.Vector3 position = new N.Vector3(localPosition.x, localPosition.y, localPosition.z);
        N.Vector3 scale = new N.Vector3(localScale.x, localScale.y, localScale.z);
        if (parent is null) return (position, localRotation.value, scale);

        (N.Vector3 p, N.Quaternion r, N.Vector3 s) = parent.World();
        return (p + N.Vector3.Transform(position * s, r), r * localRotation.value, s * scale);
    }
}

public class MonoBehaviour : Component
{
}

public class Collider : Component
{
    public bool enabled = true;
}

public class Renderer : Component
{
    public bool enabled = true;
}

public class MeshRenderer : Renderer
{
    public Material[] sharedMaterials;
}

public class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class Mesh : Object
{
}

public class Material : Object
{
}

public struct Vector3
{
    public float x, y, z;

    internal Vector3(N.Vector3 v)
    {
        x = v.X;
        y = v.Y;
        z = v.Z;
    }

    public static Vector3 one => new Vector3(N.Vector3.One);
}

public struct Quaternion
{
    private const float Deg = MathF.PI / 180f;
    internal readonly N.Quaternion value;

    internal Quaternion(N.Quaternion value)
    {
        this.value = value;
    }

    public static Quaternion identity => new Quaternion(N.Quaternion.Identity);

    // Unity turns about z, then x, then y, which is the order of yaw, pitch and roll.
    public static Quaternion Euler(float x, float y, float z) => new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Deg, x * Deg, z * Deg));

    public static float Angle(Quaternion a, Quaternion b) => 2f * MathF.Acos(MathF.Min(MathF.Abs(N.Quaternion.Dot(a.value, b.value)), 1f)) / Deg;

    // Slerp along the shorter arc by at most maxDegreesDelta, landing exactly on the target.
    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
    {
        float angle = Angle(from, to);
        return angle <= maxDegreesDelta ? to : new Quaternion(N.Quaternion.Slerp(from.value, to.value, maxDegreesDelta / angle));
    }
}

public static class Time
{
    public static float deltaTime;
    public static float unscaledTime;
}
