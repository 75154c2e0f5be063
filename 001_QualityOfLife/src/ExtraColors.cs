using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mindnight;
using Mindnight.DataAssets;
using UnityEngine;

namespace QualityOfLife;

// Adds white and red player colors: two entries appended to PlayerColors.TextColors and
// two palettes appended to every skin that has exactly nine.
internal static class ExtraColors
{
    public const int White = 8, Red = 9, Count = 10;
    static bool done;

    public static bool Ensure()
    {
        if (done) return true;
        var source = AccountControl.Instance?.SkinDataList?.Items;
        var colors = Traverse.Create(typeof(PlayerColors)).Field("TextColors").GetValue<List<Color>>();
        if (colors == null || source == null) return false;
        bool listChanged = colors.Count == 8;
        if (listChanged) { colors.Add(Theme.Hex("#EDEDED")); colors.Add(Theme.Hex("#FF4F4F")); }

        int edited = 0;
        var skins = new List<SkinData>();
        foreach (var item in source)
        {
            if (item is not SkinData s) continue;
            skins.Add(s);
            if (s.FemaleVersion != null) skins.Add(s.FemaleVersion);
        }
        foreach (var skin in skins.Distinct())
        {
            if (skin.ColorPalettes == null || skin.ColorPalettes.Count != 9) continue;
            // White: palette 4 lightened; red: a copy of palette 0.
            var white = new ColorPalette();
            foreach (var c in skin.ColorPalettes[4].PaletteColors) white.PaletteColors.Add(Color.Lerp(c, Color.white, 0.6f));
            var red = new ColorPalette();
            red.PaletteColors.AddRange(skin.ColorPalettes[0].PaletteColors);
            skin.ColorPalettes.Add(white);
            skin.ColorPalettes.Add(red);
            edited++;
        }
        done = true;
        Plugin.Log.LogInfo($"Extra player colors: white and red added ({edited} skins).");
        return true;
    }

    // Whether the named skin (or its female version when asked for) has a palette for the color.
    public static bool Supports(string skin, bool female, int color)
    {
        var item = AccountControl.Instance?.SkinDataList?.Items?.FirstOrDefault(s => s != null && s.InternalName == skin);
        if (item is not SkinData data) return false;
        if (female && data.FemaleVersion != null) data = data.FemaleVersion;
        return data.ColorPalettes != null && data.ColorPalettes.Count > color + 1;
    }
}
