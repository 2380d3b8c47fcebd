// Stand-in for the engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform,
// RectTransform. Holds the scene's objects, builds hierarchies, clones them and calls the lifecycle messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private static int _nextId;
    private readonly int _id = ++_nextId;
    internal bool destroyed;
    private string _name = "";

    public virtual string name { get => _name; set => _name = value ?? ""; }
    public int GetInstanceID() => _id;

    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
        if (aNull || bNull) return aNull && bNull;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
    public override int GetHashCode() => _id;
    public override string ToString() => name + " (" + GetType().Name + ")";

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
    /// <summary>
    /// worldPositionStays is ignored: the clone keeps the original's local position, rotation and
    /// scale under the new parent, which Unity does only when the flag is false.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        T clone = (T)Clone(original, null);
        Transform t = clone as Transform ?? (clone as GameObject)?.transform ?? (clone as Component)?.transform;
        if (t != null) { t.position = position; t.rotation = rotation; }
        return clone;
    }
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
    {
        T clone = (T)Clone(original, parent);
        Transform t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
        if (t != null) { t.position = position; t.rotation = rotation; }
        return clone;
    }
    public static Object Instantiate(Object original) => Clone(original, null);

    private static Object Clone(Object original, Transform parent)
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is GameObject go) return GameObject.CloneHierarchy(go, parent);
        if (original is Component c)
        {
            GameObject copy = GameObject.CloneHierarchy(c.gameObject, parent);
            int index = c.gameObject.components.IndexOf(c);
            return copy.components[index];
        }
        Object plain = (Object)original.MemberwiseClone();
        typeof(Object).GetField("_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(plain, ++_nextId);
        plain.name = original.name + "(Clone)";
        return plain;
    }

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t)
    {
        if (!obj) return;
        if (t <= 0f) FrameLoop.pendingDestroy.Add(obj);
        else FrameLoop.timedDestroy.Add((obj, Time.time + t));
    }

    internal static void DestroyNow(Object obj)
    {
        if (!obj) return;
        // A Transform reaches the last branch and is only flagged destroyed while its GameObject
        // stays; Unity refuses to destroy a Transform and logs an error.
        if (obj is GameObject go) go.DestroyHierarchy();
        else if (obj is Component c && c is not Transform)
        {
            GameObject owner = c.gameObject;
            if (c is Behaviour b && b.enabled && owner.activeInHierarchy) Lifecycle.Send(b, "OnDisable");
            if (c is MonoBehaviour mb && mb.awoken) Lifecycle.Send(mb, "OnDestroy");
            owner.components.Remove(c);
            c.destroyed = true;
        }
        else obj.destroyed = true;
    }

    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        // A child object, or a component on one, marks its root here; Unity applies
        // DontDestroyOnLoad only to root objects and logs a warning for others.
        if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
    }

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
        FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
    public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
    public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
    public static Object[] FindObjectsOfType(Type type, bool includeInactive)
    {
        var found = new List<Object>();
        foreach (GameObject go in GameObject.all.ToArray())
        {
            if (!go || (!includeInactive && !go.activeInHierarchy)) continue;
            if (type.IsInstanceOfType(go)) found.Add(go);
            foreach (Component c in go.components)
                if (type.IsInstanceOfType(c)) found.Add(c);
        }
        return found.ToArray();
    }
}

public enum Space { World, Self }

