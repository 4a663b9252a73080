// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour (UnityEngine.CoreModule): object lifetime,
// the destroyed-is-null test, components, activation, Instantiate (hierarchy copy with reference remapping).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public partial class Object
    {
        internal static readonly List<Object> s_live = new List<Object>();
        static int s_nextId = 1;
        internal bool m_alive, m_dying;
        int m_id;
        string m_name = "";
        public HideFlags hideFlags { get; set; }

        public Object() { if (!(this is Component)) Register(); }
        internal void Register() { if (m_alive) return; m_alive = true; m_id = s_nextId++; s_live.Add(this); }
        static int s_dead;
        internal static IEnumerable<Object> Live => s_live.Where(o => o.m_alive);
        internal void Unregister()
        {
            if (!m_alive) return; m_alive = false;
            if (++s_dead > 1024 && s_dead * 2 > s_live.Count) { s_live.RemoveAll(o => !o.m_alive); s_dead = 0; }
        }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() { return m_id; }
        public override string ToString() { return IsNull(this) ? "null" : name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object other) { return other is Object o ? this == o : (other == null && IsNull(this)); }
        public override int GetHashCode() { return base.GetHashCode(); }

        static bool IsNull(Object o) { return (object)o == null || !o.m_alive; }
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t) { if (IsNull(obj)) return; EngineLoop.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { DestroyNow(obj); }
        /// <summary>
        /// allowDestroyingAssets is ignored, so the object is destroyed either way; Unity refuses
        /// to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { DestroyNow(obj); }
        /// <summary>
        /// Does nothing in this stub; Unity moves the object to a scene that is kept when other
        /// scenes load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component c) c.DestroyComponent();
            else obj.Unregister();
        }

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { return FindObjectsOfType<T>(includeInactive).FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType<T>(false); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return (T[])FindObjectsOfType(typeof(T), includeInactive); }
        /// <summary>
        /// sortMode is ignored here, so results come in registration order; Unity sorts them by
        /// instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return FindObjectsOfType<T>(false); }
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object { return FindObjectsOfType<T>(inactive == FindObjectsInactive.Include); }
        public static Object FindObjectOfType(Type type) { return FindObjectsOfType(type, false).Cast<Object>().FirstOrDefault(); }
        public static Object[] FindObjectsOfType(Type type) { return (Object[])FindObjectsOfType(type, false); }
        internal static Array FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = Live.Where(o => type.IsInstanceOfType(o) && !o.m_dying && !InAsset(o) && (includeInactive || Active(o))).ToList();
            var arr = Array.CreateInstance(type, found.Count);
            for (int i = 0; i < found.Count; i++) arr.SetValue(found[i], i);
            return arr;
        }
        internal static bool InAsset(Object o) { return o.m_asset || o is Component c && c.gameObject != null && c.transform.root.gameObject.m_asset || o is GameObject g && g.transform.root.gameObject.m_asset; }
        static bool Active(Object o)
        {
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);
            return true;
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiate((Object)original, parent, worldPositionStays); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiate((Object)original, position, rotation); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Instantiate((Object)original, position, rotation, parent); }
        public static Object Instantiate(Object original) { return Cloner.Clone(original, null, false, null, null); }
        public static Object Instantiate(Object original, Transform parent) { return Cloner.Clone(original, parent, false, null, null); }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) { return Cloner.Clone(original, parent, instantiateInWorldSpace, null, null); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Cloner.Clone(original, null, true, position, rotation); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) { return Cloner.Clone(original, parent, true, position, rotation); }
    }

    public partial class GameObject
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        bool m_activeSelf = true;
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored here; Unity rejects setting a tag that is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Always the default Scene value in this stub; Unity returns the scene the object belongs
        /// to.
        /// </summary>
        public SceneManagement.Scene scene => default;
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, (Type[])null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var tt = components?.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            m_transform = (Transform)Activator.CreateInstance(tt, true);
            Attach(m_transform);
            if (components != null) foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, Transform t) { this.name = name; m_transform = t; Attach(t); }

        internal void Attach(Component c) { c.m_gameObject = this; c.Register(); m_components.Add(c); }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_alive && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            var before = ActiveStates();
            m_activeSelf = value;
            ApplyActivation(before);
        }
        internal List<KeyValuePair<GameObject, bool>> ActiveStates()
        {
            var list = new List<KeyValuePair<GameObject, bool>>();
            foreach (var t in m_transform.SelfAndDescendants()) list.Add(new KeyValuePair<GameObject, bool>(t.gameObject, t.gameObject.activeInHierarchy));
            return list;
        }
        internal static void ApplyActivation(List<KeyValuePair<GameObject, bool>> before)
        {
            foreach (var kv in before)
            {
                var go = kv.Key; bool now = go.activeInHierarchy;
                if (now == kv.Value || !go.m_alive) continue;
                foreach (var c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_alive) { if (now) mb.Activate(); else mb.Deactivate(); }
            }
        }

        /// <summary>
        /// A plain string comparison here; Unity reports an error when the tag is not defined.
        /// </summary>
        public bool CompareTag(string tag) { return this.tag == tag; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (m_transform.GetType() == componentType) return null;
                var nt = (Transform)Activator.CreateInstance(componentType, true);
                nt.TakeOver(m_transform);
                m_components[m_components.IndexOf(m_transform)] = nt;
                m_transform.Unregister();
                m_transform = nt; nt.m_gameObject = this; nt.Register();
                return nt;
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activate();
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { foreach (var c in m_components) if (c.m_alive && type.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in m_components) if (c.m_alive && c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() { return Collect<T>(false, false, false).ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(Collect<T>(false, false, false)); }
        public Component[] GetComponents(Type type) { return Collect(type, false, false, false).ToArray(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return Collect<T>(true, false, includeInactive).FirstOrDefault(); }
        public Component GetComponentInChildren(Type type) { return Collect(type, true, false, false).FirstOrDefault(); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return Collect(type, true, false, includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Collect<T>(true, false, includeInactive).ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Collect<T>(true, false, includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return Collect(type, true, false, includeInactive).ToArray(); }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return Collect<T>(false, true, includeInactive).FirstOrDefault(); }
        public Component GetComponentInParent(Type type) { return Collect(type, false, true, false).FirstOrDefault(); }
        public Component GetComponentInParent(Type type, bool includeInactive) { return Collect(type, false, true, includeInactive).FirstOrDefault(); }

        IEnumerable<T> Collect<T>(bool children, bool parents, bool inactive) { return Collect(typeof(T), children, parents, inactive).Cast<T>(); }
        internal IEnumerable<Component> Collect(Type type, bool children, bool parents, bool inactive)
        {
            IEnumerable<Transform> scope = children ? m_transform.SelfAndDescendants() : parents ? m_transform.SelfAndAncestors() : new[] { m_transform };
            foreach (var t in scope)
            {
                if ((children || parents) && !inactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.m_components.ToArray()) if (c.m_alive && type.IsInstanceOfType(c)) yield return c;
            }
        }

        /// <summary>
        /// options is ignored, so a missing receiver goes unreported; with RequireReceiver, Unity
        /// logs an error when no component has the method.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in m_components.ToArray()) if (c is MonoBehaviour mb) mb.CallByName(methodName, value);
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var t in m_transform.SelfAndDescendants().ToList()) if (t.gameObject.activeInHierarchy) t.gameObject.SendMessage(methodName, parameter, options);
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                var path = name.TrimStart('/'); int i = path.IndexOf('/');
                string head = i < 0 ? path : path.Substring(0, i);
                foreach (var root in Live.OfType<GameObject>().Where(g => g.transform.parent == null && g.name == head && g.activeInHierarchy && !g.m_asset).ToList())
                {
                    var t = i < 0 ? root.transform : root.transform.Find(path.Substring(i + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && !g.m_dying && g.activeInHierarchy && !InAsset(g));
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh created here is empty apart from its name; Unity assigns its built-in mesh
            // for the primitive.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        internal void DestroyHierarchy()
        {
            if (!m_alive) return;
            var all = m_transform.SelfAndDescendants().ToList();
            bool wasActive = activeInHierarchy;
            foreach (var t in all)
                foreach (var c in t.gameObject.m_components.ToArray())
                    if (c is MonoBehaviour mb) mb.Teardown();
            m_transform.SetParent(null, false);
            foreach (var t in all)
            {
                foreach (var c in t.gameObject.m_components.ToArray()) c.Unregister();
                t.gameObject.Unregister();
            }
        }
    }

    public partial class Component
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) { return m_gameObject.CompareTag(tag); }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public Component GetComponent(string type) { return m_gameObject.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return m_gameObject.TryGetComponent(out component); }
        public bool TryGetComponent(Type type, out Component component) { return m_gameObject.TryGetComponent(type, out component); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { m_gameObject.GetComponents(results); }
        public Component[] GetComponents(Type type) { return m_gameObject.GetComponents(type); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type) { return m_gameObject.GetComponentInChildren(type); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return m_gameObject.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(List<T> results) { m_gameObject.GetComponentsInChildren(results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { m_gameObject.GetComponentsInChildren(includeInactive, results); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return m_gameObject.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_gameObject.GetComponentInParent<T>(includeInactive); }
        public Component GetComponentInParent(Type type) { return m_gameObject.GetComponentInParent(type); }

        internal void DestroyComponent()
        {
            if (this is Transform) { Debug.LogError("Can't destroy Transform component"); return; }
            if (this is MonoBehaviour mb) mb.Teardown();
            m_gameObject?.m_components.Remove(this);
            Unregister();
        }
    }

    public partial class Behaviour
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && m_alive && gameObject.activeInHierarchy) mb.EnabledChanged(value);
            }
        }
        public bool isActiveAndEnabled => m_alive && m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    // How Instantiate copies: new GameObjects/Transforms; components' serializable fields copied (lists/arrays and
    // plain classes copied, not shared); references into the copied hierarchy pointed at the copy.
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)CloneValue(original, null, 0, true);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CopyGo(srcGo.transform, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var kv in map.ToList())
                if (kv.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)kv.Value, map);
            var rt = root.transform;
            if (pos.HasValue) { rt.SetParent(parent, false); rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent != null)
            {
                if (worldStays) { rt.SetParent(parent, true); }
                else rt.SetParent(parent, false);
            }
            else { rt.localPosition = srcGo.transform.position; rt.localRotation = srcGo.transform.rotation; }
            foreach (var t in rt.SelfAndDescendants().ToList())
                if (t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.m_components.ToArray()) if (c is MonoBehaviour mb && mb.m_alive) mb.Activate();
            return original is GameObject ? (Object)root : (Object)map[original];
        }

        static GameObject CopyGo(Transform src, Dictionary<object, object> map)
        {
            var t = (Transform)Activator.CreateInstance(src.GetType(), true);
            t.CopyLocal(src);
            var sg = src.gameObject;
            var go = new GameObject(sg.name, t) { layer = sg.layer, tag = sg.tag, hideFlags = sg.hideFlags };
            go.SetActiveRaw(sg.activeSelf);
            map[sg] = go; map[src] = t;
            foreach (var c in sg.m_components)
            {
                if (c is Transform || !c.m_alive) continue;
                Component nc;
                try { nc = (Component)Activator.CreateInstance(c.GetType(), true); }
                catch { nc = (Component)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(c.GetType()); }
                go.Attach(nc);
                map[c] = nc;
            }
            foreach (Transform ch in src.m_children.ToArray()) CopyGo(ch, map).transform.SetParent(t, false);
            return go;
        }

        static readonly Dictionary<(Type, bool), FieldInfo[]> s_fields = new Dictionary<(Type, bool), FieldInfo[]>();
        static FieldInfo[] Fields(Type type, bool all)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue((type, all), out var f)) return f;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
                {
                    bool engine = t.Assembly == typeof(Object).Assembly;
                    foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (fi.IsNotSerialized || fi.IsInitOnly && !engine) continue;
                        if (all || engine || fi.IsPublic || fi.IsDefined(typeof(SerializeField), true)) list.Add(fi);
                    }
                }
                return s_fields[(type, all)] = list.ToArray();
            }
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).enabled = sb.enabled;
            foreach (var fi in Fields(src.GetType(), false))
            {
                var v = fi.GetValue(src);
                if (v == null) { fi.SetValue(dst, null); continue; }
                var nv = CloneValue(v, map, 1, false);
                if (nv == Skip && fi.DeclaringType.Assembly == typeof(Object).Assembly) nv = CopyCollection(v);
                if (nv != Skip) fi.SetValue(dst, nv);
            }
        }

        static readonly object Skip = new object();
        static object CloneValue(object v, Dictionary<object, object> map, int depth, bool top)
        {
            if (v == null) return null;
            var type = v.GetType();
            if (!top && v is Object o) return map != null && map.TryGetValue(o, out var m) ? m : o;
            if (type.IsPrimitive || type.IsEnum || v is string || type.IsValueType) return v;
            if (depth > 10) return null;
            if (map == null) map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (!top && map.TryGetValue(v, out var done)) return done;
            if (v is Array arr)
            {
                var na = (Array)arr.Clone(); map[v] = na;
                if (!type.GetElementType().IsValueType) for (int i = 0; i < na.Length; i++) na.SetValue(CloneValue(arr.GetValue(i), map, depth + 1, false), i);
                return na;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(type); map[v] = nl;
                foreach (var e in (IList)v) nl.Add(CloneValue(e, map, depth + 1, false));
                return nl;
            }
            if (!top && (type.Namespace ?? "").StartsWith("System")) return Skip;
            if (typeof(Delegate).IsAssignableFrom(type)) return Skip;
            object copy;
            if (top) { copy = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type); ((Object)copy).Register(); }
            else
            {
                try { copy = Activator.CreateInstance(type, true); } catch { copy = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type); }
            }
            map[v] = copy;
            foreach (var fi in Fields(type, false).Concat(top ? Fields(type, true) : Enumerable.Empty<FieldInfo>()).Distinct())
            {
                var fv = fi.GetValue(v);
                var nv = CloneValue(fv, map, depth + 1, false);
                if (nv != Skip) fi.SetValue(copy, nv);
                else if (top) fi.SetValue(copy, CopyCollection(fv));
            }
            if (top) { var ob = (Object)v; ((Object)copy).hideFlags = ob.hideFlags; }
            return copy;
        }

        static object CopyCollection(object v)
        {
            var t = v.GetType();
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>))) try { return Activator.CreateInstance(t, v); } catch { }
            return v;
        }

        sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }

    public partial class GameObject { internal void SetActiveRaw(bool v) { m_activeSelf = v; } }
}
