// Stand-in for Unity's rendering objects: textures keep their pixels, canvases their settings; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] pixels = new Color32[0];   // row 0 is the bottom row, as in Unity
        public virtual int width => w;
        public virtual int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal void Init(int width, int height) { w = width; h = height; pixels = new Color32[width * height]; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Format and mipChain are ignored: pixels are always Color32 without mipmaps, whereas
        /// Unity creates the texture in that format, with mipmaps when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Init(width, height); }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }
        /// <summary>
        /// Does nothing, since SetPixels32 writes straight into the pixels that ReadPixels, Blit
        /// and GetPixels32 use; in Unity, Apply is what uploads changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Copies from RenderTexture.active, bottom-left origin.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            // With no active render texture this stub copies nothing, unlike Unity, which then
            // reads from the screen.
            if (src == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < src.w && sy < src.h && sx >= 0 && sy >= 0 && dx < w && dy < h) pixels[dy * w + dx] = src.pixels[sy * src.w + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { Init(width, height); }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Always makes a new texture and ignores the format, and ReleaseTemporary destroys it;
        /// Unity instead hands out and takes back textures from a reusable pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) =>
            new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // Nearest-pixel scaled copy.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || source.w == 0 || source.h == 0) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.pixels[y * dest.w + x] = source.pixels[y * source.h / dest.h * source.w + x * source.w / dest.w];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// Only texture, rect, pixelsPerUnit and border are stored; pivot, extrude and meshType are
        /// dropped, unlike Unity, whose sprite keeps its pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public static class ImageConversion
    {
        // Decodes PNG/JPG through System.Drawing and resizes the texture to the image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            try
            {
                using (var bmp = new Bitmap(new MemoryStream(data)))
                {
                    tex.Init(bmp.Width, bmp.Height);
                    var bits = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    var buf = new byte[bits.Stride * bmp.Height];
                    System.Runtime.InteropServices.Marshal.Copy(bits.Scan0, buf, 0, buf.Length);
                    bmp.UnlockBits(bits);
                    for (int y = 0; y < bmp.Height; y++)
                        for (int x = 0; x < bmp.Width; x++)
                        {
                            int i = y * bits.Stride + x * 4;
                            tex.pixels[(bmp.Height - 1 - y) * bmp.Width + x] = new Color32(buf[i + 2], buf[i + 1], buf[i], buf[i + 3]);
                        }
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public static class ScreenCapture
    {
        // Nothing is drawn, so the capture is a black image of the screen's size.
        public static void CaptureScreenshot(string filename)
        {
            using (var bmp = new Bitmap(Screen.width, Screen.height))
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.Black);
                bmp.Save(filename, ImageFormat.Png);
            }
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        // Every live asset and object, loaded scenes or not, active or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.live.ToArray().SelectMany(o => o is GameObject g ? g.comps.Cast<Object>().Prepend(g) : new[] { o })
                .OfType<T>().OrderBy(o => o.GetInstanceID()).ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!builtin.TryGetValue(path, out var o) || !o)
            {
                // Any path yields a fresh empty object of T named after the file, whereas Unity
                // loads a real built-in asset and gives null with an error for an unknown path.
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = Path.GetFileNameWithoutExtension(path);
                builtin[path] = o;
            }
            return o as T;
        }
    }

    public sealed class Camera : Behaviour { }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }

        Canvas ParentCanvas
        {
            get
            {
                for (var t = transform.m_Parent; t is not null; t = t.m_Parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas c && c.enabled) return c;
                return null;
            }
        }
        public bool isRootCanvas => ParentCanvas is null;
        public Canvas rootCanvas { get { var c = this; while (c.ParentCanvas is Canvas p) c = p; return c; } }
        public float scaleFactor
        {
            get
            {
                if (!isRootCanvas) return rootCanvas.scaleFactor;
                var s = gameObject.GetComponent<UI.CanvasScaler>();
                return s != null && s.enabled ? s.Factor : 1f;
            }
        }
        public static void ForceUpdateCanvases() => UI.Layout.RebuildAll();
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public struct TextGenerationSettings
    {
        public int fontSize;
        public float scaleFactor;
        public bool richText;
    }

    public sealed class TextGenerator
    {
        public float GetPreferredWidth(string str, TextGenerationSettings settings) =>
            TextMeasure.Size(str, settings.fontSize, settings.richText, 0f).x * settings.scaleFactor;
    }

    // Text is not laid out with a font: every character is half the font size wide, a line 1.2 times it high.
    internal static class TextMeasure
    {
        static readonly Regex tags = new Regex("<[^<>]*>");
        internal static Vector2 Size(string s, float fontSize, bool rich, float wrapWidth)
        {
            if (string.IsNullOrEmpty(s)) return Vector2.zero;
            if (rich) s = tags.Replace(s, "");
            float cw = fontSize * 0.5f, width = 0f;
            int lines = 0;
            foreach (var line in s.Split('\n'))
            {
                float lw = line.TrimEnd('\r').Length * cw;
                int n = wrapWidth > 0f && lw > wrapWidth ? Mathf.CeilToInt(lw / wrapWidth) : 1;
                lines += n;
                width = Mathf.Max(width, n > 1 ? wrapWidth : lw);
            }
            return new Vector2(width, lines * fontSize * 1.2f);
        }
    }
}
