// Engine stand-in (Unity): GameObject (components, activation, scene, Find, CreatePrimitive).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Only Sphere and Cube exist here, with Unity's values; Unity also has Capsule, Cylinder,
    /// Plane and Quad.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cube = 3 }

    public sealed class GameObject : Object
    {
        internal Transform _transform;
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true, _activeInHierarchy = true, _dontDestroyOnLoad;
        internal int _sceneHandle;

        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is stored here, while Unity allows only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _sceneHandle = SceneManager.GetActiveScene().handle;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            _transform = (Transform)Activator.CreateInstance(rect ? typeof(RectTransform) : typeof(Transform), true);
            _transform._gameObject = this;
            _components.Add(_transform);
            Engine.Register(this);
            Engine.Attached(_transform);
            if (components != null)
                foreach (var t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeInHierarchy;
        public Scene scene => new Scene(_transform.root.gameObject._sceneHandle);

        public void SetActive(bool value)
        {
            if (_destroyed || _activeSelf == value) return;
            _activeSelf = value;
            UpdateActive();
        }

        // Recomputes activeInHierarchy after a SetActive/SetParent and sends Awake/OnEnable/OnDisable down the tree.
        internal void UpdateActive()
        {
            var p = _transform._parent;
            bool now = !_destroyed && _activeSelf && (p == null || p._gameObject._activeInHierarchy);
            if (now == _activeInHierarchy) return;
            _activeInHierarchy = now;
            foreach (var c in _components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb._destroyed) continue;
                if (now && !mb._awoken) Engine.Awake(mb);
                Engine.SyncLive(mb);
                if (!now) Engine.StopCoroutines(mb);
            }
            foreach (var ch in _transform._children.ToArray()) ch._gameObject.UpdateActive();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null) throw new ArgumentNullException(nameof(componentType));
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: " + componentType.FullName + " is not a concrete Component");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(_transform is RectTransform)) UseRectTransform();
                return componentType.IsInstanceOfType(_transform) ? _transform : null;
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var r in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (r != null && !r.IsAbstract && GetComponent(r) == null) AddComponent(r);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._gameObject = this;
            _components.Add(c);
            Engine.Attached(c);
            return c;
        }

        // Replaces the plain Transform by a RectTransform in place (same parent, sibling slot, children, local values).
        void UseRectTransform()
        {
            var old = _transform;
            var rt = (RectTransform)Activator.CreateInstance(typeof(RectTransform), true);
            rt._gameObject = this;
            rt._localPosition = old._localPosition;
            rt._localRotation = old._localRotation;
            rt._localScale = old._localScale;
            rt._parent = old._parent;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            foreach (var ch in old._children) { ch._parent = rt; rt._children.Add(ch); }
            old._children.Clear();
            _components[_components.IndexOf(old)] = rt;
            _transform = rt;
            try { old.OnStandInDestroyed(); } catch (Exception e) { Debug.LogException(e); }
            old._destroyed = true;
            Engine.Attached(rt);
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in _components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !_activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var ch in _transform._children)
            {
                var found = ch._gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }

        void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !_activeInHierarchy) return;
            foreach (var c in _components) if (c is T t) list.Add(t);
            foreach (var ch in _transform._children) ch._gameObject.CollectInChildren(list, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t._gameObject._activeInHierarchy) continue;
                var found = t._gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // Calls a message on every enabled (awake, active) MonoBehaviour of this object (Physics/ sends OnCollisionEnter).
        internal void SendStandInMessage(string method, object arg)
        {
            foreach (var c in _components.ToArray())
                if (c is MonoBehaviour mb && mb._live && !mb._destroyed) Engine.Send(mb, method, arg);
        }

        /// <summary>
        /// Matches the exact name only, while Unity's Find also treats a name containing '/' as a
        /// path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var go in Engine.AllGameObjects())
                if (!go._destroyed && go._activeInHierarchy && go.name == name) return go;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>().radius = 0.5f;
            return go;
        }
    }
}
