using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualityOfLife
{
    // The full-screen canvas that holds every QoL panel. It lives across scenes, so panels
    // cached in static fields stay valid, and it is usable from the first frame on.
    internal static class Overlay
    {
        // Above the game's canvases and the chat resize handle (31000), below the tooltips (32000).
        private const int SortingOrder = 31500;
        private static RectTransform root;

        public static RectTransform Root
        {
            get
            {
                if (root == null) Build();
                return root;
            }
        }

        private static void Build()
        {
            var go = new GameObject("QolOverlay", typeof(RectTransform));
            Object.DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;
            // The panels are sized for the game's 1920x1080 reference.
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 1f;
            go.AddComponent<GraphicRaycaster>();
            root = (RectTransform)go.transform;
        }

        // A world position on any game canvas as a point of Root (origin at the centre: x < 0 is the left half).
        public static Vector2 FromWorld(Transform t)
        {
            var canvas = t.GetComponentInParent<Canvas>();
            Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null;
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(cam, t.position);
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(Root, screen, null, out local);
            return local;
        }
    }

    // A short message at the top of the screen; it never takes clicks.
    internal static class Toast
    {
        private static Text text;
        private static float hideAt;

        public static void Show(string message, float seconds)
        {
            if (text == null)
            {
                var bg = UIKit.Image(Overlay.Root, "QolToast", null, Theme.PanelBg, false);
                UIKit.Place(bg.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -90f), new Vector2(1000f, 64f));
                text = UIKit.Text(bg.transform, "Text", "", 24, Theme.White);
                UIKit.Stretch(text.rectTransform, 16f, 4f, 16f, 4f);
            }
            text.text = message;
            hideAt = Time.unscaledTime + seconds;
            text.transform.parent.gameObject.SetActive(true);
            text.transform.parent.SetAsLastSibling();
            Plugin.Log.LogInfo("Toast: " + message);
        }

        public static void Tick()
        {
            if (text != null && Time.unscaledTime >= hideAt && text.transform.parent.gameObject.activeSelf)
                text.transform.parent.gameObject.SetActive(false);
        }
    }

    // Keeps the game from reacting to keys meant for the mod: while a QoL dialog is open or a QoL
    // field has the focus the game's Update is skipped (Patch_InputGuard), and Escape closes QoL's
    // top panel without reaching the game.
    internal static class InputGuard
    {
        private static int consumedFrame = -1;
        private static int swallowedFrame = -1;

        public static bool Typing
        {
            get
            {
                var es = EventSystem.current;
                var go = es != null ? es.currentSelectedGameObject : null;
                var input = go != null ? go.GetComponent<QolInputField>() : null;
                return input != null && input.isFocused;
            }
        }

        public static bool BlockGame()
        {
            return swallowedFrame == Time.frameCount || Typing || SettingsPanel.IsOpen || TournamentPanel.IsOpen
                || SandboxDialog.IsOpen || ModsPanel.IsOpen || UpdateGuard.Blocked;
        }

        // Escape closes the top-most QoL panel; the game does not see that Escape this frame.
        public static void HandleEscape()
        {
            if (!Input.GetKeyDown(KeyCode.Escape) || consumedFrame == Time.frameCount) return;
            if (NotesPopup.IsOpen) NotesPopup.Close();
            else if (ModsPanel.IsOpen) ModsPanel.Close();
            else if (SandboxDialog.IsOpen) SandboxDialog.Close();
            else if (TournamentPanel.IsOpen) TournamentPanel.Close();
            else if (SettingsPanel.IsOpen) SettingsPanel.Close();
            else return;
            swallowedFrame = Time.frameCount;
        }

        // This frame's Escape has opened a panel: HandleEscape must not close it again.
        public static void ConsumeEscape()
        {
            consumedFrame = Time.frameCount;
        }
    }
}
