// Stand-in for Unity's scene objects: GameObjects, components and a Transform tree in memory, no GPU.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine;

public class Object
{
    // The registry of live behaviours that Host.RunFrame updates.
    internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
    static readonly List<Object> pending = new List<Object>();
    internal bool destroyed;
    public virtual string name { get; set; } = "";

    static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
    public static implicit operator bool(Object exists) => Alive(exists);
    // A destroyed object compares equal to null, as in Unity.
    public static bool operator ==(Object x, Object y) => Alive(x) ? ReferenceEquals(x, y) : !Alive(y);
    public static bool operator !=(Object x, Object y) => !(x == y);
    public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
    public override int GetHashCode() => base.GetHashCode();

    // Takes effect at the end of the frame (Host.RunFrame).
    public static void Destroy(Object obj) { if (Alive(obj)) pending.Add(obj); }
    public static void DestroyImmediate(Object obj) => Kill(obj);

    internal static void FlushDestroys()
    {
        Object[] due = pending.ToArray();
        pending.Clear();
        foreach (Object obj in due) Kill(obj);
    }

    static void Kill(Object obj)
    {
        // Destroying a Transform is silently skipped here; Unity refuses it too but logs an error.
        if (!Alive(obj) || obj is Transform) return;
        if (obj is GameObject g)
        {
            foreach (Transform child in g.transform) Kill(child.gameObject);
            foreach (Component c in g.attached.ToArray()) Finish(c);
            g.transform.parentT?.children.Remove(g.transform);
        }
        else if (obj is Component c) { Finish(c); c.gameObject.attached.Remove(c); }
        obj.destroyed = true;
    }

    static void Finish(Component c)
    {
        if (c is MonoBehaviour b && Live.Remove(b)) Call(b, "OnDestroy");
        c.destroyed = true;
    }

    // Calls a message method without arguments (private or public) as Unity does; an exception is logged.
    internal static void Call(MonoBehaviour behaviour, string message)
    {
        for (Type type = behaviour.GetType(); type != null; type = type.BaseType)
        {
            MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method == null) continue;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
            return;
        }
    }

    // Clones the whole GameObject tree; references to objects inside it are remapped to their clones.
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        if (source == null) return (T)original.MemberwiseClone();
        var map = new Dictionary<Object, Object>();
        GameObject root = Copy(source, map);
        root.name = source.name + "(Clone)";
        foreach (Component clone in map.Values.OfType<Component>()) Remap(clone, map);
        Transform t = root.transform, s = source.transform;
        if (worldPositionStays) { t.localPosition = s.position; t.localRotation = s.rotation; t.localScale = s.lossyScale; }
        t.SetParent(parent, worldPositionStays);
        // Awake runs on every cloned behaviour even if the clone is inactive, whereas Unity waits
        // until the object is active.
        foreach (MonoBehaviour b in map.Values.OfType<MonoBehaviour>()) { Live.Add(b); Call(b, "Awake"); }
        return (T)map[original];
    }

    static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
    {
        // MemberwiseClone copies every field, private and non-serialized ones included; Unity's
        // Instantiate copies only serialized fields.
        var g = (GameObject)source.MemberwiseClone();
        map[source] = g;
        g.attached = new List<Component>();
        foreach (Component c in source.attached)
        {
            var k = (Component)c.MemberwiseClone();
            map[c] = k; k.gameObject = g; g.attached.Add(k);
            if (k is Transform t) { g.transform = t; t.parentT = null; t.children = new List<Transform>(); }
        }
        foreach (Transform child in source.transform.children)
        {
            Transform t = Copy(child.gameObject, map).transform;
            t.parentT = g.transform; g.transform.children.Add(t);
        }
        return g;
    }

    static void Remap(Component clone, Dictionary<Object, Object> map)
    {
        for (Type type = clone.GetType(); type != typeof(Object); type = type.BaseType)
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Only fields holding an Object or an Object[] are remapped, so references inside
                // lists keep pointing at the source; Unity also remaps serialized lists.
                object value = field.GetValue(clone);
                if (value is Object o && map.TryGetValue(o, out Object mapped)) field.SetValue(clone, mapped);
                else if (value is Object[] array)
                {
                    var copy = (Object[])array.Clone();
                    for (int i = 0; i < copy.Length; i++) if (copy[i] is Object e && map.TryGetValue(e, out Object m)) copy[i] = m;
                    field.SetValue(clone, copy);
                }
                // Listeners added at run time are not cloned, as in Unity.
                else if (value is UnityEventBase) field.SetValue(clone, Activator.CreateInstance(value.GetType()));
            }
    }
}

