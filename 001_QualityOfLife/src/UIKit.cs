using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualityOfLife
{
    // The mod's UGUI factory: each method makes a child of parent (SetParent(parent, false))
    // and returns the component the caller goes on to use. Fonts and styles come from Theme.
    internal static class UIKit
    {
        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = 5; // UI
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        // A null sprite is a plain tinted rectangle; a sprite with a border is drawn 9-sliced.
        public static Image Image(Transform parent, string name, Sprite sprite, Color? color = null, bool raycast = true)
        {
            var img = Rect(name, parent).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color ?? Color.white;
            img.raycastTarget = raycast;
            if (sprite != null && sprite.border.x + sprite.border.y + sprite.border.z + sprite.border.w > 0f) img.type = UnityEngine.UI.Image.Type.Sliced;
            return img;
        }

        // Anchor first, then pivot.
        public static RectTransform Place(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            return rt;
        }

        // Fills the parent, minus the insets.
        public static RectTransform Stretch(RectTransform rt, float left = 0f, float bottom = 0f, float right = 0f, float top = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
            return rt;
        }

        public static Text Text(Transform parent, string name, string text, int fontSize, Color color,
            TextAnchor alignment = TextAnchor.MiddleCenter)
        {
            var t = Rect(name, parent).gameObject.AddComponent<Text>();
            t.font = Theme.Font;
            t.fontSize = fontSize;
            t.color = color;
            t.alignment = alignment;
            t.supportRichText = true;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        public static TextMeshProUGUI Tmp(Transform parent, string name, string text, float fontSize, Color color,
            TextAlignmentOptions alignment)
        {
            var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            if (Theme.TmpFont != null) t.font = Theme.TmpFont;
            t.fontSize = fontSize;
            t.color = color;
            t.alignment = alignment;
            t.richText = true;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        // A flat rectangle: the target graphic is an Image filled with background, tinted on hover.
        // No label when label is null (the caller adds its own content).
        public static Button FlatButton(Transform parent, string name, string label, int fontSize, Color background,
            Color textColor, Action onClick)
        {
            var b = MakeButton(parent, name, null, background, onClick);
            if (label != null) Stretch(Text(b.transform, "Text", label, fontSize, textColor).rectTransform, 4f, 0f, 4f, 0f);
            return b;
        }

        // A button in the game's style (button_normal/button_hover), or a pixel frame while no game
        // button is loaded yet.
        public static Button GameButton(Transform parent, string name, string label, int fontSize, Action onClick)
        {
            var template = Theme.ButtonTemplate();
            var look = template != null ? template.targetGraphic as Image : null;
            var b = MakeButton(parent, name, look != null ? look.sprite
                : PixelArt.Frame(Theme.Hex("#D2D2D2"), Theme.White, Theme.Hex("#7A7A7A")), Color.white, onClick);
            if (look != null)
            {
                b.transition = Selectable.Transition.SpriteSwap;
                b.spriteState = template.spriteState;
            }
            Stretch(Text(b.transform, "Text", label, fontSize, Theme.TextDark).rectTransform, 6f, 0f, 6f, 0f);
            return b;
        }

        private static Button MakeButton(Transform parent, string name, Sprite sprite, Color background, Action onClick)
        {
            var img = Image(parent, name, sprite, background);
            var b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            if (onClick != null) b.onClick.AddListener(() => onClick());
            return b;
        }

        public static Slider Slider(Transform parent, string name, float min, float max, float value, bool wholeNumbers,
            Action<float> onChanged)
        {
            var root = Rect(name, parent);
            Stretch(Image(root, "Background", null, Theme.TabIdle).rectTransform, 0f, 6f, 0f, 6f);
            var fillArea = Stretch(Rect("Fill Area", root), 0f, 6f, 0f, 6f);
            var fill = Image(fillArea, "Fill", null, Theme.Hex("#3DD13D"), false);
            var handleArea = Stretch(Rect("Handle Slide Area", root), 6f, 0f, 6f, 0f);
            var handle = Image(handleArea, "Handle", null, Theme.White);
            handle.rectTransform.sizeDelta = new Vector2(12f, 0f);
            var s = root.gameObject.AddComponent<Slider>();
            s.fillRect = fill.rectTransform;
            s.handleRect = handle.rectTransform;
            s.targetGraphic = handle;
            s.minValue = min;
            s.maxValue = max;
            s.wholeNumbers = wholeNumbers;
            s.value = value;
            if (onChanged != null) s.onValueChanged.AddListener(v => onChanged(v));
            return s;
        }

        // A text field in the input frame, with a dim placeholder; multi-line fields take Enter as a new line.
        public static QolInputField Input(Transform parent, string name, string placeholder, int fontSize, bool multiLine)
        {
            var frame = Image(parent, name, PixelArt.InputFrame(), Color.white);
            var anchor = multiLine ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft;
            var hint = Text(frame.transform, "Placeholder", placeholder, fontSize, Theme.TextDim, anchor);
            Stretch(hint.rectTransform, 8f, 6f, 8f, 6f);
            var text = Text(frame.transform, "Text", "", fontSize, Theme.White, anchor);
            Stretch(text.rectTransform, 8f, 6f, 8f, 6f);
            text.supportRichText = false;
            var field = frame.gameObject.AddComponent<QolInputField>();
            field.targetGraphic = frame;
            field.textComponent = text;
            field.placeholder = hint;
            field.lineType = multiLine ? InputField.LineType.MultiLineNewline : InputField.LineType.SingleLine;
            return field;
        }

        // Sets (or replaces) the hover text of target: the mod's own component, so a game
        // TooltipTrigger that is being destroyed is never written to.
        public static void Tooltip(GameObject target, string text)
        {
            var tip = target.GetComponent<QolTooltip>();
            if (tip == null) tip = target.AddComponent<QolTooltip>();
            tip.Text = text;
        }
    }

    // The mod's text fields: a type of their own so InputGuard tells them from the game's chat box.
    public class QolInputField : InputField
    {
    }

    // Swallows clicks on a dialog's card, so they never reach the dim blocker behind it that closes the dialog.
    public class QolClickSink : MonoBehaviour, IPointerClickHandler
    {
        public void OnPointerClick(PointerEventData eventData) { }
    }

    // Drags Target with the pointer (the overlay is a screen-space canvas: no camera).
    public class QolDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public RectTransform Target;
        public Action OnEnd;
        public static bool Dragging { get; private set; }
        private Vector2 grab;

        public void OnBeginDrag(PointerEventData e)
        {
            Vector2 p;
            if (Target == null || !Local(e, out p)) return;
            grab = Target.anchoredPosition - p;
            Dragging = true;
        }

        public void OnDrag(PointerEventData e)
        {
            Vector2 p;
            if (Dragging && Target != null && Local(e, out p)) Target.anchoredPosition = p + grab;
        }

        public void OnEndDrag(PointerEventData e)
        {
            if (!Dragging) return;
            Dragging = false;
            if (OnEnd != null) OnEnd();
        }

        private void OnDisable() { Dragging = false; }

        private bool Local(PointerEventData e, out Vector2 p)
        {
            p = Vector2.zero;
            var parent = Target.parent as RectTransform;
            return parent != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, e.position, null, out p);
        }
    }

    // Hover text shown through the game's own TooltipSystem, as MoreGamemodes does.
    public class QolTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string Text;
        private TooltipTrigger trigger;

        public void OnPointerEnter(PointerEventData eventData)
        {
            var sys = TooltipSystem.Instance;
            var canvas = GetComponentInParent<Canvas>();
            if (sys == null || canvas == null || string.IsNullOrEmpty(Text)) return;
            if (trigger == null)
            {
                trigger = gameObject.AddComponent<TooltipTrigger>();
                trigger.enabled = false;   // its own hover code must never run
            }
            sys.ShowTooltip(trigger, canvas.rootCanvas, Text, false, false);
            var shown = sys.activeTooltip;
            if (shown == null) return;
            // Above the overlay (31500), as MoreGamemodes' tips.
            var top = shown.GetComponent<Canvas>() ?? shown.gameObject.AddComponent<Canvas>();
            top.overrideSorting = true;
            top.sortingOrder = 32000;
        }

        public void OnPointerExit(PointerEventData eventData) { Hide(); }

        private void OnDisable() { Hide(); }

        private void Hide()
        {
            if (trigger != null && TooltipSystem.Instance != null) TooltipSystem.Instance.HideTooltip(trigger);
        }
    }
}