public class GameObject : Object
{
    internal static readonly List<GameObject> all = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();
    internal bool dontDestroyOnLoad;
    private bool _activeSelf = true;
    private Transform _transform;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, Array.Empty<Type>()) { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        bool rect = components.Contains(typeof(RectTransform));
        _transform = rect ? new RectTransform() : new Transform();
        _transform.gameObject = this;
        this.components.Add(_transform);
        all.Add(this);
        foreach (Type t in components)
            if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
    }

    public Transform transform => _transform;
    public GameObject gameObject => this;
    /// <summary>
    /// Any string is accepted as a tag here, whereas Unity throws when an undefined tag is set.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public int layer { get; set; }
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy => _activeSelf && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
    public bool CompareTag(string t) => tag == t;

    public void SetActive(bool value)
    {
        if (_activeSelf == value) return;
        bool wasActive = activeInHierarchy;
        _activeSelf = value;
        Lifecycle.ActiveChanged(this, wasActive);
    }

    /// <summary>
    /// Only an exact name is matched, so a name containing '/' finds nothing here; Unity treats
    /// such a name as a path through the hierarchy.
    /// </summary>
    public static GameObject Find(string name) => all.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (type == typeof(RectTransform))
        {
            if (_transform is RectTransform existing) return existing;
            var rect = new RectTransform { gameObject = this };
            _transform.CopyTo(rect);
            components[components.IndexOf(_transform)] = rect;
            _transform = rect;
            return rect;
        }
        // RequireComponent and DisallowMultipleComponent attributes are not read, so no required
        // component is added and duplicates are allowed, unlike in Unity.
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        components.Add(c);
        if (!(_transform is RectTransform) && LivesOnRect(type)) AddComponent(typeof(RectTransform));
        Lifecycle.Added(c);
        return c;
    }

    // UI components (UnityEngine.UI, TMPro, Canvas) live on a RectTransform: the object gets one when they are added.
    private static bool LivesOnRect(Type type)
    {
        for (Type t = type; t != null; t = t.BaseType)
            if (t.Namespace == "UnityEngine.UI" || t.Namespace == "TMPro" || t == typeof(Canvas)) return true;
        return false;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
    public Component GetComponent(string type) => components.FirstOrDefault(c => c && c.GetType().Name == type);
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public Component GetComponentInChildren(Type type) => GetComponentsInChildren(type, false).FirstOrDefault();
    public Component GetComponentInChildren(Type type, bool includeInactive) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
    public Component[] GetComponentsInChildren(Type type, bool includeInactive)
    {
        var found = new List<Component>();
        Collect(this, type, includeInactive, found);
        return found.ToArray();
    }
    private static void Collect(GameObject go, Type type, bool includeInactive, List<Component> found)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        found.AddRange(go.components.Where(c => c && type.IsInstanceOfType(c)));
        foreach (Transform child in go.transform.children.ToArray()) Collect(child.gameObject, type, includeInactive, found);
    }
    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (Transform t = _transform; t != null; t = t.parent)
        {
            T c = t.gameObject.GetComponent<T>();
            if (c != null && (includeInactive || t.gameObject.activeInHierarchy)) return c;
        }
        return default;
    }

    internal void DestroyHierarchy()
    {
        if (destroyed) return;
        foreach (Transform child in _transform.children.ToArray()) child.gameObject.DestroyHierarchy();
        bool active = activeInHierarchy;
        foreach (Component c in components.ToArray())
        {
            if (c is Behaviour b && b.enabled && active && (b is not MonoBehaviour m || m.awoken)) Lifecycle.Send(b, "OnDisable");
            if (c is MonoBehaviour mb && mb.awoken) Lifecycle.Send(mb, "OnDestroy");
            c.destroyed = true;
        }
        _transform.SetParentRaw(null);
        destroyed = true;
        all.Remove(this);
    }

    internal static GameObject CloneHierarchy(GameObject original, Transform parent)
    {
        var map = new Dictionary<object, object>();
        var clones = new List<GameObject>();
        GameObject root = CopyShell(original, parent, map, clones, true);
        foreach (var pair in map.ToArray())
            if (pair.Key is Component src && src is not Transform) CopyFields(src, (Component)pair.Value, map);
        foreach (GameObject go in clones)
            foreach (Component c in go.components.ToArray()) Lifecycle.Added(c);
        return root;
    }

    private static GameObject CopyShell(GameObject src, Transform parent, Dictionary<object, object> map, List<GameObject> clones, bool isRoot)
    {
        var copy = new GameObject(isRoot ? src.name + "(Clone)" : src.name) { tag = src.tag, layer = src.layer, _activeSelf = src._activeSelf };
        if (src._transform is RectTransform) copy.AddComponent(typeof(RectTransform));
        src._transform.CopyTo(copy._transform);
        copy._transform.SetParentRaw(isRoot ? parent : null);
        map[src] = copy;
        map[src._transform] = copy._transform;
        clones.Add(copy);
        foreach (Component c in src.components)
        {
            if (c is Transform || !c) continue;
            var componentCopy = (Component)Activator.CreateInstance(c.GetType(), true);
            componentCopy.gameObject = copy;
            copy.components.Add(componentCopy);
            map[c] = componentCopy;
        }
        foreach (Transform child in src._transform.children)
        {
            GameObject childCopy = CopyShell(child.gameObject, null, map, clones, false);
            childCopy._transform.SetParentRaw(copy._transform);
        }
        return copy;
    }

    private static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
    {
        for (Type t = src.GetType(); t != null && t != typeof(Component); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.Name == "awoken" || f.Name == "started" || f.Name == "coroutines") continue;
                // Every instance field is copied, private and non-serialized ones too, and
                // reference values other than arrays, List<T> and engine objects are shared with
                // the source; Unity's Instantiate copies only serialized fields and gives
                // serializable class fields their own copies.
                f.SetValue(dst, CopyValue(f.GetValue(src), map));
            }
        }
    }

    private static object CopyValue(object value, Dictionary<object, object> map)
    {
        if (value == null) return null;
        if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
        if (value is Array array && value.GetType().GetElementType() is Type et && !et.IsPrimitive)
        {
            Array copy = Array.CreateInstance(et, array.Length);
            for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
            return copy;
        }
        if (value is Array prim) return prim.Clone();
        if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
        {
            var copy = (IList)Activator.CreateInstance(value.GetType());
            foreach (object item in list) copy.Add(CopyValue(item, map));
            return copy;
        }
        return value;
    }
}

