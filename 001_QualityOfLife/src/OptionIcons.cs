using UnityEngine;

namespace QualityOfLife {

// The icon left of a settings row, by FeatureToggle.Key; null: the row has none.
internal static class OptionIcons {
	public static Sprite For(string key) {
		switch (key) {
			case "Hammer": return Theme.GameSprite("emoji_hammer") ?? PixelArt.HammerIcon();
			case "TeamPips": return PixelArt.Pip(Theme.Agent);
			case "Timer":
			case "Timestamps": return PixelArt.ClockIcon(Theme.TextGray);
			case "CountryFlags": return CountryFlags.Flag("fr");
			default: return null;
		}
	}
}

}
