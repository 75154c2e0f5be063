/*
 * Adds a draggable corner handle that resizes the game's chat box within limits taken from its
 * parent rect. Attach records the chat's RectTransform and its current size as the minimum, then
 * builds a separate top-sorted overlay canvas that holds the handle, and applies the remembered
 * size. Follow keeps the handle on the chat's top-right corner, and hides it when the setting is
 * off or the chat is inactive. SetSize clamps and applies a size, SaveSize stores the current size
 * for the session, and Refresh reapplies that size or falls back to the minimum.
 */
using System.Collections.Generic;
using HarmonyLib;
using Mindnight;
using Mindnight.Packets.Clientbound;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualityOfLife;

// Drag corner sizes the chat box; where the box sits is vanilla.
internal static class ChatResize
{
    /// <summary>
    /// These ratios cap the box at 70% of the parent's width and 75% of its height, before the edge
    /// margins in SetSize apply.
    /// </summary>
    private const float MaxWidthRatio = 0.7f, MaxHeightRatio = 0.75f;
    private const int HandleSortingOrder = 31000; // above game panels/popups so the corner is always grabbable

    public static RectTransform Chat;
    public static Vector2 MinSize;
    /// <summary>
    /// Reused buffer for GetWorldCorners, so Follow allocates nothing per call.
    /// </summary>
    private static readonly Vector3[] corners = new Vector3[4];

    /// <summary>
    /// Rows passed to PixelArt.Build for the handle icon; only the 'g' character has a colour
    /// mapped in Attach.
    /// </summary>
    private static readonly string[] IconRows =
    {
        "....ggggg", ".......gg", "......g.g", ".....g..g", "g...g...g",
        "g..g.....", "g.g......", "gg.......", "ggggg....",
    };

    private static Canvas handleCanvas;   // root overlay so the handle stays grabbable/clickable
    private static RectTransform handle;
    /// <summary>
    /// Zero until SaveSize runs; SetSize clamps zero up to MinSize, so by default the box keeps its
    /// starting size.
    /// </summary>
    private static Vector2 sessionSize;

    public static void Attach(PlayManager pm)
    {
        // Detaching first means a second Attach never leaves an older handle canvas behind.
        Detach();
        Chat = pm.ui.ChatControl.transform as RectTransform;
        // The size at attach time becomes the lower bound for every later resize.
        MinSize = Chat.sizeDelta;

        var go = new GameObject("QolChatHandleCanvas") { layer = 0 };
        handleCanvas = go.AddComponent<Canvas>();
        handleCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        handleCanvas.sortingOrder = HandleSortingOrder;
        var scaler = go.AddComponent<CanvasScaler>();
        // Copying the root canvas's scaler keeps the handle's units in step with the chat's.
        // Without a source scaler, it scales with screen size from a 1920x1080 reference.
        var src = Chat.GetComponentInParent<Canvas>()?.rootCanvas.GetComponent<CanvasScaler>();
        scaler.uiScaleMode = src != null ? src.uiScaleMode : CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = src != null ? src.referenceResolution : new Vector2(1920, 1080);
        scaler.screenMatchMode = src != null ? src.screenMatchMode : CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
        scaler.matchWidthOrHeight = src != null ? src.matchWidthOrHeight : 1f;
        if (src != null) scaler.scaleFactor = src.scaleFactor;
        go.AddComponent<GraphicRaycaster>();
        go.AddComponent<QolChatHandleFollower>();

        var img = UIKit.Image(go.transform, "QolChatResize", Theme.GameSprite("whitepixel"),
            Theme.TabIdle, raycast: true);
        handle = UIKit.Place(img.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(1f, 0f),
            Vector2.zero, new Vector2(24f, 24f));
        var icon = new Dictionary<char, Color32>
            { ['g'] = new Color32(170, 170, 170, 255) };
        UIKit.Place(UIKit.Image(handle, "Icon", PixelArt.Build("icon_resize", IconRows, icon), Color.white)
                .rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(18f, 18f));
        img.gameObject.AddComponent<QolChatResizer>();
        UIKit.Tooltip(img.gameObject, "Drag to resize the chat. Double-click to reset.");

        Refresh();
        Follow();
    }

    public static void Detach()
    {
        if (handleCanvas != null) UnityEngine.Object.Destroy(handleCanvas.gameObject);
        handleCanvas = null;
        handle = null;
        Chat = null;
    }

