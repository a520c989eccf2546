// A stand-in for the Unity engine: plain physics, animation, materials, meshes and the device.
using System;
using System.Collections.Generic;
using System.Linq;
using N = System.Numerics;

namespace UnityEngine;

public class Rigidbody : Component
{
    public Vector3 velocity;
    public bool useGravity = true, isKinematic;
    public Vector3 position { get => transform.position; set => transform.position = value; }
}

public class Collision
{
    public Collider collider;
}

/// <summary>
/// Only SphereCollider and BoxCollider pairs are tested, and box size ignores the transform's
/// scale. Only OnTriggerEnter and OnCollisionEnter are sent, never Stay or Exit messages, unlike
/// Unity.
/// </summary>
public class Collider : Component
{
    public bool isTrigger;
    public Vector3 center;
    static HashSet<(Collider, Collider)> touching = new();

    // One physics step: bodies fall and move, spheres are tested against boxes, and scripts hear of new contacts.
    internal static void Step()
    {
        var components = Host.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).ToList();
        foreach (var body in components.OfType<Rigidbody>().Where(b => !b.isKinematic))
        {
            if (body.useGravity)
                body.velocity += new Vector3(0, -9.81f, 0) * Time.deltaTime;
            body.position += body.velocity * Time.deltaTime;
        }
        var now = new List<(Collider, Collider)>();
        foreach (var sphere in components.OfType<SphereCollider>())
        {
            var body = sphere.GetComponent<Rigidbody>();
            foreach (var box in components.OfType<BoxCollider>())
            {
                if (body == null && box.GetComponent<Rigidbody>() == null)
                    continue;
                var t = box.transform;
                var inside = t.rotation.inverse * (sphere.transform.position + sphere.center - t.position) - box.center;
                var outward = inside - Vector3.Of(N.Vector3.Clamp(inside.Num, -box.size.Num / 2, box.size.Num / 2));
                var distance = outward.magnitude;
                if (distance >= sphere.radius)
                    continue;
                now.Add((sphere, box));
                if (!box.isTrigger && !sphere.isTrigger && body != null && !body.isKinematic && distance > 0)
                {
                    var normal = t.rotation * (outward / distance);
                    body.position += normal * (sphere.radius - distance);
                    body.velocity -= normal * Math.Min(0, N.Vector3.Dot(body.velocity.Num, normal.Num));
                }
            }
        }
        var started = now.Except(touching).ToList();
        touching = now.ToHashSet();
        foreach (var (a, b) in started)
            foreach (var (self, other) in new[] { (a, b), (b, a) })
                foreach (var script in self.gameObject.components.OfType<MonoBehaviour>().ToList())
                    if (a.isTrigger || b.isTrigger)
                        script.Call("OnTriggerEnter", other);
                    else
                        script.Call("OnCollisionEnter", new Collision { collider = other });
    }
}

public class BoxCollider : Collider
{
    public Vector3 size = new Vector3(1, 1, 1);
}

public class SphereCollider : Collider
{
    public float radius = 0.5f;
}

public class Animator : Behaviour
{
    public string state;

    /// <summary>
    /// Only records the state name. No clip plays and nothing is animated, unlike Unity.
    /// </summary>
    public void Play(string stateName, int layer = -1, float normalizedTime = 0) => state = stateName;
}

public class Shader : Object { }

public class Material : Object
{
    public Shader shader;
    readonly Dictionary<string, float> floats;

    public Material(Material source = null)
    {
        shader = source?.shader;
        floats = source == null ? new Dictionary<string, float>() : new Dictionary<string, float>(source.floats);
    }

    public void SetFloat(string name, float value) => floats[name] = value;
    public float GetFloat(string name) => floats[name];
}

public class Renderer : Component
{
    [SerializeField] Material shared;
    Material own;

    // As in Unity, each renderer's material is its own copy.
    public Material material { get => own ??= new Material(shared); set => shared = own = value; }
}

public class Mesh : Object
{
    public Vector3[] vertices = new Vector3[0];

    public void CombineMeshes(CombineInstance[] combine) =>
        vertices = combine.SelectMany(c => c.mesh.vertices.Select(v => Vector3.Of(N.Vector3.Transform(v.Num, c.transform.m)))).ToArray();
}

public struct CombineInstance
{
    public Mesh mesh;
    public Matrix4x4 transform;
}

public class MeshFilter : Component
{
    public Mesh sharedMesh;
    /// <summary>
    /// Returns the shared mesh itself, whereas Unity's mesh getter first makes an instance copy of
    /// it.
    /// </summary>
    public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
}

public static class SystemInfo
{
    public static bool supportsAccelerometer;
}

public class Gyroscope
{
    public bool enabled;
    public Quaternion attitude = Quaternion.identity;
}

public static class Input
{
    public static Vector3 acceleration;
    public static readonly Gyroscope gyro = new Gyroscope();
}
