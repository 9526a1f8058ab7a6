// Stand-in for the Unity engine (UnityEngine.dll): objects, game objects, components and the
// hierarchy, with the engine's messages (Awake, Start, Update, OnDestroy) sent the way Unity sends
// them. There is no renderer and no native player loop: the host drives the frames through
// EngineLoop.Frame. Only the members that TalentTree Tweaks and the other stand-ins call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

public class Object
{
    private bool _destroyed;
    private string _name = "";

    public virtual string name { get => _name; set => _name = value; }
    public HideFlags hideFlags { get; set; }

    /// <summary>Destroys at once; from then on the object compares equal to null.</summary>
    public static void Destroy(Object obj)
    {
        // Destruction happens here at once, unlike Unity, where Destroy defers the actual
        // destruction until after the current frame's update loop.
        if (obj != null) obj.DestroyNow();
    }

    internal virtual void DestroyNow() => _destroyed = true;

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object obj) => obj != null;
    public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
}

public sealed class GameObject : Object
{
    private readonly List<Component> _components = new List<Component>();

    public GameObject(string name = "", params Type[] components)
    {
        this.name = name;
        transform = (Transform)Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
        foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
    }

    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;

    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>As in Unity, a MonoBehaviour's Awake runs before AddComponent returns.</summary>
    public Component AddComponent(Type type)
    {
        var component = Attach((Component)Activator.CreateInstance(type, true));
        // Awake runs here even if the game object is inactive, unlike Unity, which waits until the
        // object is first activated.
        if (component is MonoBehaviour behaviour) EngineLoop.Awaken(behaviour);
        return component;
    }

    private Component Attach(Component component)
    {
        component.gameObject = this;
        _components.Add(component);
        return component;
    }

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        if (!includeInactive && !activeSelf) return Array.Empty<T>();
        return _components.OfType<T>()
            .Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
            .ToArray();
    }

    internal void Remove(Component component) => _components.Remove(component);

    internal override void DestroyNow()
    {
        foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
        transform.SetParent(null);
        foreach (var component in _components.ToArray()) component.DestroyNow();
        base.DestroyNow();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

    internal override void DestroyNow()
    {
        gameObject.Remove(this);
        if (this is MonoBehaviour behaviour) EngineLoop.Destroyed(behaviour);
        base.DestroyNow();
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    internal bool Started;
}

public class Transform : Component
{
    internal readonly List<Transform> Children = new List<Transform>();
    private Transform _parent;

    public Transform parent => _parent;

    public void SetParent(Transform parent) => SetParent(parent, true);

    /// <summary>
    /// worldPositionStays is ignored, as these transforms keep no position; when it is true, Unity
    /// adjusts the local position, rotation and scale to keep the world pose.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        _parent?.Children.Remove(this);
        _parent = parent;
        parent?.Children.Add(this);
    }

    /// <summary>
    /// Only direct children whose name matches exactly are found, unlike Unity, which also follows
    /// a path of names separated by '/'.
    /// </summary>
    public Transform Find(string name) => Children.FirstOrDefault(c => c.name == name);

    public void SetAsFirstSibling()
    {
        if (_parent == null) return;
        _parent.Children.Remove(this);
        _parent.Children.Insert(0, this);
    }
}

public class RectTransform : Transform
{
    public Vector2 sizeDelta { get; set; }
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }

    /// <summary>Anchors that meet in a point: the rect is the size, placed around the pivot.</summary>
    public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
}

public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
    public bool blocksRaycasts { get; set; } = true;
}

public static class Time
{
    public static float unscaledTime { get; private set; }

    /// <summary>
    /// Each frame adds a fixed sixtieth of a second, unlike Unity, which measures real elapsed
    /// time.
    /// </summary>
    internal static void Advance() => unscaledTime += 1f / 60f;
}

public static class Input
{
    private static KeyCode[] _down = Array.Empty<KeyCode>();

    internal static void BeginFrame(KeyCode[] keysDown) => _down = keysDown;

    /// <summary>True only during the frame the key went down.</summary>
    public static bool GetKeyDown(KeyCode key) => Array.IndexOf(_down, key) >= 0;
}

public enum KeyCode
{
    None = 0,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
}

/// <summary>
/// What Unity's native player loop does for the scripts: Awake on AddComponent, Start before the
/// first Update of a behaviour, Update each frame, OnDestroy when it is destroyed.
/// </summary>
public static class EngineLoop
{
    private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

    internal static void Awaken(MonoBehaviour behaviour)
    {
        Live.Add(behaviour);
        Send(behaviour, "Awake");
    }

    internal static void Destroyed(MonoBehaviour behaviour)
    {
        if (Live.Remove(behaviour)) Send(behaviour, "OnDestroy");
    }

    /// <summary>Runs one frame, in which the given keys go down.</summary>
    public static void Frame(params KeyCode[] keysDown)
    {
        Time.Advance();
        Input.BeginFrame(keysDown);
        foreach (var behaviour in Running().Where(b => !b.Started))
        {
            behaviour.Started = true;
            Send(behaviour, "Start");
        }
        foreach (var behaviour in Running()) Send(behaviour, "Update");
        Input.BeginFrame(Array.Empty<KeyCode>());
    }

    private static IEnumerable<MonoBehaviour> Running() =>
        Live.ToArray().Where(b => b != null && b.enabled && b.gameObject.activeSelf);

    private static void Send(MonoBehaviour behaviour, string message)
    {
        for (var type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
        {
            var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method == null) continue;
            method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
            return;
        }
    }
}
