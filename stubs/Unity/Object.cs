// Stand-in for the Unity engine (UnityEngine.Object, GameObject, Component, Transform, MonoBehaviour):
// a plain object hierarchy whose MonoBehaviours are driven by PlayerLoop. No rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed;
        public virtual string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && this == null;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var copy = GameObject.Clone(source, parent);
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }

        /// <summary>
        /// Takes effect at once here, so the object compares equal to null right after the call,
        /// whereas Unity defers destruction until the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.SetActive(false);
                go.transform.SetParent(null);
                foreach (var c in go.GetComponentsInChildren<Component>(true)) c._destroyed = true;
                GameObject.All.Remove(go);
            }
            else if (obj is Behaviour b) b.enabled = false;
            if (obj != null) obj._destroyed = true;
        }

        /// <summary>
        /// Does nothing in this stub; in Unity it keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static T FindObjectOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g._components).OfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        bool _active = true;

        public Transform transform { get; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Every object gets a RectTransform here, while Unity gives a new object a plain
            // Transform.
            transform = (Transform)AddComponent(typeof(RectTransform));
            All.Add(this);
            foreach (var t in components) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform?.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) PlayerLoop.HierarchyChanged(this, activeInHierarchy);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            _components.Add(c);
            if (activeInHierarchy) PlayerLoop.Activate(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool inactive, List<T> list)
        {
            if (!inactive && !go.activeInHierarchy) return;
            list.AddRange(go._components.OfType<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, inactive, list);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.Trim('/').Split('/');
                var root = All.FirstOrDefault(g => g.transform.parent == null && g.name == parts[0] && g.activeInHierarchy);
                var found = root?.transform.Find(string.Join("/", parts.Skip(1)));
                return parts.Length == 1 ? root : found != null && found.gameObject.activeInHierarchy ? found.gameObject : null;
            }
            return All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
        public static GameObject FindWithTag(string tag) => All.FirstOrDefault(g => g.tag == tag && g.activeInHierarchy);

        // Copies a hierarchy: new objects with components whose fields are copied; references to objects
        // inside the copied hierarchy are pointed at their copies, as Unity's Instantiate does.
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var map = new Dictionary<object, object>();
            var copy = CloneTree(source, parent, map);
            foreach (var pair in map.ToList())
            {
                // Transforms are skipped and their values are auto-properties, so a copy starts at
                // the default position, rotation and scale, unlike Unity, which copies the
                // original's transform values.
                if (!(pair.Key is Component from) || from is Transform) continue;
                for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (t == typeof(MonoBehaviour)) continue;
                        var v = f.GetValue(from);
                        if (v != null && map.TryGetValue(v, out var mapped)) v = mapped;
                        else if (v is Events.UnityEventBase e) v = e.Copy();
                        f.SetValue(pair.Value, v);
                    }
            }
            if (copy.activeInHierarchy)
                foreach (var c in copy.GetComponentsInChildren<Component>()) PlayerLoop.Activate(c);
            return copy;
        }
        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name) { tag = source.tag, _active = false };
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.parent = parent;
            foreach (var c in source._components.Where(c => !(c is Transform)))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObject = go;
                n.name = go.name;
                go._components.Add(n);
                map[c] = n;
            }
            foreach (Transform child in source.transform) CloneTree(child.gameObject, go.transform, map);
            go._active = source._active;
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        // A component's name is its object's name.
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 position { get; set; }
        /// <summary>
        /// Local and world values share one property here, so a parent never offsets or rotates its
        /// children, whereas in Unity localPosition, localRotation and localEulerAngles are
        /// relative to the parent.
        /// </summary>
        public Vector3 localPosition { get => position; set => position = value; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Quaternion localRotation { get => rotation; set => rotation = value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => eulerAngles; set => eulerAngles = value; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                value?._children.Add(this);
            }
        }
        /// <summary>
        /// worldPositionStays is ignored, and positions here don't depend on the parent, so unlike
        /// Unity, passing false never moves the object.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            bool was = gameObject.activeInHierarchy;
            parent = p;
            if (was != gameObject.activeInHierarchy) PlayerLoop.HierarchyChanged(gameObject, !was);
        }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        public void SetAsLastSibling() { if (_parent != null) { _parent._children.Remove(this); _parent._children.Add(this); } }
        public void SetAsFirstSibling() { if (_parent != null) { _parent._children.Remove(this); _parent._children.Insert(0, this); } }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public void Rotate(Vector3 euler) => eulerAngles = eulerAngles + euler;
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        /// <summary>
        /// Empty in this stub; Unity turns the transform so that its forward axis points at the
        /// target.
        /// </summary>
        public void LookAt(Vector3 target) { }
        // Rotations are Euler angles (see Quaternion): yaw turns about up, pitch about the transform's right.
        public Vector3 right => new Vector3(Mathf.Cos(eulerAngles.y * Mathf.Deg2Rad), 0, -Mathf.Sin(eulerAngles.y * Mathf.Deg2Rad));
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            float a = angle * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            var v = position - point;
            var k = axis * (1f / Mathf.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z));
            float dot = k.x * v.x + k.y * v.y + k.z * v.z;
            var cross = new Vector3(k.y * v.z - k.z * v.y, k.z * v.x - k.x * v.z, k.x * v.y - k.y * v.x);
            position = point + v * c + cross * s + k * (dot * (1 - c));
            eulerAngles += (axis == right ? Vector3.right : axis) * angle;
        }
        /// <summary>
        /// Subtracts the position and divides by the scale but undoes no rotation, unlike Unity,
        /// which also applies the inverse of the transform's and its parents' rotations.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 p) =>
            new Vector3((p.x - position.x) / localScale.x, (p.y - position.y) / localScale.y, (p.z - position.z) / localScale.z);
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) PlayerLoop.EnabledChanged(this, value);
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine);
            _coroutines.Add(co);
            co.Step();
            if (co.Done) _coroutines.Remove(co);
            return co;
        }
        public void StopCoroutine(Coroutine routine) => _coroutines.Remove(routine);
        public void StopCoroutine(IEnumerator routine) => _coroutines.RemoveAll(c => c.Routine == routine);
        public void StopAllCoroutines() => _coroutines.Clear();
        public void Invoke(string methodName, float time) =>
            StartCoroutine(InvokeLater(methodName, time));
        IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            PlayerLoop.Call(this, methodName);
        }
        public static void print(object message) => Debug.Log(message);
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    /// <summary>
    /// Inert here, since AddComponent never reads it, whereas Unity adds the required component
    /// automatically when the component is added.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class RequireComponent : Attribute { public RequireComponent(Type type) { } }
}