public class Component : Object
{
    internal GameObject _gameObject;
    public GameObject gameObject { get => _gameObject; internal set => _gameObject = value; }
    public Transform transform => _gameObject?.transform;
    public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
    public string tag { get => gameObject.tag; set => gameObject.tag = value; }
    public bool CompareTag(string t) => gameObject.tag == t;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    private bool _enabled = true;
    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (gameObject != null && gameObject.activeInHierarchy && (this is not MonoBehaviour m || m.awoken))
                Lifecycle.Send(this, value ? "OnEnable" : "OnDisable");
        }
    }
    public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken;
    internal bool started;

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (!isActiveAndEnabled && !(gameObject != null && gameObject.activeInHierarchy))
            throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
        var co = new Coroutine(this, routine);
        FrameLoop.coroutines.Add(co);
        co.Step();
        return co;
    }
    public Coroutine StartCoroutine(string methodName) =>
        StartCoroutine((IEnumerator)GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null));
    public void StopAllCoroutines()
    {
        foreach (Coroutine co in FrameLoop.coroutines.ToArray()) if (co.owner == this) co.Stop();
    }
    /// <summary>
    /// Invoke runs as a coroutine here, so StopAllCoroutines cancels it and an unknown method name
    /// is silently skipped; in Unity, StopAllCoroutines leaves Invoke calls pending and a missing
    /// method is logged.
    /// </summary>
    public void Invoke(string methodName, float time) => StartCoroutine(InvokeLater(methodName, time));
    private IEnumerator InvokeLater(string methodName, float time)
    {
        yield return new WaitForSeconds(time);
        GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }
}

public class Transform : Component, IEnumerable
{
    internal readonly List<Transform> children = new List<Transform>();
    private Transform _parent;
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent { get => _parent; set => SetParent(value, true); }
    public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    public int GetSiblingIndex() => _parent != null ? _parent.children.IndexOf(this) : 0;
    public void SetSiblingIndex(int index)
    {
        if (_parent == null) return;
        _parent.children.Remove(this);
        _parent.children.Insert(Mathf.Clamp(index, 0, _parent.children.Count), this);
    }
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    public Transform Find(string path)
    {
        Transform current = this;
        foreach (string part in path.Split('/'))
        {
            current = current.children.FirstOrDefault(c => c.name == part);
            if (current == null) return null;
        }
        return current;
    }

