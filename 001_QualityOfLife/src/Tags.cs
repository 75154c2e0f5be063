/*
 * Holds the seven tag descriptions, indexed by tag number, with 0 meaning no tag. Get clamps its
 * index, so -3 returns CLEAR and 9 returns LIKE instead of throwing.
 */
using HarmonyLib;
using Mindnight;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualityOfLife;

internal static class Tags
{
    /// <summary>0 clears the tag.</summary>
    static readonly TagInfo[] infos =
    {
        new TagInfo { Label = "CLEAR", Color = Theme.Hex("#5A5A5A") },
        new TagInfo { Label = "TRUST", Color = Theme.Hex("#1DA61D"), Hint = "You trust this player." },
        new TagInfo { Label = "UNSURE", Color = Theme.Hex("#D9A514"), Hint = "You are not sure about this player." },
        new TagInfo { Label = "SUSPECT", Color = Theme.Hex("#F15A29"), Hint = "This player looks suspicious." },
        new TagInfo { Label = "HACKER", Color = Theme.Hex("#ED1C25"), Hint = "You are sure this player is a hacker." },
        new TagInfo { Label = "AGENT", Color = Theme.Hex("#3DD13D"), Hint = "You are sure this player is an agent." },
        new TagInfo { Label = "LIKE", Color = Theme.Hex("#E0569B"), Hint = "You like this player: a feeling, not a proof." },
    };

    /// <summary>
    /// Lists each tag from 1 to 6 exactly once, leaving out 0: AGENT, TRUST, LIKE, UNSURE, SUSPECT,
    /// HACKER.
    /// </summary>
    public static readonly int[] Order = { 5, 1, 6, 2, 3, 4 };

    /// <summary>
    /// Currently 7, with CLEAR included.
    /// </summary>
    public static int Count => infos.Length;

    public static TagInfo Get(int tag) => infos[Mathf.Clamp(tag, 0, infos.Length - 1)];
}
