// Plain stand-in of Unity's object lifecycle (UnityEngine): objects with Unity's null rule,
// GameObjects, components, transforms, behaviours and their messages, coroutines, and Host, a
// stand-in-only frame step that the host program calls. No rendering and no real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Runs a small object model in one process: GameObjects, awoken behaviours and other assets
    /// are kept in static lists, behaviours get their messages by reflection when Host.Step sends
    /// them, and destroys are queued until the end of a step. Only Awake, FixedUpdate, Update,
    /// LateUpdate, OnGUI and OnDestroy are ever sent; unlike Unity there is no Start, OnEnable or
    /// OnDisable, and setting enabled or calling SetActive(false) sends nothing.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public class Object
    {
        string m_name = "";
        internal bool m_destroyed;
        internal bool m_keep;
        public HideFlags hideFlags;

        // Assets (textures, fonts, materials ...) are kept for Resources.FindObjectsOfTypeAll.
        internal static readonly List<Object> s_assets = new List<Object>();

        public Object()
        {
            if (!(this is GameObject) && !(this is Component)) s_assets.Add(this);
        }

        public virtual string name { get { return m_name; } set { m_name = value; } }

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.m_destroyed;
            bool bn = ReferenceEquals(b, null) || b.m_destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name; }

        /// <summary>
        /// Only a GameObject can be copied here; Unity also accepts a component, returning the one
        /// on the copy, or a ScriptableObject, but this cast throws for them.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject copy = GameObject.Copy((GameObject)(Object)original, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.AwakeTree();
            return (T)(Object)copy;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject go = (GameObject)(Object)original;
            GameObject copy = GameObject.Copy(go, parent);
            if (worldPositionStays)
            {
                copy.transform.position = go.transform.position;
                copy.transform.rotation = go.transform.rotation;
            }
            copy.AwakeTree();
            return (T)(Object)copy;
        }

        // Destroyed at the end of the frame, or after t seconds.
        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            Host.s_destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            GameObject go = obj as GameObject;
            if (go != null) { go.DestroyTree(); return; }
            Component c = obj as Component;
            if (c != null) { c.Remove(); return; }
            obj.m_destroyed = true;
        }

        // Kept when the host loads a new scene.
        public static void DontDestroyOnLoad(Object obj)
        {
            // The object's root is kept even when a child is passed; Unity keeps only root objects
            // and warns, keeping nothing, when given a child.
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_keep = true;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public static class Resources
    {
        /// <summary>
        /// Only objects that are neither GameObjects nor components are searched, so asking for
        /// GameObjects or components finds nothing here; Unity's call also returns those, prefabs
        /// included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in Object.s_assets)
                if (o is T t && o) found.Add(t);
            return found.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        bool m_activeSelf = true;
        public int layer;

        internal static readonly List<GameObject> s_all = new List<GameObject>();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            s_all.Add(this);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject.m_activeSelf) return false;
                return !m_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            m_activeSelf = value;
            if (activeInHierarchy) AwakeTree();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.m_gameObject = this;
            m_components.Add(c);
            c.OnAdded();
            if (activeInHierarchy) c.TryAwake();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T t && !c.m_destroyed) return t;
            return default(T);
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(list, includeInactive);
            return list.Count > 0 ? list[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(result, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components)
                if (c is T t && !c.m_destroyed) list.Add(t);
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.Collect(list, includeInactive);
        }

        // Awake for every component of this tree that is now active and has not had it.
        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray())
                if (!c.m_destroyed) c.TryAwake();
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.AwakeTree();
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.DestroyTree();
            foreach (Component c in m_components.ToArray())
                if (!(c is Transform)) c.Remove();
            transform.SetParent(null, false);
            m_destroyed = true;
            s_all.Remove(this);
        }

        // A copy of the tree: new objects, a shallow copy of each component.
        internal static GameObject Copy(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name + "(Clone)");
            copy.m_activeSelf = false;
            copy.layer = original.layer;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component c in original.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                // References inside the clone still point at the original's objects and share its
                // lists and arrays; Unity copies serialized fields and points references within
                // the copied tree at the new objects.
                Component cc = c.CloneFor(copy);
                copy.m_components.Add(cc);
                cc.OnCopied();
            }
            foreach (Transform child in original.transform.m_children)
            {
                GameObject cc = Copy(child.gameObject, copy.transform);
                cc.name = child.gameObject.name;
            }
            copy.m_activeSelf = original.m_activeSelf;
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }

        internal virtual void OnAdded() { }
        internal virtual void OnCopied() { OnAdded(); }

        internal virtual Component CloneFor(GameObject go)
        {
            Component c = (Component)MemberwiseClone();
            c.m_gameObject = go;
            c.m_awoken = false;
            return c;
        }

        internal virtual void TryAwake() { m_awoken = true; }

        internal virtual void Remove()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !m_destroyed && gameObject.activeInHierarchy;
    }

    public class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal float m_resumeAt;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        static readonly Dictionary<string, MethodInfo> s_messages = new Dictionary<string, MethodInfo>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { m_owner = this, m_routine = routine };
            if (Host.Advance(c)) Host.s_coroutines.Add(c);
            return c;
        }

        internal override void TryAwake()
        {
            if (m_awoken) return;
            m_awoken = true;
            s_live.Add(this);
            SendMessage("Awake");
        }

        internal override void Remove()
        {
            if (m_destroyed) return;
            if (m_awoken) SendMessage("OnDestroy");
            s_live.Remove(this);
            base.Remove();
        }

        // The message is found by name, private ones and base classes included.
        internal void SendMessage(string message)
        {
            Type type = GetType();
            string key = type.FullName + ":" + message;
            MethodInfo m;
            if (!s_messages.TryGetValue(key, out m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int i) { return m_children[i]; }

        Vector3 ParentScale => m_parent != null ? m_parent.lossyScale : Vector3.one;
        public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, localScale) : localScale;

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.position + m_parent.rotation * Vector3.Scale(m_parent.lossyScale, localPosition); }
            set
            {
                if (m_parent == null) { localPosition = value; return; }
                Vector3 s = m_parent.lossyScale;
                Vector3 p = Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
                localPosition = new Vector3(Div(p.x, s.x), Div(p.y, s.y), Div(p.z, s.z));
            }
        }

        static float Div(float a, float b) { return Math.Abs(b) > 1e-6f ? a / b : 0f; }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value.x, value.y, value.z); } }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 InverseTransformDirection(Vector3 dir) { return Quaternion.Inverse(rotation) * dir; }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (gameObject.activeInHierarchy) gameObject.AwakeTree();
        }

        /// <summary>
        /// Matches a direct child's name only; Unity's Find also takes a path such as a/b through
        /// deeper children.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (Transform c in m_children)
                if (c.gameObject.name == n) return c;
            return null;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == p) return true;
            return false;
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
        public static float unscaledTime;
    }

    public static class Debug
    {
        public static void LogException(Exception e) { System.Console.WriteLine("[Unity] exception: " + e); }
    }

    /// <summary>
    /// Stand-in only: the frame step that the host (the example or a test) calls. Per step:
    /// FixedUpdate, rigidbodies, Update, coroutines, LateUpdate, OnGUI, then timed destroys.
    /// </summary>
    public static class Host
    {
        internal static readonly List<KeyValuePair<Object, float>> s_destroyQueue = new List<KeyValuePair<Object, float>>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Input.BeginFrame();
            // FixedUpdate runs exactly once per step, whatever dt is; Unity runs it zero or more
            // times a frame at a fixed timestep.
            Send("FixedUpdate");
            Rigidbody.StepAll(dt);
            Send("Update");
            foreach (Coroutine c in s_coroutines.ToArray())
                if (Time.time >= c.m_resumeAt && !Advance(c)) s_coroutines.Remove(c);
            Send("LateUpdate");
            GUI.BeginPass();
            Send("OnGUI");
            GUI.EndPass();
            DestroyDue();
        }

        static void Send(string message)
        {
            foreach (MonoBehaviour b in MonoBehaviour.s_live.ToArray())
                if (b.isActiveAndEnabled) b.SendMessage(message);
        }

        // Runs a coroutine to its next wait; false when it has ended.
        internal static bool Advance(Coroutine c)
        {
            // A coroutine stops only when its owner is destroyed; Unity also stops it when the
            // object is deactivated.
            if (c.m_owner == null || !c.m_routine.MoveNext()) return false;
            // Any yield other than WaitForSeconds, such as a nested coroutine or
            // WaitForEndOfFrame, waits only until the next step; Unity waits for a nested
            // coroutine to finish.
            WaitForSeconds w = c.m_routine.Current as WaitForSeconds;
            c.m_resumeAt = Time.time + (w != null ? w.m_seconds : 0f);
            return true;
        }

        static void DestroyDue()
        {
            foreach (KeyValuePair<Object, float> e in s_destroyQueue.ToArray())
            {
                if (e.Value > Time.time) continue;
                s_destroyQueue.Remove(e);
                Object.DestroyImmediate(e.Key);
            }
        }

        /// <summary>A new scene: every object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void ClearScene()
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
                if (go && go.transform.parent == null && !go.m_keep) go.DestroyTree();
            s_destroyQueue.Clear();
        }

        /// <summary>The live root objects, for the host to show.</summary>
        public static List<GameObject> Roots()
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (GameObject go in GameObject.s_all)
                if (go.transform.parent == null && !go.m_keep) roots.Add(go);
            return roots;
        }
    }
}
