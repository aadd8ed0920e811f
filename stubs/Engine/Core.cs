// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// MonoBehaviour): plain C# objects; messages are found by name as Unity does; prefabs are kept out of
// the scene; Instantiate clones a hierarchy with its serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Game.Tests")]

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    /// <summary>
    /// The required type is discarded, so adding a component here never adds the components it
    /// requires, whereas Unity adds them automatically.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class RequireComponent : Attribute { public RequireComponent(Type type) { } }

    public partial class Object
    {
        internal bool _destroyed;
        private string _name;
        public virtual string name { get => _name; set => _name = value; }

        static bool IsNull(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Cloner.Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Cloner.Clone(original, parent, position, rotation);

        /// <summary>Destroyed at the end of the frame: OnDisable, then OnDestroy.</summary>
        public static void Destroy(Object obj) { if (obj) EngineLoop.PendingDestroy.Add(obj); }

        public static T FindObjectOfType<T>() where T : Object => Scene.ActiveComponents<T>().FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
    }

    public partial class ScriptableObject : Object { }
    public partial class Texture2D : Object { }

    public partial class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal bool _isPrefab;
        /// <summary>
        /// Any int is accepted here, while Unity only allows layers 0 to 31 and reports an error
        /// for any other value.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag here, whereas Unity throws when the tag being set is not
        /// defined in the project.
        /// </summary>
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool prefab)
        {
            this.name = name;
            _isPrefab = prefab;
            transform = new Transform();
            transform._gameObject = this;
            _components.Add(transform);
            if (!prefab) Scene.Roots.Add(this);
        }

        /// <summary>Stand-in only: Unity keeps prefabs as assets. A prefab stays out of the scene (no messages, not found).</summary>
        public static GameObject CreatePrefab(string name) => new GameObject(name, true);

        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        internal bool InScene { get { var r = transform.root.gameObject; return !r._isPrefab && !_destroyed; } }
        public bool activeInHierarchy => _activeSelf && !_destroyed && (transform.parent == null ? !_isPrefab : transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This always gives the default Scene value, while Unity returns the scene that contains
        /// the object.
        /// </summary>
        public Scene scene => default;
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) ApplyActivation(activeInHierarchy);
        }

        internal void ApplyActivation(bool now)
        {
            foreach (var c in _components.ToArray()) if (c is Behaviour b) { if (now) b.EngineActivate(); else b.EngineDeactivate(); }
            foreach (var child in transform._children.ToArray()) if (child.gameObject._activeSelf) child.gameObject.ApplyActivation(now);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            if (c is Behaviour b && activeInHierarchy && Scene.Loaded) b.EngineActivate();
            return c;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => _components.FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject go) { if (!includeInactive && !go._activeSelf) return; list.AddRange(go._components.OfType<T>()); foreach (var ch in go.transform._children) Walk(ch.gameObject); }
            Walk(this);
            return list.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy || t.gameObject._isPrefab) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        /// <summary>The first active scene object with this name.</summary>
        public static GameObject Find(string name) => Scene.ActiveObjects().FirstOrDefault(g => g.name == name);
    }

    public partial class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string t) => _gameObject.tag == t;
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        internal bool _awoken, _started;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (_awoken && _gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_Enabled && _gameObject.activeInHierarchy;

        internal void EngineActivate()
        {
            if (!Scene.Loaded || _destroyed) return;
            if (!_awoken) { _awoken = true; Send("Awake"); }
            if (m_Enabled && !_destroyed) Send("OnEnable");
        }
        internal void EngineDeactivate() { if (_awoken && m_Enabled) Send("OnDisable"); }

        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo FindMethod(Type type, string name, int args = 0)
        {
            if (_messages.TryGetValue((type, name + args), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args);
            return _messages[(type, name + args)] = m;
        }

        /// <summary>Calls a message by name, as Unity does; an exception is logged and the frame goes on.</summary>
        internal bool Send(string message, params object[] args)
        {
            var m = FindMethod(GetType(), message, args.Length);
            if (m == null) return false;
            try { m.Invoke(this, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal CancellationTokenSource _destroyCts;
        public void Invoke(string methodName, float time) => EngineLoop.Invokes.Add((this, methodName, Time.time + time));
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // There is no check for an inactive object: Unity refuses to start a coroutine on an
            // inactive GameObject and logs an error, while here the routine runs to its first
            // yield and is queued.
            var co = new Coroutine { owner = this, routine = routine };
            if (routine.MoveNext()) EngineLoop.Coroutines.Add(co);
            return co;
        }
    }

    public sealed class Coroutine { internal MonoBehaviour owner; internal IEnumerator routine; }

    public partial class Transform : Component
    {
        internal readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale; var v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            if (_parent != null) _parent._children.Remove(this); else Scene.Roots.Remove(gameObject);
            _parent = p;
            if (p != null) p._children.Add(this); else if (!gameObject._isPrefab) Scene.Roots.Add(gameObject);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        public void SetAsLastSibling() { if (_parent != null) { _parent._children.Remove(this); _parent._children.Add(this); } }

        /// <summary>A direct child by name, or a path such as "a/b".</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/')) { t = t._children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }
    }

    public partial class RectTransform : Component { public Vector2 anchoredPosition; }

    /// <summary>Clones a prefab or object: new components of the same types, serialized fields copied, references inside the copy remapped.</summary>
    internal static class Cloner
    {
        static readonly MethodInfo _memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Serialized(Type type)
        {
            if (_fields.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.IsInitOnly && !fi.IsNotSerialized && (fi.IsPublic || fi.IsDefined(typeof(SerializeField))) && !typeof(Delegate).IsAssignableFrom(fi.FieldType))
                        list.Add(fi);
            return _fields[type] = list.ToArray();
        }

        public static T Clone<T>(T original, Transform parent, Vector3? pos, Quaternion? rot) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            // Anything that is neither a GameObject nor a Component, such as a ScriptableObject,
            // comes back as the same object, and a null original gives null. Unity's Instantiate
            // returns a new copy in the first case and throws an ArgumentException in the second.
            if (src == null) return original;
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(src, map, src.name + "(Clone)");
            foreach (var pair in map.ToList())
                if (pair.Key is Component sc)
                    foreach (var fi in Serialized(sc.GetType())) fi.SetValue(pair.Value, Remap(fi.GetValue(sc), map));
            Scene.Roots.Remove(copy);
            copy.transform.SetParent(parent, false);
            if (pos.HasValue) copy.transform.position = pos.Value;
            if (rot.HasValue) copy.transform.rotation = rot.Value;
            if (copy.activeInHierarchy && Scene.Loaded) copy.ApplyActivation(true);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, string name)
        {
            var go = new GameObject(name, true) { tag = src.tag, layer = src.layer, _activeSelf = src._activeSelf };
            map[src] = go; map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src._components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc._gameObject = go; go._components.Add(nc); map[c] = nc;
            }
            foreach (var ch in src.transform._children)
            {
                var cgo = CloneTree(ch.gameObject, map, ch.name);
                cgo._isPrefab = false;
                cgo.transform.SetParent(go.transform, false);
            }
            go._isPrefab = false;
            return go;
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(Remap(a.GetValue(i), map), i);
                    return na;
                case Events.UnityEventBase e: return e.Copy();
                case object o when !o.GetType().IsValueType && o.GetType().Namespace?.StartsWith("System") != true:
                    var copy = _memberwiseClone.Invoke(o, null);
                    foreach (var fi in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        fi.SetValue(copy, Remap(fi.GetValue(o), map));
                    return copy;
                default: return v;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The one scene: its root objects in creation order.</summary>
    public partial struct Scene
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        /// <summary>False until the start has laid out the scene; then Awake/OnEnable run as objects activate.</summary>
        internal static bool Loaded;

        internal static IEnumerable<GameObject> ActiveObjects()
        {
            var stack = new Stack<GameObject>();
            foreach (var r in Roots.AsEnumerable().Reverse()) stack.Push(r);
            while (stack.Count > 0)
            {
                var g = stack.Pop();
                if (!g._activeSelf || g._destroyed) continue;
                yield return g;
                for (int i = g.transform._children.Count - 1; i >= 0; i--) stack.Push(g.transform._children[i].gameObject);
            }
        }
        internal static IEnumerable<T> ActiveComponents<T>() => ActiveObjects().ToList().SelectMany(g => g._components.OfType<T>());
    }
}

namespace UnityEngine
{
    public partial class MonoBehaviour
    {
        internal System.Threading.CancellationToken DestroyToken
        {
            get
            {
                if (_destroyCts == null) { _destroyCts = new System.Threading.CancellationTokenSource(); if (_destroyed) _destroyCts.Cancel(); }
                return _destroyCts.Token;
            }
        }
    }
}
