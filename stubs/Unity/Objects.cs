// Stand-in for UnityEngine's object model: Object (equal to null once destroyed), GameObject with
// its components and Transform hierarchy, Component, Behaviour, MonoBehaviour (Awake/OnEnable on
// AddComponent, Start/Update/LateUpdate, Invoke and coroutines run by Engine.Step), and
// Object.Instantiate copying a hierarchy as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every GameObject is kept in GameObject.All from construction until it is destroyed.
    /// Lifecycle messages, Invoke calls, coroutines and delayed destruction are all handed to
    /// Engine. Where this stub acts differently from Unity in a way a caller could notice, the
    /// comments below say so.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public enum Space { World, Self }

    public partial class Object
    {
        private string _name = "";
        internal bool destroyed;
        public HideFlags hideFlags;
        private static int _nextId;
        private readonly int _id = ++_nextId;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;

        private static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return !la && !lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>
        /// The object is destroyed at once here, while Unity defers Destroy until after the current
        /// Update loop, so code later in the same frame already sees the object as gone.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void Destroy(Object o, float t)
        {
            if (t <= 0f) DestroyImmediate(o);
            else Engine.Schedule(Time.time + t, () => DestroyImmediate(o));
        }
        public static void DestroyImmediate(Object o)
        {
            if (!Alive(o)) return;
            o.OnDestroyObject();
        }
        /// <summary>
        /// allowAssets is ignored here, unlike Unity, which refuses to destroy an asset unless it
        /// is true.
        /// </summary>
        public static void DestroyImmediate(Object o, bool allowAssets) => DestroyImmediate(o);
        /// <summary>
        /// This does nothing in this stub, unlike Unity, which moves the object's root into a scene
        /// that is kept across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>Marks this destroyed; a GameObject takes its components and children with it.</summary>
        internal virtual void OnDestroyObject() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, Vector3.zero, Quaternion.identity, keepLocal: true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, false, position, rotation, placed: true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, false, position, rotation, placed: true);
        public static Object Instantiate(Object original) => Instantiate<Object>(original);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        /// <summary>
        /// The sort mode is ignored here, so InstanceID does not order the results by instance ID
        /// as it does in Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        private bool _activeSelf = true;
        public int layer;
        public string tag = "Untagged";
        public Scene scene;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            AddComponentInternal(typeof(Transform), true);
            foreach (Type t in components) AddComponent(t);
        }

        /// <summary>Built without a Transform: the cloner adds the copies itself.</summary>
        internal GameObject(bool bare, string name) { this.name = name; All.Add(this); }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool isStatic;

        internal void SetActiveQuiet(bool value) => _activeSelf = value;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) Engine.Activate(this);
            else if (was && !now) Engine.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t) => AddComponentInternal(t, false);

        private Component AddComponentInternal(Type t, bool transform)
        {
            // A RectTransform (or other Transform) takes the place of the plain Transform, as in Unity.
            if (!transform && typeof(Transform).IsAssignableFrom(t))
            {
                if (components[0].GetType() == t) return components[0];
                var rt = (Transform)Activator.CreateInstance(t, true);
                rt.gameObject = this;
                rt.ReplaceOf(this.transform);
                components[0] = rt;
                return rt;
            }
            // Components a type requires come first, as Unity adds them.
            foreach (RequireComponent r in t.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (!transform && activeInHierarchy) Engine.Awake(c);
            return c;
        }

        internal void AttachClone(Component c) { c.gameObject = this; components.Add(c); }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.destroyed);
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type && !c.destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        private static void Collect<T>(Transform t, bool inactive, List<T> list)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform c in t.children.ToArray()) Collect(c, inactive, list);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && o == null)) return c;
            }
            return default;
        }
        /// <summary>
        /// includeInactive is ignored here, so inactive parents are searched either way, while
        /// Unity skips them when it is false.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public bool CompareTag(string t) => tag == t;
        /// <summary>
        /// The options argument is ignored here, so a missing receiver raises no error as it would
        /// in Unity with RequireReceiver. Any component that declares the method is called, not
        /// only MonoBehaviours as in Unity.
        /// </summary>
        public void SendMessage(string method, object arg = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (Component c in components.ToArray())
            {
                MethodInfo m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null) m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
        }

        /// <summary>
        /// Only root objects can match here, while Unity's Find returns any active object with that
        /// name and also accepts a slash-separated path.
        /// </summary>
        public static GameObject Find(string name) =>
            All.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.transform.parent == null && g.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // Cylinder, Plane and Quad all get a BoxCollider here, whereas Unity gives a cylinder
            // a CapsuleCollider and a plane or quad a MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        internal override void OnDestroyObject()
        {
            if (destroyed) return;
            foreach (Transform c in transform.children.ToArray()) c.gameObject.OnDestroyObject();
            bool active = activeInHierarchy;
            Transform own = transform;
            own.SetParent(null, false);
            foreach (Component c in components.ToArray()) Engine.DestroyComponent(c, active);
            destroyed = true;
            All.Remove(this);
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    /// <summary>
    /// IsValid always returns true here, while Unity returns false for a default Scene that refers
    /// to no loaded scene.
    /// </summary>
    public struct Scene { public string name; public bool IsValid() => true; }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;
        public GameObject gameObject { get => _gameObject; internal set => _gameObject = value; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public void SendMessage(string method, object arg = null, SendMessageOptions o = SendMessageOptions.RequireReceiver) => gameObject.SendMessage(method, arg, o);

        internal override void OnDestroyObject()
        {
            if (destroyed) return;
            if (gameObject == null) { destroyed = true; return; }
            Engine.DestroyComponent(this, gameObject.activeInHierarchy);
            gameObject.components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        [SerializeField] private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && Engine.Awoken(this))
                    Engine.Message(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public void Invoke(string method, float time) => InvokeRepeating(method, time, -1f);
        public void InvokeRepeating(string method, float time, float repeatRate) => Engine.AddInvoke(this, method, time, repeatRate);
        public void CancelInvoke() => Engine.CancelInvoke(this, null);
        public void CancelInvoke(string method) => Engine.CancelInvoke(this, method);
        public bool IsInvoking(string method) => Engine.IsInvoking(this, method);
        public bool IsInvoking() => Engine.IsInvoking(this, null);
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine c) => Engine.StopCoroutine(c);
        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutine(routine);
        public void StopAllCoroutines() => Engine.StopAll(this);
        public bool useGUILayout = true;
        public static void print(object message) => Debug.Log(message);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var o = (ScriptableObject)Activator.CreateInstance(t, true);
            Engine.Message(o, "Awake");
            Engine.Message(o, "OnEnable");
            return o;
        }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal bool done;
        internal IEnumerator root;
    }

    public partial class YieldInstruction { }
    public partial class CustomYieldInstruction : IEnumerator
    {
        public virtual bool keepWaiting => false;
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed partial class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float time) { _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _p;
        public WaitUntil(Func<bool> p) { _p = p; }
        public override bool keepWaiting => !_p();
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _p;
        public WaitWhile(Func<bool> p) { _p = p; }
        public override bool keepWaiting => _p();
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string h) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string t) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float a, float b) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type t) { m_Type0 = t; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }

    /// <summary>Unity's copy of an object: the hierarchy with its components, serialized fields
    /// copied, references inside the copied hierarchy pointing at the copies, plain serializable
    /// objects copied by value.</summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3 pos, Quaternion rot,
            bool placed = false, bool keepLocal = false)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(srcGo, map);
            copy.name = srcGo.name + "(Clone)";
            foreach (KeyValuePair<object, object> kv in map.ToArray())
                if (kv.Key is Component src) CopyFields(src, (Component)kv.Value, map);
            Transform t = copy.transform, st = srcGo.transform;
            if (parent != null)
            {
                t.SetParent(parent, false);
                if (placed) { t.position = pos; t.rotation = rot; }
                else if (worldStays) { t.position = st.position; t.rotation = st.rotation; }
            }
            else if (placed) { t.localPosition = pos; t.localRotation = rot; }
            if (copy.activeInHierarchy) Engine.Activate(copy);
            return original is GameObject ? copy : (Object)map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(true, src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            if (!src.activeSelf) go.SetActiveQuiet(false);
            map[src] = go;
            foreach (Component c in src.components)
            {
                if (c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachClone(n);
                map[c] = n;
            }
            Transform st = src.transform, t = go.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            foreach (Transform child in st.children)
            {
                GameObject cc = CopyTree(child.gameObject, map);
                cc.transform.SetParent(t, false);
            }
            return go;
        }

        private static Object CloneAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy };
            CopyFields(original, copy, map, everything: true);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        internal static void CopyFields(object src, object dst, Dictionary<object, object> map, bool everything = false)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!everything && !Serialized(f)) continue;
                    if (f.IsInitOnly && !everything) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, everything));
                }
            }
        }

        private static bool Serialized(FieldInfo f) =>
            !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.FieldType.IsPointer && !typeof(Delegate).IsAssignableFrom(f.FieldType);

        private static object CopyValue(object v, Dictionary<object, object> map, bool asset)
        {
            if (v == null) return null;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType && !HasObjectFields(t)) return v;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, asset), i);
                return na;
            }
            if (v is IList list && t.IsGenericType)
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (object e in list) nl.Add(CopyValue(e, map, asset));
                return nl;
            }
            if (t.IsValueType)
            {
                object boxed = v;
                CopyFields(v, boxed, map, true);
                return boxed;
            }
            if (!t.IsSerializable) return asset ? v : null;
            object n = Activator.CreateInstance(t, true);
            map[v] = n;
            CopyFields(v, n, map, true);
            return n;
        }

        private static bool HasObjectFields(Type t) =>
            t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => !f.FieldType.IsValueType);
    }
}