    public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
    /// <summary>
    /// Setting rotation stores the value as localRotation and ignores the parent, whereas Unity
    /// sets the world rotation.
    /// </summary>
    public Quaternion rotation
    {
        get => _parent == null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = value;
    }
    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }
    /// <summary>
    /// Setting up only turns about z to point the y axis along value; Unity uses a full from-to
    /// rotation, so a z component matters there.
    /// </summary>
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(-value.x, value.y) * Mathf.Rad2Deg); }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 forward => rotation * Vector3.forward;
    /// <summary>
    /// Points are offset and scaled but never rotated here, so position and InverseTransformPoint
    /// also ignore rotation; Unity's versions apply the parents' rotation.
    /// </summary>
    public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 s = lossyScale, d = p - position;
        return new Vector3(s.x != 0 ? d.x / s.x : 0, s.y != 0 ? d.y / s.y : 0, s.z != 0 ? d.z / s.z : 0);
    }

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        Vector3 world = position;
        bool wasActive = gameObject.activeInHierarchy;
        SetParentRaw(p);
        // Only the world position is restored; Unity's SetParent with worldPositionStays also
        // keeps world rotation and scale.
        if (worldPositionStays) position = world;
        Lifecycle.ActiveChanged(gameObject, wasActive);
    }
    internal void SetParentRaw(Transform p)
    {
        _parent?.children.Remove(this);
        _parent = p;
        p?.children.Add(this);
    }
    internal virtual void CopyTo(Transform other)
    {
        other.localPosition = localPosition; other.localRotation = localRotation; other.localScale = localScale;
        if (other != this && _parent != null && other._parent == null && other.gameObject == gameObject)
        {
            int index = GetSiblingIndex();
            other.SetParentRaw(_parent);
            other.SetSiblingIndex(index);
            SetParentRaw(null);
            foreach (Transform child in children.ToArray()) child.SetParentRaw(other);
        }
        else if (other.gameObject == gameObject)
            foreach (Transform child in children.ToArray()) child.SetParentRaw(other);
    }
}

public class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
    /// <summary>
    /// The size comes from sizeDelta alone; in Unity, stretched anchors add the parent's size times
    /// (anchorMax - anchorMin).
    /// </summary>
    public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set { Vector2 max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
    }
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set { Vector2 min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
    }
    public void GetWorldCorners(Vector3[] fourCornersArray)
    {
        Rect r = rect;
        Vector3 s = lossyScale, p = position;
        fourCornersArray[0] = p + new Vector3(r.xMin * s.x, r.yMin * s.y, 0f);
        fourCornersArray[1] = p + new Vector3(r.xMin * s.x, r.yMax * s.y, 0f);
        fourCornersArray[2] = p + new Vector3(r.xMax * s.x, r.yMax * s.y, 0f);
        fourCornersArray[3] = p + new Vector3(r.xMax * s.x, r.yMin * s.y, 0f);
    }
    internal override void CopyTo(Transform other)
    {
        base.CopyTo(other);
        if (other is RectTransform r)
        {
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot; r.sizeDelta = sizeDelta;
        }
    }
}

// Calls the lifecycle messages (Awake, OnEnable, Start, Update, ...) on MonoBehaviours by name.
internal static class Lifecycle
{
    private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

    internal static MethodInfo Find(Type type, string message)
    {
        if (Cache.TryGetValue((type, message), out MethodInfo m)) return m;
        for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m != null) break;
        }
        Cache[(type, message)] = m;
        return m;
    }

    internal static void Send(Component c, string message)
    {
        MethodInfo m = Find(c.GetType(), message);
        if (m == null) return;
        try
        {
            object result = m.Invoke(c, null);
            if (message == "Start" && result is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
        }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }

    internal static void Added(Component c)
    {
        if (c is not MonoBehaviour mb || !c.gameObject.activeInHierarchy || mb.awoken) return;
        mb.awoken = true;
        Send(mb, "Awake");
        if (mb && mb.enabled && mb.gameObject.activeInHierarchy) Send(mb, "OnEnable");
    }

    internal static void ActiveChanged(GameObject go, bool wasActive)
    {
        bool now = go.activeInHierarchy;
        if (now == wasActive) return;
        foreach (Component c in go.components.ToArray())
        {
            if (c is not MonoBehaviour mb || !mb) continue;
            if (now)
            {
                if (!mb.awoken) Added(mb);
                else if (mb.enabled) Send(mb, "OnEnable");
            }
            else if (mb.awoken && mb.enabled) Send(mb, "OnDisable");
        }
        foreach (Transform child in go.transform.children.ToArray())
            if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, wasActive);
    }
}