public sealed class GameObject : Object
{
    internal List<Component> attached = new List<Component>();
    public Transform transform { get; internal set; }
    public int layer;
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        transform.gameObject = this;
        attached.Add(transform);
        foreach (Type type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
    }

    /// <summary>
    /// Only the flag changes here; unlike Unity, no OnEnable or OnDisable message is sent.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        var c = (Component)Activator.CreateInstance(componentType, true);
        c.gameObject = this;
        attached.Add(c);
        // As in Instantiate, Awake runs here whether or not the object is active.
        if (c is MonoBehaviour b) { Live.Add(b); Call(b, "Awake"); }
        return c;
    }
    public T GetComponent<T>() => attached.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(transform, includeInactive, found);
        return found.ToArray();
    }
    static void Collect<T>(Transform t, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !t.gameObject.activeInHierarchy) return;
        found.AddRange(t.gameObject.attached.OfType<T>());
        foreach (Transform child in t.children) Collect(child, includeInactive, found);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

/// <summary>
/// This is a plain field in the stub, so setting it sends no OnEnable or OnDisable, unlike Unity's
/// enabled property.
/// </summary>
public class Behaviour : Component { public bool enabled = true; }

public class MonoBehaviour : Behaviour { }

public class Transform : Component, IEnumerable
{
    internal Transform parentT;
    internal List<Transform> children = new List<Transform>();
    public Vector3 localPosition, localScale = Vector3.one;
    public Quaternion localRotation = Quaternion.identity;

    public Transform parent { get => parentT; set => SetParent(value, true); }
    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        Vector3 p = position, s = lossyScale;
        Quaternion r = rotation;
        parentT?.children.Remove(this);
        parentT = parent;
        parent?.children.Add(this);
        if (!worldPositionStays) return;
        position = p; rotation = r;
        localScale = parent == null ? s : new Vector3(s.x / parent.lossyScale.x, s.y / parent.lossyScale.y, s.z / parent.lossyScale.z);
    }

    // Finds a descendant by a path of child names, e.g. "details/content-5".
    public Transform Find(string n)
    {
        Transform t = this;
        foreach (string part in n.Split('/'))
            if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
        return t;
    }

    public Vector3 position
    {
        get => parentT == null ? localPosition : parentT.localToWorldMatrix.MultiplyPoint(localPosition);
        set => localPosition = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint(value);
    }
    public Quaternion rotation
    {
        get => parentT == null ? localRotation : parentT.rotation * localRotation;
        set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
    }
    public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 forward => rotation * Vector3.forward;
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    public Matrix4x4 localToWorldMatrix => (parentT == null ? Matrix4x4.identity : parentT.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
    public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);
    public Vector2 offsetMin
    {
        get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
        set
        {
            Vector2 d = value - offsetMin;
            sizeDelta -= d;
            anchoredPosition += new Vector2(d.x * (1 - pivot.x), d.y * (1 - pivot.y));
        }
    }
}

public static class Time
{
    public static int frameCount { get; internal set; }
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    /// <summary>
    /// This stub fixes it at one 60th of a second; in Unity it is the measured length of the last
    /// frame.
    /// </summary>
    public static float deltaTime => 1f / 60;
}
