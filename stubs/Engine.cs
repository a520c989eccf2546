// A stand-in for the Unity engine: objects, components, their life cycle and the frame loop that the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine;

public class SerializeField : Attribute { }

public class WaitForSeconds(float seconds)
{
    internal readonly float seconds = seconds;
}

public static class Time
{
    public static float time { get; internal set; }
    /// <summary>
    /// Always one frame at targetFrameRate, for example 1/60 s, whereas Unity reports the measured
    /// frame time.
    /// </summary>
    public static float deltaTime => 1f / Application.targetFrameRate;
}

public static class Application
{
    /// <summary>
    /// Starts at 60 here; Unity's default is -1.
    /// </summary>
    public static int targetFrameRate = 60;
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
}

public class Object
{
    public string name;

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        var clones = new Dictionary<Object, Object>();
        var clone = Copy(original, null, clones);
        // Public and serialized fields are copied; references inside the copied tree point to the clones.
        foreach (var (source, target) in clones)
            for (var type = source.GetType(); source is Component && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                        field.SetValue(target, Remap(field.GetValue(source), clones));
        clone.transform.position = position;
        clone.transform.rotation = rotation;
        Host.Wake(clone);
        return clone;
    }

    static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> clones)
    {
        var clone = new GameObject(source.name + "(Clone)") { tag = source.tag, active = source.active };
        clone.transform.parent = parent;
        clones[source] = clone;
        foreach (var component in source.components)
            clones[component] = component is Transform ? clone.transform : clone.Attach(component.GetType());
        foreach (var child in source.transform.children)
            Copy(child.gameObject, clone.transform, clones);
        return clone;
    }

    static object Remap(object value, Dictionary<Object, Object> clones)
    {
        if (value is Object original && clones.TryGetValue(original, out var clone))
            return clone;
        if (value is Array array)
        {
            var copy = (Array)array.Clone();
            for (int i = 0; i < copy.Length; i++)
                copy.SetValue(Remap(array.GetValue(i), clones), i);
            return copy;
        }
        if (value is IList list && value.GetType().IsGenericType)
        {
            var copy = (IList)Activator.CreateInstance(value.GetType());
            foreach (var item in list)
                copy.Add(Remap(item, clones));
            return copy;
        }
        return value;
    }

    public static T[] FindObjectsOfType<T>() => Host.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();

    /// <summary>
    /// Only a GameObject is destroyed, after t seconds at the end of a host frame. A component
    /// passed in stays in place, whereas Unity removes it. No OnDisable or OnDestroy is ever called
    /// here.
    /// </summary>
    public static void Destroy(Object obj, float t = 0) => Host.Schedule(t, null, () => (obj as GameObject)?.Kill());
}

public class GameObject : Object
{
    public string tag = "Untagged";
    internal bool active = true, dead;
    internal readonly List<Component> components = new();

    public GameObject(string name)
    {
        this.name = name;
        Attach(typeof(Transform));
        Host.objects.Add(this);
    }

    public Transform transform => (Transform)components[0];
    public bool activeInHierarchy => active && !dead && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    internal Component Attach(Type type)
    {
        var component = (Component)Activator.CreateInstance(type);
        component.gameObject = this;
        components.Add(component);
        return component;
    }

