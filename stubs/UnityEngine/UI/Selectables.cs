// Stand-in for Unity's UnityEngine.UI controls: Selectable, Button, Toggle, Slider, Scrollbar, ScrollRect, Dropdown, InputField.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        /// <summary>
        /// There is no fadeDuration here, unlike Unity's ColorBlock, whose default is 0.1 seconds.
        /// </summary>
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 1f), selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 0.5019608f), colorMultiplier = 1f,
        };
    }

    [Serializable]
    public struct SpriteState
    {
        public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite;
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        /// <summary>
        /// Unity's Selectable.Transition also has Animation.
        /// </summary>
        public enum Transition { None, ColorTint, SpriteSwap }
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// The colors, spriteState and transition are only stored: nothing tints or swaps
        /// targetGraphic, whereas Unity changes its look as the control is highlighted, pressed,
        /// selected or disabled.
        /// </summary>
        public Graphic targetGraphic { get; set; }

        // Interactable, and no CanvasGroup above says otherwise.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            // The walk goes all the way to the root; Unity stops at an enabled CanvasGroup that
            // has ignoreParentGroups set.
            for (var t = transform; t is not null; t = t.m_Parent)
            {
                var g = t.gameObject.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.interactable) return false;
            }
            return true;
        }
        public virtual void Select() => EventSystem.Select(gameObject);
        public virtual void OnPointerDown(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left && IsInteractable()) Select(); }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] bool m_IsOn;

        /// <summary>
        /// Unity's Toggle also shows or hides its graphic and applies its ToggleGroup when isOn
        /// changes; neither exists here.
        /// </summary>
        public bool isOn { get => m_IsOn; set { if (m_IsOn == value) return; m_IsOn = value; onValueChanged.Invoke(value); } }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) isOn = !isOn;
        }
    }

    public class Slider : Selectable, IDragHandler
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        [SerializeField] float m_Value;
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float value { get => wholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
        public float normalizedValue { get => Mathf.InverseLerp(minValue, maxValue, value); set => this.value = Mathf.Lerp(minValue, maxValue, value); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool send)
        {
            float v = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            // Only the handle's anchors move, with y reset to 0 and 1; Unity also sets fillRect's
            // anchorMax to the normalized value and changes only the anchors on the slider
            // direction's axis.
            if (handleRect != null) { handleRect.anchorMin = new Vector2(normalizedValue, 0f); handleRect.anchorMax = new Vector2(normalizedValue, 1f); }
            if (send) onValueChanged.Invoke(v);
        }

        // Pressing or dragging on the slider puts the value where the pointer is along the handle's area (left to right).
        public override void OnPointerDown(PointerEventData eventData) { base.OnPointerDown(eventData); OnDrag(eventData); }
        public void OnDrag(PointerEventData eventData)
        {
            var area = (handleRect ?? fillRect)?.parent as RectTransform;
            if (area == null || area.rect.width <= 0f || !IsInteractable() || eventData.button != PointerEventData.InputButton.Left) return;
            // The camera is null here; Unity passes the event's pressEventCamera and subtracts the
            // offset at which the handle was grabbed.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, null, out var p);
            normalizedValue = Mathf.Clamp01((p.x - area.rect.x) / area.rect.width);
        }
    }

    public class Scrollbar : Selectable { }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        /// <summary>
        /// Write-only here, unlike Unity's readable and writable normalized positions; dragging,
        /// scroll-wheel input, scrollSensitivity, movementType and the scrollbar have no effect in
        /// this stub.
        /// </summary>
        public float horizontalNormalizedPosition { set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { set => SetNormalized(value, 1); }

        // Content bounds in the viewport's space (content is assumed a direct, unscaled child of the viewport).
        Rect View => (viewport != null ? viewport : (RectTransform)transform).rect;
        Rect Content { get { var r = content.rect; var p = (Vector2)content.localPosition; return new Rect(r.position + p, r.size); } }

        void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            Rect v = View, c = Content;
            float hidden = c.size[axis] - v.size[axis];
            float delta = v.min[axis] - value * hidden - c.min[axis];
            var ap = content.anchoredPosition;
            ap[axis] += delta;
            content.anchoredPosition = ap;
        }
    }

    public class Dropdown : Selectable, IPointerClickHandler
    {
        protected internal class DropdownItem : MonoBehaviour, IPointerEnterHandler
        {
            [SerializeField] Text m_Text;
            [SerializeField] RectTransform m_RectTransform;
            [SerializeField] Toggle m_Toggle;
            public Text text { get => m_Text; set => m_Text = value; }
            public RectTransform rectTransform { get => m_RectTransform; set => m_RectTransform = value; }
            public Toggle toggle { get => m_Toggle; set => m_Toggle = value; }
            public virtual void OnPointerEnter(PointerEventData eventData) => EventSystem.Select(gameObject);
        }

        [Serializable]
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        [Serializable] public class OptionDataList { public List<OptionData> options { get; set; } = new List<OptionData>(); }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] int m_Value;
        [SerializeField] OptionDataList m_Options = new OptionDataList();
        [NonSerialized] GameObject m_Dropdown;
        [NonSerialized] List<DropdownItem> m_Items = new List<DropdownItem>();
        [NonSerialized] bool validTemplate;

        public RectTransform template { get; set; }
        public Text captionText { get; set; }
        public Text itemText { get; set; }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public List<OptionData> options => m_Options.options;
        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int v, bool send)
        {
            if (v == m_Value || options.Count == 0) return;
            m_Value = Mathf.Clamp(v, 0, options.Count - 1);
            RefreshShownValue();
            if (send) onValueChanged.Invoke(m_Value);
        }

        public void AddOptions(List<string> options) { this.options.AddRange(options.Select(s => new OptionData(s))); RefreshShownValue(); }

        protected override void Awake() { if (template != null) template.gameObject.SetActive(false); }
        protected override void Start() => RefreshShownValue();
        protected override void OnDisable() => Hide();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshShownValue()
        {
            var data = options.Count > 0 ? options[Mathf.Clamp(m_Value, 0, options.Count - 1)] : null;
            if (captionText != null) captionText.text = data?.text ?? "";
        }

        public virtual void OnPointerClick(PointerEventData eventData) => Show();

        // The list is a copy of the template beside it with one item (a copy of the template's Toggle) per option.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Dropdown != null) return;
            if (!validTemplate && !SetupTemplate()) return;
            // No blocker is made behind the list, so a click outside it does not close it as in
            // Unity, and the list gets no sorting canvas of its own and is not moved to fit inside
            // the canvas.
            var list = Instantiate(template.gameObject, template.parent, false);
            list.name = "Dropdown List";
            list.SetActive(true);
            m_Dropdown = list;
            var itemTemplate = list.GetComponentInChildren<DropdownItem>();
            var content = (RectTransform)itemTemplate.rectTransform.parent;
            itemTemplate.gameObject.SetActive(true);
            float h = itemTemplate.rectTransform.rect.height;
            var pos = itemTemplate.rectTransform.anchoredPosition;
            m_Items.Clear();
            for (int i = 0; i < options.Count; i++)
            {
                var data = options[i];
                var item = Instantiate(itemTemplate, content, false);
                item.gameObject.name = "Item " + i + (data.text != null ? ": " + data.text : "");
                item.rectTransform.anchoredPosition = new Vector2(pos.x, pos.y - h * i);
                if (item.toggle != null) item.toggle.isOn = false;
                if (item.text != null) item.text.text = data.text;
                m_Items.Add(item);
                if (item.toggle == null) continue;
                item.toggle.isOn = m_Value == i;
                item.toggle.onValueChanged.AddListener(x => OnSelectItem(item.toggle));
                if (item.toggle.isOn) item.toggle.Select();
            }
            var sd = content.sizeDelta;
            sd.y = h * m_Items.Count;
            content.sizeDelta = sd;
            itemTemplate.gameObject.SetActive(false);
        }

        public void Hide()
        {
            if (m_Dropdown == null) return;
            m_Dropdown.SetActive(false);
            // The list is destroyed at once; Unity fades it out before destroying it.
            Destroy(m_Dropdown);
            m_Dropdown = null;
            m_Items.Clear();
            if (IsActive()) Select();
        }

        bool SetupTemplate()
        {
            var toggle = template != null ? template.GetComponentInChildren<Toggle>(true) : null;
            if (toggle == null || toggle.transform == template || itemText != null && !itemText.transform.IsChildOf(toggle.transform))
            {
                Debug.LogError("The dropdown template is not valid. The template must have a child GameObject with a Toggle component serving as the item.");
                return false;
            }
            var item = toggle.GetComponent<DropdownItem>() ?? toggle.gameObject.AddComponent<DropdownItem>();
            item.text = itemText;
            item.toggle = toggle;
            item.rectTransform = (RectTransform)toggle.transform;
            return validTemplate = true;
        }

        void OnSelectItem(Toggle toggle)
        {
            if (!toggle.isOn) toggle.isOn = true;
            int index = toggle.transform.GetSiblingIndex() - 1;   // the item template is the first child
            if (index < 0) return;
            value = index;
            Hide();
        }
    }

    public class InputField : Selectable, IPointerClickHandler, IEditable
    {
        /// <summary>
        /// Unity's InputField.LineType also has MultiLineSubmit.
        /// </summary>
        public enum LineType { SingleLine, MultiLineNewline }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [SerializeField] string m_Text = "";
        [NonSerialized] bool m_Focused;

        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }
        public bool multiLine => lineType != LineType.SingleLine;
        public int caretPosition { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public bool isFocused => m_Focused;
        public string text
        {
            get => m_Text;
            set
            {
                var v = value ?? "";
                if (!multiLine) v = v.Replace("\n", "").Replace("\r", "");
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
        /// <summary>
        /// The shift argument is ignored; Unity's MoveTextEnd with shift true extends the selection
        /// to the end instead of only moving the caret.
        /// </summary>
        public void MoveTextEnd(bool shift) => caretPosition = m_Text.Length;

        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }

        bool IEditable.Focused => m_Focused && IsActive();
        void IEditable.TypeChar(char c) { int at = Mathf.Min(caretPosition, m_Text.Length); text = m_Text.Insert(at, c.ToString()); caretPosition = at + 1; }
        void IEditable.Submit() { if (lineType == LineType.MultiLineNewline) ((IEditable)this).TypeChar('\n'); else DeactivateInputField(); }
    }
}