    public static void Refresh()
    {
        if (Chat == null) return;
        SetSize(Settings.ChatResize.Value ? sessionSize : MinSize);
        Follow();
    }

    public static void ResetSize()
    {
        sessionSize = Vector2.zero;
        if (Chat != null) SetSize(MinSize);
    }

    public static void Follow()
    {
        if (handle == null) return;
        // The chat was destroyed while the handle still exists, so the handle canvas is torn down
        // as well.
        if (Chat == null) { Detach(); return; }
        bool show = Settings.ChatResize.Value && Chat.gameObject.activeInHierarchy;
        if (handle.gameObject.activeSelf != show) handle.gameObject.SetActive(show);
        if (!show) return;
        Chat.GetWorldCorners(corners);
        // Index 2 of the world corners is the top-right one. The screen point is then mapped into
        // the overlay canvas with a null camera, as overlay canvases require.
        var sp = RectTransformUtility.WorldToScreenPoint(ChatCamera(), corners[2]);
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(handleCanvas.transform as RectTransform,
                sp, null, out var local))
            handle.anchoredPosition = local + new Vector2(0f, 3f);
    }

    // Resizes the box, pinning its top-left corner so it can never cover the header buttons.
    public static void SetSize(Vector2 size)
    {
        if (Chat == null) return;
        var parent = Chat.parent as RectTransform;
        var maxSize = new Vector2(10000f, 10000f);
        if (parent != null)
        {
            var r = parent.rect;
            // Example: with a parent width of 1000, xMax of 500 and chat x of 400, the width limit
            // is min(700, 70) = 70.
            maxSize.x = Mathf.Min(r.width * MaxWidthRatio, r.xMax - Chat.localPosition.x - 30f);
            maxSize.y = Mathf.Min(r.height * MaxHeightRatio, r.yMax - Chat.localPosition.y - 40f);
        }
        // The inner Max keeps the clamp valid when the limit falls below the minimum. With
        // MinSize.x at 300 and a limit of 70, the width becomes 300.
        size.x = Mathf.Clamp(size.x, MinSize.x, Mathf.Max(MinSize.x, maxSize.x));
        size.y = Mathf.Clamp(size.y, MinSize.y, Mathf.Max(MinSize.y, maxSize.y));
        // Only a real change re-scrolls the chat, so repeated drag events at the same size do
        // nothing.
        if (Chat.sizeDelta != size)
        {
            Chat.sizeDelta = size;
            ChatFeature.ScrollToBottomPublic();
        }
    }

    public static void SaveSize() { if (Chat != null) sessionSize = Chat.sizeDelta; }

    /// <summary>
    /// Returns false and leaves local at zero when there is no chat or parent, or when the point
    /// cannot be mapped onto the parent's plane.
    /// </summary>
    public static bool MouseInParent(PointerEventData e, out Vector2 local)
    {
        local = Vector2.zero;
        var parent = Chat != null ? Chat.parent as RectTransform : null;
        return parent != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, e.position, ChatCamera(), out local);
    }

    public static void LogInfo()
    {
        var box = Chat != null ? Chat.parent as RectTransform : null;
        var root = Chat != null ? Chat.GetComponentInParent<Canvas>()?.rootCanvas : null;
        Plugin.Log.LogInfo($"Chat: size {Chat?.sizeDelta} min {MinSize} session {sessionSize} pos {Chat?.localPosition} parent {box?.rect} " +
                           $"canvas {root?.renderMode} order {root?.sortingOrder} | handle active {handle?.gameObject.activeInHierarchy} at {handle?.anchoredPosition} " +
                           $"canvas {(handleCanvas != null ? ((RectTransform)handleCanvas.transform).rect.ToString() : "none")}");
        // Lists every root overlay canvas so their sorting orders can be compared with
        // HandleSortingOrder.
        foreach (var c in Object.FindObjectsOfType<Canvas>())
            if (c.isRootCanvas && c.renderMode == RenderMode.ScreenSpaceOverlay)
                Plugin.Log.LogInfo($"  overlay canvas {c.name} order {c.sortingOrder} active {c.isActiveAndEnabled}");
    }

    private static Camera ChatCamera()
    {
        var canvas = Chat != null ? Chat.GetComponentInParent<Canvas>() : null;
        if (canvas == null) return null;
        canvas = canvas.rootCanvas;
        // Overlay canvases take a null camera in RectTransformUtility calls; other modes use the
        // canvas's world camera.
        return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
    }
}
