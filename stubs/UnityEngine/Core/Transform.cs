// Engine stand-in (Unity): Transform (hierarchy, local and world TRS) and RectTransform's base declaration.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        protected Transform() { }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        // Diagonal of the world matrix with the world rotation taken out (Unity's approximation under skew).
        public Vector3 lossyScale
        {
            get
            {
                if (_parent == null) return _localScale;
                var inv = Quaternion.Inverse(rotation);
                return new Vector3((inv * TransformVector(Vector3.right)).x,
                                   (inv * TransformVector(Vector3.up)).y,
                                   (inv * TransformVector(Vector3.forward)).z);
            }
        }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Transform parent { get => _parent; set => SetParent(value, true); }

        public Transform root
        {
            get
            {
                var t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? v : _parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = _parent == null ? p : _parent.InverseTransformPoint(p);
            return DivideScale(Quaternion.Inverse(_localRotation) * (q - _localPosition), _localScale);
        }

        internal Vector3 TransformVector(Vector3 v)
        {
            var w = _localRotation * Vector3.Scale(_localScale, v);
            return _parent == null ? w : _parent.TransformVector(w);
        }

        static Vector3 DivideScale(Vector3 v, Vector3 s) =>
            new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent) return;
            for (var t = parent; t != null; t = t._parent)
                if (t == this) { Debug.LogError("SetParent: a transform cannot be parented under itself"); return; }
            var wp = position; var wr = rotation; var ws = lossyScale;
            int scene = root._gameObject._sceneHandle;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (parent == null) _gameObject._sceneHandle = scene;
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                _localScale = parent == null ? ws : DivideScale(ws, parent.lossyScale);
            }
            _gameObject.UpdateActive();
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index)
        {
            // Out-of-range indices raise ArgumentOutOfRangeException here, while Unity raises
            // UnityException with the same message, so catch blocks keyed to the exception type
            // behave differently.
            if (index < 0 || index >= _children.Count) throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            return _children[index];
        }

        // Direct children by name; "a/b" walks a path. Inactive children are found too.
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var ch in cur._children) if (ch.name == part) { next = ch; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetSiblingIndex(int index)
        {
            // Root transforms keep no sibling list here, so the call does nothing for them,
            // whereas Unity reorders root objects within their scene.
            if (_parent == null) return;
            var list = _parent._children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }
    }

    public partial class RectTransform : Transform { }
}
