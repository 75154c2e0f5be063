// Stand-in for TextMesh Pro (TMPro) and the UnityEngine.TextCore namespace (plain: text is kept and measured, not drawn).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.TextCore
{
    // Only the namespace is imported by the mods.
    public struct FaceInfo { }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_FontAsset s_Default;
        public static TMP_FontAsset defaultFontAsset => s_Default ? s_Default : s_Default = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector2 GetPreferredValues() => GetPreferredValues(text);
        public Vector2 GetPreferredValues(string text) => TextMeasure.Size(text, fontSize, richText, 0f);
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => TextMeasure.Size(text, fontSize, richText, enableWordWrapping ? rectTransform.rect.width : 0f).y;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler, IEditable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [SerializeField] string m_Text = "";
        [NonSerialized] bool m_Focused;

        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }
        public int caretPosition { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public bool isFocused => m_Focused;
        public string text
        {
            get => m_Text;
            set
            {
                var v = value ?? "";
                if (m_Text == v) return;
                m_Text = v;
                caretPosition = Mathf.Min(caretPosition, v.Length);
                UpdateLabel();
                onValueChanged.Invoke(v);
            }
        }

        void UpdateLabel()
        {
            if (textComponent != null) textComponent.text = m_Text;
            if (placeholder != null) placeholder.enabled = m_Text.Length == 0;
        }

        protected override void OnEnable() => UpdateLabel();

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (EventSystem.selected != gameObject) EventSystem.Select(gameObject);
            if (!m_Focused) { m_Focused = true; caretPosition = m_Text.Length; }
        }
        public void DeactivateInputField()
        {
            if (!m_Focused) return;
            m_Focused = false;
            onEndEdit.Invoke(m_Text);
        }
        public void MoveTextEnd(bool shift) => caretPosition = m_Text.Length;

        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }

        bool IEditable.Focused => m_Focused && IsActive();
        void IEditable.TypeChar(char c) { int at = Mathf.Min(caretPosition, m_Text.Length); text = m_Text.Insert(at, c.ToString()); caretPosition = at + 1; }
        // Enter submits, ends the edit and gives up the selection, as TMP does.
        void IEditable.Submit()
        {
            if (lineType == LineType.MultiLineNewline) { ((IEditable)this).TypeChar('\n'); return; }
            onSubmit.Invoke(m_Text);
            DeactivateInputField();
            if (EventSystem.selected == gameObject) EventSystem.Select(null);
        }
    }
}
