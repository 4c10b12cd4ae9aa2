// Stand-in for Unity's Transform (plain: real local/world position, rotation and scale math, no rendering).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;
        private Transform m_parent;
        private readonly List<Transform> m_children = new List<Transform>();

        internal List<Transform> Children() => new List<Transform>(m_children);
        internal void CopyLocal(Transform other)
        {
            m_localPosition = other.m_localPosition;
            m_localRotation = other.m_localRotation;
            m_localScale = other.m_localScale;
        }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value.normalized; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent ? m_parent.TransformPoint(m_localPosition) : m_localPosition;
            set => m_localPosition = m_parent ? m_parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => m_parent ? m_parent.rotation * m_localRotation : m_localRotation;
            set => m_localRotation = (m_parent ? Quaternion.Inverse(m_parent.rotation) * value : value).normalized;
        }
        /// <summary>
        /// The local scales are multiplied down the chain component by component, and parent
        /// rotations are ignored. Unity derives this value from the world matrix, so the two differ
        /// under a rotated parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => m_parent ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent ? m_parent.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRotation = m_localRotation * q;
            else rotation = q * rotation;
        }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent ? m_parent.root : this;
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.m_parent) if (t == parent) return true;
            return false;
        }
        public Transform Find(string n)
        {
            var current = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in current.m_children) if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }
        public IEnumerator GetEnumerator() => Children().GetEnumerator();

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent) return;
            var go = gameObject;
            bool before = go.activeInHierarchy;
            AttachTo(parent, worldPositionStays);
            if (!before && go.activeInHierarchy) Engine.Activate(go);
            else if (before && !go.activeInHierarchy) Engine.Deactivate(go);
        }

        internal void AttachTo(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (m_parent) m_parent.m_children.Remove(this);
            else Engine.RemoveRoot(gameObject);
            m_parent = parent ? parent : null;
            if (m_parent) m_parent.m_children.Add(this);
            else Engine.AddRoot(gameObject);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var parentScale = m_parent ? m_parent.lossyScale : Vector3.one;
            m_localScale = new Vector3(Div(scale.x, parentScale.x), Div(scale.y, parentScale.y), Div(scale.z, parentScale.z));
        }

        internal void Detach()
        {
            if (m_parent) m_parent.m_children.Remove(this);
            else Engine.RemoveRoot(gameObject);
        }

        private static float Div(float a, float b) => Mathf.Abs(b) < 1e-8f ? a : a / b;
    }

    /// <summary>
    /// Only Self is declared. Unity also has World = 0, which here exists only as (Space)0 and then
    /// takes Rotate's world-space branch.
    /// </summary>
    public enum Space { Self = 1 }
}
