// Stand-in for Unity's Transform and RectTransform: a parent/child tree with positions and
// scale (rotation is stored but not applied to child positions). Nothing is laid out or drawn.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal List<Transform> Children = new List<Transform>();
        private Transform _parent;
        /// <summary>A copy starts with no parent and no children; Instantiate places it and copies the children.</summary>
        protected override void OnCloned() { Children = new List<Transform>(); _parent = null; }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return _parent; } set { SetParent(value); } }
        public Transform root { get { return _parent == null ? this : _parent.root; } }
        public int childCount { get { return Children.Count; } }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }
        /// <summary>
        /// World rotation here is just localRotation; Unity combines it with every parent's
        /// rotation, so the two differ under a rotated parent. The same holds for forward.
        /// </summary>
        public Quaternion rotation { get { return localRotation; } set { localRotation = value; } }
        public Vector3 lossyScale
        {
            get { Vector3 p = _parent == null ? Vector3.one : _parent.lossyScale; return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z); }
        }
        public Vector3 forward { get { return localRotation * Vector3.forward; } }

        /// <summary>
        /// Applies only the accumulated scale and the parent chain's offset, not rotation, unlike
        /// Unity; with a parent at (10,0,0) scaled 2, local (1,1,0) gives (12,2,0).
        /// </summary>
        public Vector3 TransformPoint(Vector3 local)
        {
            Vector3 s = lossyScale;
            return position + new Vector3(local.x * s.x, local.y * s.y, local.z * s.z);
        }
        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 s = lossyScale, d = world - position;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            if (_parent != null) _parent.Children.Remove(this);
            _parent = p;
            if (p != null) p.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform GetChild(int index) { return Children[index]; }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.Children.Find(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public int GetSiblingIndex() { return _parent == null ? 0 : _parent.Children.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(System.Math.Max(0, System.Math.Min(index, _parent.Children.Count)), this);
        }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() { return Children.ToArray().GetEnumerator(); }
    }

    public partial class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get { return new Vector2(localPosition.x, localPosition.y); } set { localPosition = new Vector3(value.x, value.y, localPosition.z); } }
        /// <summary>
        /// offsetMin and offsetMax are plain stored values here; in Unity they are derived from
        /// anchors, anchoredPosition and sizeDelta, and setting them changes those.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        public Rect rect { get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); } }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            bool horizontal = edge == Edge.Left || edge == Edge.Right;
            SetSizeWithCurrentAnchors(horizontal ? Axis.Horizontal : Axis.Vertical, size);
            Vector2 p = anchoredPosition;
            float at = inset + size * (horizontal ? pivot.x : pivot.y);
            anchoredPosition = horizontal ? new Vector2(edge == Edge.Left ? at : -at, p.y) : new Vector2(p.x, edge == Edge.Bottom ? at : -at);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f); corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f); corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
    }
}
