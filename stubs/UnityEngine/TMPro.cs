// Stand-in for TextMesh Pro (TMPro) and the UnityEngine.TextCore namespace (plain: text is kept and measured, not drawn).
using UnityEngine;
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
        TopLeft = 257, Left = 513, MidlineLeft = 4097,
    }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_FontAsset s_Default;
        /// <summary>
        /// Makes an empty font asset that only has this name, whereas TMP returns the default font
        /// asset chosen in its settings asset.
        /// </summary>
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
}
