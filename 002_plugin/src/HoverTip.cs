using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MoreGamemodes
{
	// a hover tip for any UI element, shown through the game's own TooltipSystem
	internal class HoverTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public string Text;
		private TooltipTrigger trigger;

		public void OnPointerEnter(PointerEventData eventData)
		{
			TooltipSystem sys = TooltipSystem.Instance;
			if (sys == null || string.IsNullOrEmpty(Text)) return;
			if (trigger == null)
			{
				// the TooltipTrigger goes on the nearest Graphic
				Graphic g = GetComponent<Graphic>() ?? GetComponentInChildren<Graphic>();
				trigger = (g != null ? g.gameObject : gameObject).AddComponent<TooltipTrigger>();
				trigger.enabled = false;   // its own hover code must never run
			}
			Canvas canvas = GetComponentInParent<Canvas>();
			if (canvas == null) return;

			sys.ShowTooltip(trigger, canvas.rootCanvas, Text, false, false);

			// the tip draws above every other canvas
			Tooltip shown = sys.activeTooltip;
			if (shown == null) return;
			Canvas top = shown.GetComponent<Canvas>() ?? shown.gameObject.AddComponent<Canvas>();
			top.overrideSorting = true;
			top.sortingOrder = 32000;
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			Hide();
		}

		private void OnDisable() { Hide(); }
		private void Hide()
		{
			if (trigger != null && TooltipSystem.Instance != null) TooltipSystem.Instance.HideTooltip(trigger);
		}
	}
}
