// Engine stand-in (Unity): Component, Behaviour and MonoBehaviour.
using System.Collections;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        /// <summary>
        /// With no GameObject, transform is null here; in Unity every component always belongs to a
        /// GameObject.
        /// </summary>
        public Transform transform => _gameObject?._transform;

        internal override string StandInGetName() => _gameObject != null ? _gameObject.name : base.StandInGetName();
        internal override void StandInSetName(string value)
        {
            if (_gameObject != null) _gameObject.name = value; else base.StandInSetName(value);
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);

        // Right after the component is added to its GameObject (before Awake).
        internal virtual void OnStandInAttached() { }
        // When the component or its GameObject is destroyed.
        internal virtual void OnStandInDestroyed() { }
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
                StandInEnabledChanged();
            }
        }

        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject._activeInHierarchy;

        internal virtual void StandInEnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        // _awoken: Awake ran; _started: Start ran; _live: OnEnable was sent (awake, enabled, active, not destroyed).
        internal bool _awoken, _started, _live;

        internal override void StandInEnabledChanged() => Engine.SyncLive(this);

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);

        public void StopAllCoroutines() => Engine.StopCoroutines(this);
    }
}
