// Stand-in for Unity's UnityEngine.UI graphics and canvas helpers (plain: values are kept, nothing is drawn).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Unity's Image.Type also has Filled; this stub has no such mode.
        /// </summary>
        public enum Type { Simple, Sliced, Tiled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        // Preferred size as Unity reports it: the sprite's size at 100 pixels per unit, its border for sliced images.
        internal float Preferred(int axis)
        {
            if (sprite == null) return 0f;
            // The 100 is fixed here; Unity uses the canvas's referencePixelsPerUnit, which is 100
            // by default.
            float scale = 100f / sprite.pixelsPerUnit;
            if (type == Type.Sliced || type == Type.Tiled) return (axis == 0 ? sprite.border.x + sprite.border.z : sprite.border.y + sprite.border.w) * scale;
            return sprite.rect.size[axis] * scale;
        }
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";
        [System.NonSerialized] TextGenerator m_Generator;
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float preferredWidth => TextMeasure.Size(text, fontSize, supportRichText, 0f).x;
        public float preferredHeight =>
            TextMeasure.Size(text, fontSize, supportRichText, horizontalOverflow == HorizontalWrapMode.Wrap ? rectTransform.rect.width : 0f).y;
        public float pixelsPerUnit => canvas != null ? canvas.scaleFactor : 1f;
        public TextGenerator cachedTextGenerator => m_Generator ?? (m_Generator = new TextGenerator());
        public TextGenerator cachedTextGeneratorForLayout => cachedTextGenerator;
        /// <summary>
        /// The extents argument is ignored and only font size, rich text and scale factor are set;
        /// Unity's Text also fills in the font, alignment, wrap modes, color and generation
        /// extents.
        /// </summary>
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            fontSize = fontSize, richText = supportRichText, scaleFactor = pixelsPerUnit,
        };
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        // The factor Unity gives the root canvas.
        internal float Factor
        {
            get
            {
                if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
                float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
                switch (screenMatchMode)
                {
                    case ScreenMatchMode.Expand: return Mathf.Min(w, h);
                    case ScreenMatchMode.Shrink: return Mathf.Max(w, h);
                    default:
                        double lw = System.Math.Log(w, 2), lh = System.Math.Log(h, 2);
                        return (float)System.Math.Pow(2, lw + (lh - lw) * matchWidthOrHeight);
                }
            }
        }
    }

    public class GraphicRaycaster : UIBehaviour { }
    public class RectMask2D : UIBehaviour { }
    public abstract class BaseMeshEffect : UIBehaviour { }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }
}
