// Stand-in for Unity's Transform and RectTransform: real hierarchy and transform maths.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps parent links and ordered child lists in step through Link, and works out world
    /// position, rotation and scale on each read by walking up the parents, so moving a parent
    /// moves every descendant.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 position = this.position, scale = lossyScale; Quaternion rotation = this.rotation;
            bool was = gameObject.activeInHierarchy;
            Link(p);
            if (worldPositionStays)
            {
                this.position = position; this.rotation = rotation;
                Vector3 parentScale = p ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            if (!was && gameObject.activeInHierarchy) Lifecycle.Activate(gameObject);
            else if (was && !gameObject.activeInHierarchy) Lifecycle.Deactivate(gameObject);
        }
        internal void Link(Transform p)
        {
            if (parentTransform) parentTransform.children.Remove(this);
            parentTransform = p;
            if (p) p.children.Add(this);
        }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A transform with no parent gives 0 in this stub, unlike Unity, which gives its place
        /// among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform ? parentTransform.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            // A transform with no parent is left where it is in this stub, unlike Unity, which
            // reorders it among the scene's root objects.
            if (!parentTransform) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Mathf.Clamp(index, 0, parentTransform.children.Count), this);
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Matrix4x4 localToWorldMatrix => (parentTransform ? parentTransform.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        internal virtual void CopyFrom(Transform source)
        {
            localPosition = source.localPosition; localRotation = source.localRotation; localScale = source.localScale;
        }
    }

    /// <summary>A UI transform: anchoredPosition is the local x and y, the rect follows the anchors, pivot and size.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f), sizeDelta;
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, parent is RectTransform p ? p.rect.size : Vector2.zero);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        internal override void CopyFrom(Transform source)
        {
            base.CopyFrom(source);
            if (source is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta; }
        }
    }
}
