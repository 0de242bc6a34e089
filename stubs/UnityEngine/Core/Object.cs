// Engine stand-in (Unity): UnityEngine.Object with Unity's fake null, destruction and lookups.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0 }

    public class Object
    {
        static int s_nextId;
        internal readonly int _instanceId = System.Threading.Interlocked.Increment(ref s_nextId);
        internal bool _destroyed;
        string _name = "";

        public string name { get => StandInGetName(); set => StandInSetName(value); }
        internal virtual string StandInGetName() => _name;
        internal virtual void StandInSetName(string value) => _name = value ?? "";

        /// <summary>
        /// Equals is plain reference identity here, so a destroyed object's Equals(null) gives
        /// false, unlike Unity, whose Equals compares the way == does and counts a destroyed object
        /// as null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Engine.QueueDestroy(obj);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        // The stand-in loads no scenes, so nothing is ever unloaded by a scene change; only the mark is kept.
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (!ReferenceEquals(go, null)) go.transform.root.gameObject._dontDestroyOnLoad = true;
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var o in Find<T>()) return o;
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => new List<T>(Find<T>()).ToArray();

        // Objects on active GameObjects, in creation order (also the InstanceID order).
        static IEnumerable<T> Find<T>() where T : Object
        {
            foreach (var go in Engine.AllGameObjects())
            {
                if (go._destroyed || !go.activeInHierarchy) continue;
                if (go is T g) { yield return g; continue; }
                foreach (var c in go._components.ToArray())
                    if (c is T t && !c._destroyed) yield return t;
            }
        }
    }
}
