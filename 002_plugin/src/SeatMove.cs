/*
 * Lets the player whose username matches Owner move their guy across the board with
 * ctrl+shift+click, and replays such moves on every client running the plugin. Tick turns the
 * click into a position normalized to PlayerParent's rect, packs each axis into 16 bits and sends
 * it as codec-encoded chat through ChatOut. OnChat decodes incoming chat, maps the position back
 * into the receiver's own rect and starts Slide for the sender's guy. Seats are cached per
 * PlayManager with the positions first seen, so a Back message or the reset button returns the guy
 * there. Clicks and button sends share one 0.5 s rate limit.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mindnight;
using Mindnight.Packets.Serverbound;
using UnityEngine;

namespace MoreGamemodes
{
    /// <summary>The owner's ctrl+shift+click on the board sends a seat move as encoded chat; everyone who
    ///          runs the plugin sees the owner's guy and chat bubble slide to the clicked spot. A reset
    ///          button sends the guy back to its seat.</summary>
    internal static class SeatMove
    {
        public const string Prefix = "[MG] ";
        private const string Owner = "Jalnodor";
        private const float Duration = 0.9f;
        private const float MinInterval = 0.5f;

        public static void Tick()
        {
            // Acts only on the frame the left button goes down, and only with both a ctrl and a
            // shift key held.
            if (!Input.GetMouseButtonDown(0)) return;
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            var pm = PlayManager.Instance;
            if (!ctrl || !shift || pm == null || pm.PlayerParent == null || !IsOwner(pm)) return;
            // Drops clicks that come less than MinInterval seconds after the previous send.
            if (Time.unscaledTime - lastSend < MinInterval) return;

            var rt = pm.PlayerParent;
            // Converts the screen point into PlayerParent's local space; a click the conversion
            // can't place sends nothing.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, Input.mousePosition, CameraOf(rt), out var local)) return;
            var rect = rt.rect;
            // Normalizes to 0..1 across the rect and scales to 0..65535, so receivers with other
            // rect sizes land on the same relative spot. Example: xMin -500, width 1000 and
            // local.x 0 give 0.5, which becomes 32768.
            ushort nx = (ushort)Mathf.RoundToInt(Mathf.Clamp01((local.x - rect.xMin) / rect.width) * ushort.MaxValue);
            ushort ny = (ushort)Mathf.RoundToInt(Mathf.Clamp01((local.y - rect.yMin) / rect.height) * ushort.MaxValue);
            lastSend = Time.unscaledTime;
            // Each axis goes low byte first; 32768 is sent as 0x00, 0x80.
            Plugin.Instance.StartCoroutine(ChatOut.Send(codec.Encode((byte)Kind.Move,
                (byte)(nx & 0xff), (byte)(nx >> 8), (byte)(ny & 0xff), (byte)(ny >> 8))));
        }

        /// <summary>Debug helper: send a move to a normalized board spot.</summary>
        internal static void DebugSend(float nx, float ny)
        {
            // Same encoding as a click, but with no key, owner or rate-limit check.
            ushort ex = (ushort)Mathf.RoundToInt(Mathf.Clamp01(nx) * ushort.MaxValue);
            ushort ey = (ushort)Mathf.RoundToInt(Mathf.Clamp01(ny) * ushort.MaxValue);
            Plugin.Instance.StartCoroutine(ChatOut.Send(codec.Encode((byte)Kind.Move,
                (byte)(ex & 0xff), (byte)(ex >> 8), (byte)(ey & 0xff), (byte)(ey >> 8))));
        }

        private static void SendBack()
        {
            // Shares lastSend with clicks, so the button and clicks together are limited to one
            // send per MinInterval.
            if (Time.unscaledTime - lastSend < MinInterval) return;
            lastSend = Time.unscaledTime;
            Plugin.Instance.StartCoroutine(ChatOut.Send(codec.Encode((byte)Kind.Back, 0, 0)));
        }

        /// <summary>Inbound seat chat; the sender's guy and chat bubble slide to the spot or back home.</summary>
        public static void OnChat(ReceiveChatPacket packet)
        {
            // Chat that the codec doesn't accept as a seat message is ignored here.
            if (packet?.Message == null || !codec.Decode(packet.Message, out byte kind,
                out byte xLo, out byte xHi, out byte yLo, out byte yHi)) return;
            var pm = PlayManager.Instance;
            if (pm == null || pm.PlayerParent == null || pm.GuyArray == null ||
                packet.Slot < 0 || packet.Slot >= pm.GuyArray.Length) return;
            var guy = pm.GuyArray[packet.Slot];
            if (guy == null) return;

            var seat = SeatOf(pm, guy);
            // Any kind other than Move, Back included, sends the guy to its cached home.
            Vector3 target = seat.Home;
            bool moved = kind == (byte)Kind.Move;
            if (moved)
            {
                var rect = pm.PlayerParent.rect;
                // Reverses the sender's packing: 32768 / 65535 times 1000 plus -500 puts x at
                // about 0 in this client's rect.
                var spot = new Vector2(rect.xMin + (xLo | xHi << 8) / 65535f * rect.width,
                                       rect.yMin + (yLo | yHi << 8) / 65535f * rect.height);
                target = pm.PlayerParent.TransformPoint(spot);
                target.z = seat.Home.z;   // keeps the guy at its seat's depth
            }
            // A new move replaces any slide still running; Slide starts from the guy's current
            // position, so the motion continues without a jump.
            if (seat.Tween != null) Plugin.Instance.StopCoroutine(seat.Tween);
            seat.Tween = Plugin.Instance.StartCoroutine(Slide(pm, guy, seat, target));
            // Only the local player's own guy gets the reset button, shown after a move and hidden
            // after a return.
            if (guy == pm.localGuy)
                ShowBackButton(pm, seat, moved);
        }

        private static bool IsOwner(PlayManager pm) =>
            pm.localGuy != null && string.Equals(pm.localGuy.Username, Owner, System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Keeps one cache per PlayManager; when a new one appears, the old seats and the button
        /// made under it are discarded. Home is the guy's position the first time this runs for its
        /// slot.
        /// </summary>
        private static Seat SeatOf(PlayManager pm, Guy guy)
        {
            if (seatsFor != pm)
            {
                seats.Clear();
                if (backButton != null) Object.Destroy(backButton);
                backButton = null;
                seatsFor = pm;
            }
            if (seats.TryGetValue(guy.Slot, out var seat))
                return seat;
            seat = new Seat { Home = guy.transform.position };
            var bubbles = pm.ChatBubbles;
            // The bubble is looked up by the guy's Spawn index, not by its slot, and is skipped if
            // that index is out of range.
            if (bubbles != null && guy.Spawn >= 0 && guy.Spawn < bubbles.Length && bubbles[guy.Spawn] != null)
            {
                seat.Bubble = bubbles[guy.Spawn].transform;
                seat.BubbleHome = seat.Bubble.position;
            }
            seats[guy.Slot] = seat;
            return seat;
        }

        /// <summary>
        /// Eases over Duration seconds with SmoothStep and quits if the game changes or the guy is
        /// destroyed.
        /// </summary>
        private static IEnumerator Slide(PlayManager pm, Guy guy, Seat seat, Vector3 target)
        {
            Vector3 from = guy.transform.position;
            float t = 0f;
            while (t < 1f)
            {
                if (PlayManager.Instance != pm || guy == null) yield break;
                t = Mathf.Min(1f, t + Time.deltaTime / Duration);
                Place(guy, seat, Vector3.Lerp(from, target, Mathf.SmoothStep(0f, 1f, t)));
                yield return null;
            }
            seat.Tween = null;
        }

        private static void Place(Guy guy, Seat seat, Vector3 pos)
        {
            guy.transform.position = pos;
            if (seat.Bubble != null)
                seat.Bubble.position = seat.BubbleHome + (pos - seat.Home);
        }

        /// <summary>Reset button at the local guy's seat, 130 by 40, shown only while the guy is moved away.</summary>
        private static void ShowBackButton(PlayManager pm, Seat seat, bool show)
        {
            if (backButton == null)
            {
                // The button is built lazily, only the first time it must be shown.
                if (!show) return;   // nothing to hide yet
                backButton = new GameObject("MgSeatBack", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button));
                backButton.transform.SetParent(pm.PlayerParent, false);
                backButton.GetComponent<UnityEngine.UI.Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.85f);
                var rt = (RectTransform)backButton.transform;
                rt.sizeDelta = new Vector2(130f, 40f);
                rt.pivot = new Vector2(0.5f, 0f);   // grows upward from the seat
                var button = backButton.GetComponent<UnityEngine.UI.Button>();
                var colors = button.colors;
                // The Button tint multiplies the image color, so values above 1 brighten it on
                // hover.
                colors.highlightedColor = new Color(1.6f, 1.6f, 1.6f, 1f);
                button.colors = colors;
                button.onClick.AddListener(SendBack);
                var hint = pm.ui != null ? pm.ui.txtHackersInSystem : null;
                var label = new GameObject("Text", typeof(RectTransform), typeof(UnityEngine.UI.Text)).GetComponent<UnityEngine.UI.Text>();
                label.transform.SetParent(backButton.transform, false);
                var lrt = label.rectTransform;
                lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
                lrt.offsetMin = lrt.offsetMax = Vector2.zero;
                if (hint != null) label.font = hint.font;
                label.fontSize = 26;
                label.alignment = TextAnchor.MiddleCenter;
                label.color = Color.white;
                label.text = "RESET";
                label.raycastTarget = false;
                backButton.AddComponent<TooltipTrigger>().tooltipString = "Back to your seat (for everyone)";
            }
            // Placed at the seat's home position every time.
            backButton.transform.position = seat.Home;
            // When the parent is mirrored on x, the button flips its own x scale so its label
            // doesn't read backwards.
            var proper = backButton.transform.parent.lossyScale;
            backButton.transform.localScale = new Vector3(proper.x < 0f ? -1f : 1f, 1f, 1f);
            backButton.transform.SetAsLastSibling();   // drawn above the guys
            backButton.SetActive(show);
        }

        /// <summary>
        /// Overlay canvases take a null camera in ScreenPointToLocalPointInRectangle; other modes
        /// use the root canvas's world camera.
        /// </summary>
        private static Camera CameraOf(RectTransform rt)
        {
            var canvas = rt.GetComponentInParent<Canvas>();
            if (canvas == null) return null;
            canvas = canvas.rootCanvas;
            return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }

        /// <summary>
        /// Per-slot cache: the guy's and bubble's home positions, the bubble transform if any, and
        /// the slide coroutine running now.
        /// </summary>
        private sealed class Seat
        {
            public Vector3 Home;
            public Vector3 BubbleHome;
            public Transform Bubble;
            public Coroutine Tween;
        }

        private enum Kind : byte { Move = 1, Back = 2 }

        private static readonly Codec codec = new Codec(Prefix, "MINDNIGHT/Seat/v1", 2);
        private static readonly Dictionary<int, Seat> seats = new Dictionary<int, Seat>();
        private static PlayManager seatsFor;
        private static GameObject backButton;
        /// <summary>
        /// Starts 10 s in the past so the first send passes the rate limit at once.
        /// </summary>
        private static float lastSend = -10f;
    }
}
