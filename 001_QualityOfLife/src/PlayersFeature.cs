/*
 * Sets up and refreshes per-player name decorations for a match. Attach walks the match's players
 * once: it gives each select button a right-click handler that toggles that player's notes, and
 * creates two hidden 18x18 images under the username text, one for the tag badge and one for the
 * alignment badge, filed by slot. It then calls Refresh, which rewrites every name label and calls
 * UpdateBadge for each player. Detach only empties the slot lookups.
 */
using Mindnight;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualityOfLife;

/// <summary>
/// Only right clicks act, and only once Guy has been assigned; left clicks are ignored here.
/// </summary>
public class QolGuyClick : MonoBehaviour, IPointerClickHandler
{
    public Guy Guy;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right && Guy != null)
            NotesPopup.Toggle(Guy);
    }
}

internal static class PlayersFeature
{
    /// <summary>
    /// Keyed by Guy.Slot; a slot with no entry simply gets no badge in UpdateBadge.
    /// </summary>
    static readonly Dictionary<int, Image> badges = new Dictionary<int, Image>();
    static readonly Dictionary<int, Image> alignBadges = new Dictionary<int, Image>();

    public static void Attach(PlayManager pm)
    {
        badges.Clear();
        alignBadges.Clear();
        foreach (Guy g in pm.GuysList)
        {
            if (g.selectButton != null)
            {
                // An existing handler is reused and re-pointed, so each select button keeps a
                // single one across repeated Attach calls.
                QolGuyClick c = g.selectButton.gameObject.GetComponent<QolGuyClick>();
                if (c == null) c = g.selectButton.gameObject.AddComponent<QolGuyClick>();
                c.Guy = g;
            }
            if (g.txtUsername != null)
            {
                Image badge = UIKit.Image(g.txtUsername.transform, "QolTag", null, Color.white, false);
                UIKit.Place(badge.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, new Vector2(18f, 18f));
                badge.gameObject.SetActive(false);
                badges[g.Slot] = badge;

                Image align = UIKit.Image(g.txtUsername.transform, "QolAlign", null, Color.white, false);
                align.preserveAspect = true;
                UIKit.Place(align.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, new Vector2(18f, 18f));
                align.gameObject.SetActive(false);
                alignBadges[g.Slot] = align;
            }
        }
        // Applies the current settings to the fresh labels and badges straight away.
        Refresh();
    }

    public static void Detach()
    {
        badges.Clear();
        alignBadges.Clear();
    }

    public static void Refresh()
    {
        // With no active game there are no players to relabel.
        if (!Game.Active) return;
        foreach (Guy g in Game.PM.GuysList)
        {
            if (g.txtUsername == null) continue;
            g.txtUsername.text = Settings.PlayerNumbers.Value ? Game.RichLabel(g) : PlayerColors.GuyName(g);
            UpdateBadge(g);
        }
    }

    public static void UpdateBadge(Guy g)
    {
        if (g == null || !badges.TryGetValue(g.Slot, out Image badge) || badge == null) return;
        PlayerData data = Game.Player(g.Slot);
        // A player without data counts as tag 0, which keeps the badge hidden.
        int tag = data != null ? data.Tag : 0;
        //the global Tags toggle lets normal play hide the icon without forgetting tags
        bool show = Settings.PlayerTags.Value && tag > 0;
        if (badge.gameObject.activeSelf != show) badge.gameObject.SetActive(show);

        // Badges sit left of the rendered text, capped at the label's width; for text 100 wide, x
        // = -50 - 14 = -64.
        float w = g.txtUsername.GetPreferredValues(g.txtUsername.text).x;
        w = Mathf.Min(w, g.txtUsername.rectTransform.rect.width);
        if (show)
        {
            badge.sprite = PixelArt.TagBadge(tag);
            badge.rectTransform.anchoredPosition = new Vector2(-w / 2f - 14f, 1f);
        }

        // The alignment badge is skipped for any slot that has no entry.
        if (!alignBadges.TryGetValue(g.Slot, out Image alignBadge) || alignBadge == null) return;
        int align = data != null ? data.Align : 0;
        bool alignShow = Settings.PlayerTags.Value && align > 0
                         && MoreGamemodesLink.IsAlphasGame;
        if (alignBadge.gameObject.activeSelf != alignShow) alignBadge.gameObject.SetActive(alignShow);
        if (!alignShow) return;
        // Align 1 picks one badge art; any other positive value picks the other.
        alignBadge.sprite = AlignArt.Badge(align == 1);
        // Shifts 21 further left when the tag badge is shown: with text 100 wide, -64 becomes -85.
        alignBadge.rectTransform.anchoredPosition = new Vector2(
            -w / 2f - 14f - (show ? 21f : 0f), 1f);
    }
}
