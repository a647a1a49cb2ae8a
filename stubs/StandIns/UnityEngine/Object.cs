// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform,
// MonoBehaviour): a plain scene graph with Unity's destroyed-equals-null rule, cloning and the
// Awake/Start lifecycle that the host's frame loop drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_nextId = 1;
        readonly int m_id = s_nextId++;
        internal bool m_destroyed;
        string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_id;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => m_id;
        public override string ToString() => name;

        /// <summary>
        /// This destroys the object at once. Unity defers Destroy until the end of the current
        /// frame, so code that runs after this call here already sees the object as null.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            // A Transform falls through to the last branch and is only flagged destroyed. Unity
            // refuses to destroy a Transform component.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
            else obj.m_destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Scene.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Scene.Clone(original, parent);
        /// <summary>
        /// The rotation argument is ignored.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Scene.Clone(original, null, position);

        /// <summary>Components of type T on active scene objects, in creation order.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => Scene.Objects.Where(g => !g.m_destroyed && g.activeInHierarchy)
                .SelectMany(g => g.m_components).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            Scene.Objects.Add(this);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activation runs only Awake. Unity also calls OnEnable on activation and OnDisable on
        /// deactivation, and neither ever runs here.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            if (value) Scene.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Only Awake runs for a component added to an active object. Unity also calls OnEnable.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) Scene.Awake(c);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            Scene.CallDestroy(c);
            m_components.Remove(c);
        }

        internal void DestroyTree()
        {
            foreach (var child in m_transform.m_children.ToList()) child.gameObject.DestroyTree();
            foreach (var c in m_components.ToList()) Scene.CallDestroy(c);
            m_transform.parent?.m_children.Remove(m_transform);
            m_destroyed = true;
            Scene.Objects.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)m_components.FirstOrDefault(c => c is T && !c.m_destroyed);
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed);
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (var child in go.m_transform.m_children) Collect(child.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = m_transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name ?? ""; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        Transform m_parent;
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        /// <summary>
        /// World position here is the sum of local positions up the parent chain. Unity also
        /// applies each parent's rotation and scale.
        /// </summary>
        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent == null ? value : value - m_parent.position;
        }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            bool wasActive = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays) position = world;
            if (!wasActive && gameObject.activeInHierarchy) Scene.AwakeTree(gameObject);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Max(0, Math.Min(index, m_parent.m_children.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        internal void SetParentSilently(Transform newParent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field, so toggling it calls no OnEnable or OnDisable, unlike Unity's
        /// Behaviour.enabled. Broadcast still skips behaviours that are not enabled.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal MonoBehaviour m_owner;
        internal object m_wait;
        internal int m_startFrame;
    }

    public class YieldInstruction { }

    public class CustomYieldInstruction : YieldInstruction
    {
        public virtual bool keepWaiting => false;
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_until;
        public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { m_owner = this, m_startFrame = Time.frameCount };
            co.m_stack.Push(routine);
            Scene.Coroutines.Add(co);
            Scene.StepCoroutine(co);
            return co;
        }
    }

    /// <summary>The live scene: every GameObject, component lifecycle calls and coroutines.</summary>
    internal static class Scene
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string method)
        {
            if (Methods.TryGetValue((type, method), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return Methods[(type, method)] = m;
        }

        internal static void Call(Component c, string method)
        {
            var m = Find(c.GetType(), method);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour mb && !mb.m_awoken && !mb.m_destroyed)
            {
                mb.m_awoken = true;
                Call(mb, "Awake");
            }
        }

        internal static void AwakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToList()) Awake(c);
            foreach (var child in go.transform.m_children.ToList()) AwakeTree(child.gameObject);
        }

        internal static void CallDestroy(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour mb && mb.m_awoken) Call(mb, "OnDestroy");
            c.m_destroyed = true;
            Coroutines.RemoveAll(co => co.m_owner == c);
        }

        internal static IEnumerable<MonoBehaviour> Live()
            => Objects.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.ToList()).OfType<MonoBehaviour>().Where(b => b.enabled && !b.m_destroyed);

        internal static void StartPending()
        {
            foreach (var b in Live().Where(b => b.m_awoken && !b.m_started).ToList())
            {
                b.m_started = true;
                Call(b, "Start");
            }
        }

        internal static void Broadcast(string method)
        {
            foreach (var b in Live().Where(b => b.m_started).ToList())
                if (!b.m_destroyed && b.isActiveAndEnabled) Call(b, method);
        }

        internal static void StepCoroutines()
        {
            foreach (var co in Coroutines.ToList())
            {
                if (co.m_wait is CustomYieldInstruction w && w.keepWaiting) continue;
                if (co.m_wait == null && co.m_startFrame == Time.frameCount) continue;
                // Only a null wait or a CustomYieldInstruction lets a coroutine resume. Any other
                // yielded value, a Coroutine included, leaves it in the list and never steps it
                // again. Unity waits for a yielded Coroutine to finish and then resumes.
                if (co.m_wait is CustomYieldInstruction || co.m_wait == null) StepCoroutine(co);
            }
        }

        internal static void StepCoroutine(Coroutine co)
        {
            co.m_wait = null;
            while (co.m_stack.Count > 0)
            {
                var top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Coroutines.Remove(co); return; }
                if (!more) { co.m_stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                co.m_wait = top.Current;
                return;
            }
            Coroutines.Remove(co);
        }

        /// <summary>Clones a GameObject tree (or the tree of a component), remapping references
        /// that point inside it, then runs Awake on the clone if it is active.</summary>
        internal static Object Clone(Object original, Transform parent, Vector3? position = null)
        {
            var rootGo = original as GameObject ?? (original as Component)?.gameObject;
            if (rootGo == null) throw new ArgumentException("Only GameObjects and components can be instantiated here.");
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(rootGo, map);
            foreach (var pair in map.ToList()) if (pair.Key is Component) Remap((Component)pair.Value, map);
            copy.name = rootGo.name + "(Clone)";
            copy.m_activeSelf = rootGo.m_activeSelf;
            copy.transform.SetParentSilently(parent);
            copy.transform.localPosition = position ?? (parent == null ? rootGo.transform.position : rootGo.transform.localPosition);
            AwakeTree(copy);
            return original is GameObject ? copy : map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            bool rect = src.transform is RectTransform;
            var dst = new GameObject(src.name, rect ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { m_activeSelf = src.m_activeSelf };
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.localPosition = src.transform.localPosition;
            CopyFields(src.transform, dst.transform, typeof(Component));
            dst.transform.m_gameObject = dst;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                CopyFields(c, cc, typeof(Object));
                cc.m_gameObject = dst;
                if (cc is MonoBehaviour mb) { mb.m_awoken = false; mb.m_started = false; }
                dst.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in src.transform.m_children)
            {
                var cc = CopyTree(child.gameObject, map);
                cc.transform.SetParentSilently(dst.transform);
            }
            return dst;
        }

        /// <summary>
        /// Every instance field is copied, private and non-serialized ones included. Reference-type
        /// values are shared unless they implement ICloneOnInstantiate. Unity copies only
        /// serialized fields and duplicates serializable plain objects and lists.
        /// </summary>
        static void CopyFields(object src, object dst, Type stopAt)
        {
            for (var t = src.GetType(); t != null && t != stopAt; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "m_parent" || f.Name == "m_children" || f.Name == "m_gameObject") continue;
                    var v = f.GetValue(src);
                    if (v is ICloneOnInstantiate c) v = c.CloneForInstantiate();
                    f.SetValue(dst, v);
                }
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped))
                        f.SetValue(c, mapped);
        }
    }

    /// <summary>Serialized data that Unity copies by value when an object is instantiated.</summary>
    internal interface ICloneOnInstantiate
    {
        object CloneForInstantiate();
    }

    /// <summary>
    /// FindObjectsOfTypeAll searches only the components of scene GameObjects. Asking for
    /// GameObject or ScriptableObject types therefore gives an empty array here, unlike Unity.
    /// </summary>
    public static class Resources
    {
        /// <summary>Every live object of type T, active or not, prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Scene.Objects.Where(g => !g.m_destroyed).SelectMany(g => g.m_components).OfType<T>().ToArray();
    }
}