    public T AddComponent<T>() where T : Component
    {
        var component = (T)Attach(typeof(T));
        if (activeInHierarchy && !Host.loading)
            (component as Behaviour)?.Wake();
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    /// <summary>
    /// Neither deactivating here nor setting Behaviour.enabled to false calls OnDisable, unlike
    /// Unity. Reactivating wakes the behaviours again, so OnEnable runs.
    /// </summary>
    public void SetActive(bool value)
    {
        var was = activeInHierarchy;
        active = value;
        if (!was && activeInHierarchy)
            Host.Wake(this);
    }

    internal void Kill()
    {
        if (dead)
            return;
        dead = true;
        Host.objects.Remove(this);
        foreach (var child in transform.children.ToList())
            child.gameObject.Kill();
        transform.parent?.children.Remove(transform);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool CompareTag(string tag) => gameObject.tag == tag;

    public T[] GetComponentsInChildren<T>() =>
        transform.Tree().Where(t => t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
}

public class Transform : Component
{
    public Vector3 localPosition;
    [SerializeField] Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = new Vector3(1, 1, 1);
    Transform up;
    internal readonly List<Transform> children = new();

    internal Vector3 lossyScale => up == null ? localScale : Vector3.Of(up.lossyScale.Num * localScale.Num);
    public Vector3 forward => rotation * Vector3.forward;
    public void Rotate(Vector3 axis, float angle) => localRotation *= Quaternion.AngleAxis(angle, axis);

    public Vector3 position
    {
        get => up == null ? localPosition : up.position + up.rotation * Vector3.Of(up.lossyScale.Num * localPosition.Num);
        set => localPosition = up == null ? value : Vector3.Of((up.rotation.inverse * (value - up.position)).Num / up.lossyScale.Num);
    }

    public Quaternion rotation
    {
        get => up == null ? localRotation : up.rotation * localRotation;
        set => localRotation = up == null ? value : up.rotation.inverse * value;
    }

    // Setting the parent keeps the world pose.
    public Transform parent
    {
        get => up;
        set
        {
            var (worldPosition, worldRotation, worldScale) = (position, rotation, lossyScale);
            up?.children.Remove(this);
            up = value;
            up?.children.Add(this);
            position = worldPosition;
            rotation = worldRotation;
            localScale = up == null ? worldScale : Vector3.Of(worldScale.Num / up.lossyScale.Num);
        }
    }

    public Matrix4x4 localToWorldMatrix => new Matrix4x4
    {
        m = N.Matrix4x4.CreateScale(lossyScale.Num) * N.Matrix4x4.CreateFromQuaternion(rotation.q) * N.Matrix4x4.CreateTranslation(position.Num)
    };

    internal IEnumerable<Transform> Tree() => children.ToList().SelectMany(child => child.Tree()).Prepend(this);
}

public class Behaviour : Component
{
    [SerializeField] bool on = true;
    internal bool awoken, started;

    internal bool live => on && gameObject.activeInHierarchy;

    public bool enabled
    {
        get => on;
        set
        {
            var was = live;
            on = value;
            if (!was && live && !Host.loading)
                Call("OnEnable");
        }
    }

    internal void Wake()
    {
        if (!awoken)
        {
            awoken = true;
            Call("Awake");
        }
        if (on)
            Call("OnEnable");
    }

    internal void Call(string method, params object[] args)
    {
        var info = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        info?.Invoke(this, info.GetParameters().Length == 0 ? null : args);
    }
}

public class MonoBehaviour : Behaviour
{
    public void Invoke(string methodName, float time) => Host.Schedule(time, this, () => Call(methodName));
    /// <summary>
    /// Returns nothing, unlike Unity, which returns a Coroutine. The first step runs at once.
    /// Yielding anything other than WaitForSeconds, null included, resumes at the end of the same
    /// host frame, whereas Unity resumes on the next frame.
    /// </summary>
    public void StartCoroutine(IEnumerator routine) => Step(routine);

    void Step(IEnumerator routine)
    {
        if (routine.MoveNext())
            Host.Schedule((routine.Current as WaitForSeconds)?.seconds ?? 0, this, () => Step(routine));
    }
}

// The host's side: a scene builder for each build index, and the frames.
public static class Host
{
    public static readonly Dictionary<int, Action> scenes = new();
    internal static readonly List<GameObject> objects = new();
    static readonly List<(float at, Behaviour owner, Action act)> timers = new();
    internal static bool loading;
    internal static int scene;

    internal static void Schedule(float delay, Behaviour owner, Action act) => timers.Add((Time.time + delay, owner, act));

    internal static void Wake(GameObject root)
    {
        if (!loading)
            foreach (var t in root.transform.Tree())
                if (t.gameObject.activeInHierarchy)
                    foreach (var behaviour in t.gameObject.components.OfType<Behaviour>().ToList())
                        behaviour.Wake();
    }

    internal static void Load(int index)
    {
        objects.ForEach(o => o.dead = true);
        objects.Clear();
        timers.Clear();
        loading = true;
        scene = index;
        scenes[index]();
        loading = false;
        foreach (var root in objects.Where(o => o.transform.parent == null).ToList())
            Wake(root);
    }

    public static void Run(float seconds)
    {
        for (var end = Time.time + seconds - 1e-4f; Time.time < end;)
        {
            Time.time += Time.deltaTime;
            Collider.Step();
            var scripts = objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();
            foreach (var script in scripts.Where(s => s.live && !s.started))
            {
                script.started = true;
                script.Call("Start");
            }
            foreach (var method in new[] { "Update", "LateUpdate" })
                foreach (var script in scripts.Where(s => s.live && s.started))
                    script.Call(method);
            var due = timers.FindAll(t => t.at <= Time.time);
            timers.RemoveAll(t => t.at <= Time.time);
            foreach (var timer in due.Where(t => t.owner?.gameObject.dead != true))
                timer.act();
        }
    }
}
