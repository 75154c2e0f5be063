// Stand-in for Unity's Transform, RectTransform and RectTransformUtility (plain: no rotation, world units are screen pixels).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal List<Transform> children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Vector3 m_LocalScale = Vector3.one;

        public Transform parent => m_Parent;
        public Transform root { get { var t = this; while (t.m_Parent is not null) t = t.m_Parent; return t; } }
        internal List<Transform> Siblings => m_Parent is not null ? m_Parent.children : root.gameObject.m_Scene.roots;
        internal string Path => m_Parent is null ? gameObject.name : m_Parent.Path + "/" + gameObject.name;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_Parent)) return;
            for (var t = parent; t is not null; t = t.m_Parent) if (t == this) return;
            Vector3 pos = position, scale = lossyScale;
            bool was = gameObject.activeInHierarchy;
            var scene = root.gameObject.m_Scene;
            Siblings.Remove(this);
            m_Parent = parent;
            if (parent is not null) parent.children.Add(this);
            else { gameObject.m_Scene = scene; scene.roots.Add(this); }
            if (worldPositionStays)
            {
                var ps = parent is not null ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
                position = pos;
            }
            if (was != gameObject.activeInHierarchy) EngineHost.TreeActive(gameObject, !was);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => Siblings.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            var s = Siblings;
            s.Remove(this);
            s.Insert(Math.Max(0, Math.Min(index, s.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t.m_Parent) if (t == parent) return true; return false; }

        // Direct children by name, or a path "a/b" below this transform; inactive ones included.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
                if (part.Length > 0 && (t = t.children.FirstOrDefault(c => c.gameObject.name == part)) == null) return null;
            return t;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal virtual Vector3 LocalPos { get => m_LocalPosition; set => m_LocalPosition = value; }
        internal virtual Vector3 WorldPos => m_Parent is null ? LocalPos : m_Parent.TransformPoint(LocalPos);
        internal virtual Vector3 WorldScale => m_Parent is null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 lossyScale => WorldScale;
        public Vector3 position
        {
            get => WorldPos;
            set => LocalPos = m_Parent is null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 o = WorldPos, s = WorldScale;
            return new Vector3(o.x + position.x * s.x, o.y + position.y * s.y, o.z + position.z * s.z);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 o = WorldPos, s = WorldScale;
            return new Vector3(Div(position.x - o.x, s.x), Div(position.y - o.y, s.y), Div(position.z - o.z, s.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // An enabled root canvas (not world space) is sized to the screen and centred on it.
        Canvas Driving
        {
            get
            {
                var c = gameObject.GetComponent<Canvas>();
                return c is not null && c.enabled && c.renderMode != RenderMode.WorldSpace && c.isRootCanvas ? c : null;
            }
        }

        public Rect rect
        {
            get
            {
                var c = Driving;
                if (c is not null)
                {
                    float f = c.scaleFactor;
                    return new Rect(-Screen.width / f / 2f, -Screen.height / f / 2f, Screen.width / f, Screen.height / f);
                }
                var size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentSize);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        Rect ParentRect => m_Parent is RectTransform p ? p.rect : default;
        Vector2 ParentSize => ParentRect.size;
        Vector2 AnchorRef
        {
            get
            {
                var pr = ParentRect;
                var a = new Vector2(Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
                return pr.min + Vector2.Scale(pr.size, a);
            }
        }

        internal override Vector3 LocalPos
        {
            get { var a = AnchorRef + anchoredPosition; return new Vector3(a.x, a.y, m_LocalPosition.z); }
            set { anchoredPosition = (Vector2)value - AnchorRef; m_LocalPosition.z = value.z; }
        }
        internal override Vector3 WorldPos => Driving != null ? new Vector3(Screen.width / 2f, Screen.height / 2f, 0f) : base.WorldPos;
        internal override Vector3 WorldScale
        {
            get { var c = Driving; return c != null ? Vector3.one * c.scaleFactor : base.WorldScale; }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var sd = sizeDelta;
            sd[i] = size - ParentSize[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = sd;
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    // Screen points equal world points: every canvas is treated as screen-space overlay, cameras are held only.
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Always reports success and ignores cam, whereas Unity, given a camera, projects the
            // point onto the rectangle's plane and returns false when the ray misses it.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p) && rect.rect.Contains(p);
    }
}
