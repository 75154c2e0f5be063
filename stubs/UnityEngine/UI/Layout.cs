// Stand-in for Unity's UI layout: LayoutElement, horizontal/vertical groups and ContentSizeFitter, computed as Unity does.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Only minWidth and the two preferred sizes exist here; Unity's LayoutElement also has
    /// minHeight, flexibleWidth, flexibleHeight and layoutPriority, so in this stub Sizes always
    /// reports min height and both flexible sizes as unset (-1) and always gives an element
    /// priority 1, which is Unity's default.
    /// </summary>
    public class LayoutElement : UIBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { if (layoutRoot != null) Layout.Apply(layoutRoot); }
    }

    // Runs each frame after LateUpdate and on demand: sizes are set horizontally first, then vertically.
    internal static class Layout
    {
        internal static void RebuildAll()
        {
            foreach (var s in SceneData.Ordered)
                foreach (var r in s.roots.ToArray())
                    if (r is RectTransform rt && r.gameObject.activeInHierarchy) Apply(rt);
                    else if (r.gameObject.activeInHierarchy) foreach (var c in r.gameObject.GetComponentsInChildren<Canvas>()) if (c.isRootCanvas) Apply((RectTransform)c.transform);
        }

        internal static void Apply(RectTransform root) { Set(root, 0); Set(root, 1); }

        static void Set(RectTransform rt, int axis)
        {
            ContentSizeFitter fit = null;
            HorizontalOrVerticalLayoutGroup lg = null;
            foreach (var c in rt.gameObject.comps)
                if (c is ContentSizeFitter f && f.enabled) fit = f;
                else if (c is HorizontalOrVerticalLayoutGroup l && l.enabled) lg = l;
            var mode = fit is null ? ContentSizeFitter.FitMode.Unconstrained : axis == 0 ? fit.horizontalFit : fit.verticalFit;
            if (mode != ContentSizeFitter.FitMode.Unconstrained)
                rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, Sizes(rt, axis)[mode == ContentSizeFitter.FitMode.MinSize ? 0 : 1]);
            if (lg is not null) Arrange(lg, rt, axis);
            foreach (var c in rt.children.ToArray())
                if (c is RectTransform crt && c.gameObject.activeSelf) Set(crt, axis);
        }

        static List<RectTransform> Kids(RectTransform rt)
        {
            var kids = new List<RectTransform>();
            foreach (var c in rt.children)
                if (c is RectTransform crt && c.gameObject.activeSelf && !c.gameObject.comps.Any(e => e is LayoutElement le && le.enabled && le.ignoreLayout)) kids.Add(crt);
            return kids;
        }

        // Min, preferred and flexible size on an axis by LayoutUtility's rules: highest priority wins, then the largest value.
        static float[] Sizes(RectTransform rt, int axis)
        {
            var r = new float[3];
            var prio = new[] { int.MinValue, int.MinValue, int.MinValue };
            foreach (var c in rt.gameObject.comps)
            {
                if (!(c is Behaviour b) || !b.enabled) continue;
                float[] v; int p = 0;
                switch (c)
                {
                    case LayoutElement e:
                        if (e.ignoreLayout) continue;
                        p = 1;
                        v = axis == 0 ? new[] { e.minWidth, e.preferredWidth, -1f } : new[] { -1f, e.preferredHeight, -1f };
                        break;
                    case HorizontalOrVerticalLayoutGroup lg: v = Calc(lg, Kids(rt), axis); break;
                    case Text t: v = new[] { 0f, axis == 0 ? t.preferredWidth : t.preferredHeight, -1f }; break;
                    case TMPro.TMP_Text t: v = new[] { 0f, axis == 0 ? t.preferredWidth : t.preferredHeight, -1f }; break;
                    case Image i: v = new[] { 0f, i.Preferred(axis), -1f }; break;
                    default: continue;
                }
                for (int k = 0; k < 3; k++)
                    if (v[k] >= 0f && (p > prio[k] || p == prio[k] && v[k] > r[k])) { r[k] = v[k]; prio[k] = p; }
            }
            r[1] = Mathf.Max(r[1], r[0]);
            return r;
        }

        static float[] ChildSizes(HorizontalOrVerticalLayoutGroup lg, RectTransform c, int axis)
        {
            var s = (axis == 0 ? lg.childControlWidth : lg.childControlHeight) ? Sizes(c, axis) : new[] { c.sizeDelta[axis], c.sizeDelta[axis], 0f };
            if (axis == 0 ? lg.childForceExpandWidth : lg.childForceExpandHeight) s[2] = Mathf.Max(s[2], 1f);
            return s;
        }

        static bool Cross(HorizontalOrVerticalLayoutGroup lg, int axis) => lg is VerticalLayoutGroup ^ axis == 1;

        // The group's own min, preferred and flexible size on an axis.
        static float[] Calc(HorizontalOrVerticalLayoutGroup lg, List<RectTransform> kids, int axis)
        {
            float pad = axis == 0 ? lg.padding.horizontal : lg.padding.vertical, min = pad, pref = pad, flex = 0f;
            bool cross = Cross(lg, axis);
            foreach (var c in kids)
            {
                var s = ChildSizes(lg, c, axis);
                if (cross) { min = Mathf.Max(s[0] + pad, min); pref = Mathf.Max(s[1] + pad, pref); flex = Mathf.Max(s[2], flex); }
                else { min += s[0] + lg.spacing; pref += s[1] + lg.spacing; flex += s[2]; }
            }
            if (!cross && kids.Count > 0) { min -= lg.spacing; pref -= lg.spacing; }
            return new[] { min, Mathf.Max(min, pref), flex };
        }

        static void Arrange(HorizontalOrVerticalLayoutGroup lg, RectTransform rt, int axis)
        {
            float size = rt.rect.size[axis], pad = axis == 0 ? lg.padding.horizontal : lg.padding.vertical;
            float first = axis == 0 ? lg.padding.left : lg.padding.top;
            bool control = axis == 0 ? lg.childControlWidth : lg.childControlHeight;
            float align = axis == 0 ? (int)lg.childAlignment % 3 * 0.5f : (int)lg.childAlignment / 3 * 0.5f;
            var kids = Kids(rt);
            var sizes = kids.Select(c => ChildSizes(lg, c, axis)).ToList();
            if (Cross(lg, axis))
            {
                for (int i = 0; i < kids.Count; i++)
                {
                    var s = sizes[i];
                    float need = Mathf.Clamp(size - pad, s[0], s[2] > 0f ? size : s[1]);
                    float start = first + (size - need - pad) * align;
                    if (control) Place(kids[i], axis, start, need);
                    else Place(kids[i], axis, start + (need - kids[i].sizeDelta[axis]) * align, kids[i].sizeDelta[axis]);
                }
                return;
            }
            var t = Calc(lg, kids, axis);
            float pos = first, mult = 0f, lerp = 0f, surplus = size - t[1];
            if (surplus > 0f)
            {
                if (t[2] == 0f) pos = first + surplus * align;
                else mult = surplus / t[2];
            }
            if (t[0] != t[1]) lerp = Mathf.Clamp01((size - t[0]) / (t[1] - t[0]));
            for (int i = 0; i < kids.Count; i++)
            {
                var s = sizes[i];
                float w = Mathf.Lerp(s[0], s[1], lerp) + s[2] * mult;
                if (control) Place(kids[i], axis, pos, w);
                else Place(kids[i], axis, pos + (w - kids[i].sizeDelta[axis]) * align, kids[i].sizeDelta[axis]);
                pos += w + lg.spacing;
            }
        }

        // Unity anchors a laid-out child at the parent's top-left corner.
        static void Place(RectTransform c, int axis, float pos, float size)
        {
            c.anchorMin = c.anchorMax = Vector2.up;
            var sd = c.sizeDelta; sd[axis] = size; c.sizeDelta = sd;
            var ap = c.anchoredPosition;
            ap[axis] = axis == 0 ? pos + size * c.pivot[axis] : -pos - size * (1f - c.pivot[axis]);
            c.anchoredPosition = ap;
        }
    }
}
