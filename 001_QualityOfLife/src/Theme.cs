/*
 * Holds the mod's UI look: fixed colors, fonts, sprites and a button template found among the
 * game's loaded objects. Lookups are cached in static fields, and a lookup that fails falls back
 * to a built-in font or returns null. ResetCache drops the sprite cache, the list of missing
 * sprite names and the button template, so the next call searches the loaded objects again.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace QualityOfLife {

/* -------------------------------------------------------------------- theme */

static class Theme {
    public static readonly Color White      = Hex("#FFFFFF");
    public static readonly Color TextDark   = Hex("#323232");
    public static readonly Color TextGray   = Hex("#8A8A8A");
    public static readonly Color TextDim    = Hex("#5E5E5E");
    /// <summary>
    /// Eight hex digits include alpha: F0 is 240/255, about 0.94 opacity.
    /// </summary>
    public static readonly Color PanelBg    = Hex("#262626F0");
    public static readonly Color TabActive  = Hex("#4C4C4CD9");
    public static readonly Color TabIdle    = Hex("#1A1A1A");
    public static readonly Color InputBg    = Hex("#1A1A1AE6");
    public static readonly Color Agent      = Hex("#1DA61D");
    public static readonly Color Hacker     = Hex("#ED1C25");
    public static readonly Color Blocker    = Hex("#000000A1");

    public static Font Font {
        get {
            // The Unity null check also sees a destroyed font as missing, so a lost font is looked
            // up again.
            if (font == null) {
                font = FindByName<Font>("MUNRO");
                if (font == null) font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
            return font;
        }
    }

    /// The game's sprite assets by their runtime name.
    private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
    private static readonly HashSet<string> missing = new HashSet<string>();

    /// <summary>
    /// A cache hit returns at once, and a name already known to be missing returns null without a
    /// search. Otherwise the whole map is rebuilt from every loaded sprite.
    /// </summary>
    public static Sprite GameSprite(string name) {
        Sprite sp;
        if (sprites.TryGetValue(name, out sp) && sp != null) return sp;
        if (missing.Contains(name)) return null;
        // The map is cleared before the rebuild, so entries for destroyed sprites do not stay in
        // it.
        sprites.Clear();
        foreach (var x in Resources.FindObjectsOfTypeAll<Sprite>())
            if (x != null && !sprites.ContainsKey(x.name)) sprites[x.name] = x;
        if (sprites.TryGetValue(name, out sp)) return sp;
        missing.Add(name);                  // not found: not searched again until ResetCache
        return null;
    }

    public static TMP_FontAsset TmpFont {
        get {
            if (tmpFont == null) {
                tmpFont = FindByName<TMP_FontAsset>("MUNRO SDF");
                if (tmpFont == null) tmpFont = TMP_Settings.defaultFontAsset;
            }
            return tmpFont;
        }
    }

    static Font font;
    static TMP_FontAsset tmpFont;

    // A Button of the game's loaded scenes with the button_normal/button_hover sprite swap,
    // used as the style template for the mod's buttons.
    static Button buttonTemplate;
    /// <summary>
    /// A template that was never found is not cached, so each call searches again until a matching
    /// button exists.
    /// </summary>
    public static Button ButtonTemplate() {
        if (buttonTemplate != null) return buttonTemplate;
        foreach (var b in Resources.FindObjectsOfTypeAll<Button>()) {
            // Objects that are not part of a valid scene, such as prefab assets, are skipped.
            if (b == null || !b.gameObject.scene.IsValid()) continue;
            var img = b.targetGraphic as Image; if (img == null || img.sprite == null) continue;
            if (img.sprite.name != "button_normal" || img.color != Color.white) continue;
            if (b.spriteState.highlightedSprite == null || b.spriteState.highlightedSprite.name != "button_hover") continue;
            buttonTemplate = b;
            Plugin.Log.LogInfo($"Button style template: {b.name}");
            break;
        }
        return buttonTemplate;
    }

    /// cached sprites, missing names and the template are looked up again (e.g. after a level reload)
    public static void ResetCache() { missing.Clear(); sprites.Clear(); buttonTemplate = null; }

    public static Color Hex(string hex) {
        ColorUtility.TryParseHtmlString(hex, out var c);
        return c;
    }

    /// <summary>
    /// Alpha is dropped: Hacker gives "#ED1C25" and PanelBg gives "#262626".
    /// </summary>
    public static string ToHex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

    static T FindByName<T>(string name) where T : UnityEngine.Object {
        foreach (var x in Resources.FindObjectsOfTypeAll<T>())
            if (x != null && x.name == name) return x;
        return null;
    }
}

} // namespace QualityOfLife
