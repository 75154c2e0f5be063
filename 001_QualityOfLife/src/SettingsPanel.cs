/*
 * Builds a modal options panel for the mod's feature toggles, creates it once on first open, and
 * reuses it after that. Open refreshes every row from the toggles' current values and shows the
 * in-game sound and leave box only while a game is running. Close hides the panel and saves the
 * sound volumes once. The row lists run in parallel: each row appends one entry to every list, so
 * index i means the same row in all of them, and RefreshChecks and ShowBanned walk them by that
 * index. Clicking a row changes its setting and then redraws all rows, and hovering a row writes
 * to the shared hint line.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Mindnight;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace QualityOfLife {

internal static class SettingsPanel {
	const float ColumnWidth = 420f;
	const float ColumnGap = 28f;
	const float RowHeight = 36f;
	const float SubRowHeight = 30f;
	const string DefaultHint = "Hover an option to see what it does.";
	/// <summary>
	/// Each inner array is one column, with its categories stacked top to bottom in this order; a
	/// toggle whose Category is not listed here gets no row.
	/// </summary>
	static readonly string[][] Columns = new[] {
		new[] { Settings.CatPlayers, Settings.CatGame },
		new[] { Settings.CatChat, Settings.CatMisc },
	};

	// One row per toggle and per choice; refreshed whenever the panel opens.
	static readonly List<FeatureToggle> rowToggles = new List<FeatureToggle>();
	/// <summary>
	/// Entries are null where a row has no such part: rowChecks for rows without an Entry,
	/// rowValues for checkbox rows, and rowSliders for non-slider rows.
	/// </summary>
	static readonly List<Image> rowChecks = new List<Image>();
	static readonly List<Text> rowValues = new List<Text>();
	static readonly List<Slider> rowSliders = new List<Slider>();
	static readonly List<Text> rowLabels = new List<Text>();
	/// <summary>
	/// Keeps each label's colour from build time, so ShowBanned can restore it after graying the
	/// label out.
	/// </summary>
	static readonly List<Color> rowLabelColors = new List<Color>();
	/// <summary>
	/// Only slider rows store an input here; button rows keep null and are blocked by the Banned
	/// check in their click handler instead.
	/// </summary>
	static readonly List<Selectable> rowInputs = new List<Selectable>();
	/// <summary>
	/// Pairs each sound slider with a getter, so Open can move the slider to the current volume.
	/// </summary>
	static readonly List<KeyValuePair<Slider, Func<float>>> soundSliders = new List<KeyValuePair<Slider, Func<float>>>();
	static RectTransform blocker;
	static Text hint;
	static Button closeButton;
	const string BannedHint = "<color=#ED1C25>Banned by the host for this game</color> (tournament rules of the lobby): turned off and locked until the end of the game. Your own setting comes back after.";
	static RectTransform gameBox;
	/// <summary>
	/// Set by any sound slider change and cleared on Open and Close, so Close saves at most once
	/// per opening.
	/// </summary>
	static bool soundChanged;
	static RectTransform soundBox;

	/// <summary>
	/// Stays false before the first Build, because blocker is still null.
	/// </summary>
	public static bool IsOpen { get { return blocker != null && blocker.gameObject.activeSelf; } }

	public static void Toggle() { if (IsOpen) Close(); else Open(); }

	public static void Open() {
		// Build returns at once after its first run, so later opens only refresh the existing
		// rows.
		Build();
		RefreshChecks();
		bool inGame = PlayManager.Instance != null;
		gameBox.gameObject.SetActive(inGame);
		// In a game the Resume button in the game box takes over from the close button.
		closeButton.gameObject.SetActive(!inGame);
		if (inGame && SoundSettings.Instance != null)
			foreach (var s in soundSliders) s.Key.SetValueWithoutNotify(s.Value());
		soundChanged = false;
		hint.text = DefaultHint;
		blocker.gameObject.SetActive(true);
		// Moves the panel to the end of its parent so it draws above its siblings.
		blocker.SetAsLastSibling();
	}

	public static void Close() {
		// Returns early if the panel was never built or is already hidden, so a repeated Close
		// does not save a second time.
		if (blocker == null || !blocker.gameObject.activeSelf) return;
		blocker.gameObject.SetActive(false);
		// One save for the whole slider drag, not one per step.
		if (soundChanged && SoundSettings.Instance != null) SoundSettings.Instance.SaveSoundSettings();
		soundChanged = false;
	}

	/// <summary>
	/// The checkbox shows on only when the entry is on and not banned, so a banned option looks off
	/// while Entry keeps the player's value. For example, slider rows read "25 s" and choice rows
	/// read "&lt; 25 s &gt;". The slider position is the step index: with Min 10, Step 5 and Value
	/// 25 it is (25-10)/5 = 3, and a Step of 0 or less counts as 1.
	/// </summary>
	public static void RefreshChecks() {
		for (int i = 0; i < rowToggles.Count; i++) {
			var t = rowToggles[i];
			if (t.Entry != null && rowChecks[i] != null) rowChecks[i].sprite = PixelArt.Checkbox(t.Entry.Value && !t.Banned);
			if (t.Choice != null && rowValues[i] != null)
				rowValues[i].text = t.IsSlider ? t.Choice.Value + t.Suffix : "< " + t.Choice.Value + t.Suffix + " >";
			if (t.Choice != null && rowSliders[i] != null)
				rowSliders[i].SetValueWithoutNotify((float)(t.Choice.Value - t.Min) / Mathf.Max(1, t.Step));
			ShowBanned(i, t.Banned);
		}
	}

	/// <summary>
	/// Grays the label and locks its input while banned. The "Strike" line is created the first
	/// time a row is banned and is only hidden afterwards.
	/// </summary>
	static void ShowBanned(int i, bool banned) {
		Text label = rowLabels[i];
		if (label == null) return;
		label.color = banned ? Theme.Hex("#6E6E6E") : rowLabelColors[i];
		// Writes interactable only when it differs from the wanted state.
		if (rowInputs[i] != null && rowInputs[i].interactable == banned) rowInputs[i].interactable = !banned;
		Transform line = label.transform.Find("Strike");
		if (line == null) {
			if (!banned) return;
			line = UIKit.Place(UIKit.Image(label.transform, "Strike", Theme.GameSprite("whitepixel"), Theme.Hacker, raycast: false).rectTransform,
				new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(-3f, 0f), new Vector2(10f, 3f));
		}
		// The line starts 3 px left of the label and is 6 px wider than the text, so it overhangs
		// the text by 3 px at each end.
		if (banned) ((RectTransform)line).sizeDelta = new Vector2(label.preferredWidth + 6f, 3f);
		if (line.gameObject.activeSelf != banned) line.gameObject.SetActive(banned);
	}

	static void Build() {
		if (blocker != null) return;

		blocker = UIKit.Stretch(UIKit.Image(Overlay.Root, "QolSettings", null, Theme.Blocker, raycast: true).rectTransform, 0f, 0f, 0f, 0f);

		// Width fits two columns; the height grows with the rows.
		const float width = 2f * ColumnWidth + ColumnGap + 2f * 30f;
		// The height of 600 is only a starting value, because the ContentSizeFitter below replaces
		// it with the preferred height of the rows.
		var panel = UIKit.Place(UIKit.Image(blocker, "Panel", PixelArt.PanelFrame(), Color.white, raycast: true).rectTransform,
			new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(width, 600f));
		var layout = panel.gameObject.AddComponent<VerticalLayoutGroup>();
		layout.padding = new RectOffset(30, 30, 18, 22);
		layout.spacing = 4f;
		layout.childControlWidth = layout.childControlHeight = true;
		layout.childForceExpandWidth = true;
		layout.childForceExpandHeight = false; // a row stays at its fixed height
		var sizer = panel.gameObject.AddComponent<ContentSizeFitter>();
		sizer.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

		AddText(panel, "Quality of Life mod", 52, Theme.White, 52f);
		AddText(panel, "by Jalnodor   v0.6.3", 22, Theme.TextGray, 28f);

		var columnsRow = UIKit.Rect("Columns", panel);
		var columns = columnsRow.gameObject.AddComponent<HorizontalLayoutGroup>();
		columns.spacing = ColumnGap;
		columns.padding = new RectOffset(0, 0, 6, 0);
		columns.childAlignment = TextAnchor.UpperLeft;
		columns.childControlWidth = columns.childControlHeight = true;
		columns.childForceExpandWidth = columns.childForceExpandHeight = false;

		// The lists start empty here, so index i in every list matches the i-th row added below.
		rowToggles.Clear(); rowChecks.Clear(); rowValues.Clear(); rowSliders.Clear(); rowLabels.Clear(); rowLabelColors.Clear(); rowInputs.Clear();
		foreach (var column in Columns) {
			var col = UIKit.Rect("Column", columnsRow);
			var element = col.gameObject.AddComponent<LayoutElement>();
			element.preferredWidth = element.minWidth = ColumnWidth;
			var group = col.gameObject.AddComponent<VerticalLayoutGroup>();
			group.spacing = 2f;
			group.childControlWidth = group.childControlHeight = true;
			group.childForceExpandWidth = true;
			group.childForceExpandHeight = false; // rows keep their fixed height
			bool first = true;
			foreach (string category in column) {
				// The first section in a column is 30 px tall instead of 42, so there is no extra
				// gap at the top of the column.
				AddSection(col, category, first);
				first = false;
				// Rows follow the order of Settings.Toggles within each category.
				foreach (var t in Settings.Toggles) if (t.Category == category) AddRow(col, t);
			}
		}

		hint = AddText(panel, DefaultHint, 20, Theme.TextGray, 48f);
		hint.alignment = TextAnchor.MiddleCenter;

		closeButton = UIKit.GameButton(panel, "Close", "CLOSE", 24, Close);
		closeButton.gameObject.AddComponent<LayoutElement>().preferredHeight = 44f;

		BuildGameBox(panel);
		// The panel is left hidden; Open is what shows it.
		blocker.gameObject.SetActive(false);
	}

	static void AddSection(RectTransform parent, string title, bool first) {
		var section = UIKit.Rect("Section_" + title, parent);
		section.gameObject.AddComponent<LayoutElement>().preferredHeight = first ? 30f : 42f;
		var text = UIKit.Text(section, "Title", title, 24, Theme.Hex("#8C8C8C"), TextAnchor.LowerLeft);
		UIKit.Stretch(text.rectTransform, 4f, 4f, 0f, 0f);
		var line = UIKit.Image(section, "Line", Theme.GameSprite("whitepixel"), Theme.Hex("#3C3C3C"), raycast: false);
		line.rectTransform.anchorMin = new Vector2(0f, 0f);
		line.rectTransform.anchorMax = new Vector2(1f, 0f);
		line.rectTransform.pivot = new Vector2(0.5f, 0f);
		line.rectTransform.sizeDelta = new Vector2(0f, 2f);
		line.rectTransform.anchoredPosition = Vector2.zero;
	}

	// In-game only: sound volumes, resume, or go back to the main menu.
	// Set aside so the two columns keep sharing the panel height.
	static void BuildGameBox(RectTransform panel) {
		gameBox = UIKit.Rect("GameBox", panel);
		// With ignoreLayout the panel's vertical layout skips this box, so it neither stretches
		// the panel nor shifts the columns.
		gameBox.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
		// The anchor sits on the panel's right edge with pivot x 0, so the 270 px box sits 14 px
		// outside the panel to its right, aligned to its top.
		UIKit.Place(gameBox, new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(14f, 0f), new Vector2(270f, 0f));
		var group = gameBox.gameObject.AddComponent<VerticalLayoutGroup>();
		group.spacing = 12f;
		group.childControlWidth = group.childControlHeight = true;
		group.childForceExpandWidth = true;
		group.childForceExpandHeight = false;
		var sizer = gameBox.gameObject.AddComponent<ContentSizeFitter>();
		sizer.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

		soundBox = Frame(gameBox, "Sound");
		AddText(soundBox, "SOUND", 28, Theme.White, 34f);
		soundSliders.Clear();
		// Each lambda reads SoundSettings.Instance when it is called, so the sliders work with
		// whatever instance exists at that moment.
		AddSound("MASTER", () => SoundSettings.Instance.GetMasterVol(), v => SoundSettings.Instance.SetMasterVol(v));
		AddSound("FX", () => SoundSettings.Instance.GetFXVol(), v => SoundSettings.Instance.SetFXVol(v));
		AddSound("MUSIC", () => SoundSettings.Instance.GetMusicVol(), v => SoundSettings.Instance.SetMusicVol(v));
		AddSound("VOICE", () => SoundSettings.Instance.GetVoiceVol(), v => SoundSettings.Instance.SetVoiceVol(v));

		var actions = Frame(gameBox, "Actions");
		var resume = UIKit.GameButton(actions, "Resume", "RESUME", 24, Close);
		resume.gameObject.AddComponent<LayoutElement>().preferredHeight = 42f;
		var leave = UIKit.GameButton(actions, "Leave", "LEAVE GAME", 24, LeaveGame);
		leave.gameObject.AddComponent<LayoutElement>().preferredHeight = 42f;
		gameBox.gameObject.SetActive(false);
	}

	static RectTransform Frame(RectTransform parent, string name) {
		var frame = UIKit.Image(parent, name, PixelArt.PanelFrame(), Color.white, raycast: true);
		var layout = frame.gameObject.AddComponent<VerticalLayoutGroup>();
		layout.padding = new RectOffset(18, 18, 14, 18);
		layout.spacing = 6f;
		layout.childControlWidth = layout.childControlHeight = true;
		layout.childForceExpandWidth = true;
		layout.childForceExpandHeight = false;
		return frame.rectTransform;
	}

	static void AddSound(string label, Func<float> get, Action<float> set) {
		var row = UIKit.Rect("Sound_" + label, soundBox);
		row.gameObject.AddComponent<LayoutElement>().preferredHeight = SubRowHeight;
		UIKit.Stretch(UIKit.Text(row, "Label", label, 20, Theme.TextGray, TextAnchor.MiddleLeft).rectTransform, 0f, 0f, 0f, 0f);
		// The range runs 0 to 1 without whole-number steps; the handler does nothing while no
		// SoundSettings instance exists.
		var slider = UIKit.Slider(row, "Slider", 0, 1f, 1f, false, v => {
			if (SoundSettings.Instance == null) return;
			set(v);
			soundChanged = true;
		});
		var r = (RectTransform)slider.transform;
		r.anchorMin = new Vector2(0f, 0f);
		r.anchorMax = new Vector2(1f, 1f);
		r.offsetMin = new Vector2(82f, 4f);
		r.offsetMax = new Vector2(0f, -4f);
		// The getter falls back to 1 when no instance exists, matching the slider's starting
		// value.
		soundSliders.Add(new KeyValuePair<Slider, Func<float>>(slider, () => SoundSettings.Instance != null ? get() : 1f));
	}

	/// <summary>
	/// Closes first, so any changed volumes are saved before leaving. The game's settings screen
	/// BackToMenu is used when it exists, and PlayManager's BackToMainMenu otherwise.
	/// </summary>
	static void LeaveGame() {
		Close();
		var game = PlayManager.Instance;
		if (game == null) return;
		var settings = game.ui.settingsScreen;
		if (settings != null) settings.BackToMenu();
		else game.BackToMainMenu();
	}

	static Text AddText(RectTransform parent, string s, int size, Color color, float height) {
		var t = UIKit.Text(parent, "Text", s, size, color, TextAnchor.MiddleCenter);
		t.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
		return t;
	}

	// The option's sprite on the left of its row (when it has one); rows without one keep
	// their spacing -> nothing changes where no sprite exists.
	static float AddIcon(Transform row, FeatureToggle t, float x) {
		var sprite = OptionIcons.For(t.Key);
		if (sprite == null) return 0f;
		var image = UIKit.Image(row, "Icon", sprite, Color.white, raycast: false);
		image.preserveAspect = true;
		UIKit.Place(image.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(x, 0f), new Vector2(22f, 22f));
		// Returns how far to shift the label: 30 px when an icon was placed, 0 otherwise.
		return SubRowHeight;
	}

	static void AddSliderRow(RectTransform parent, FeatureToggle t) {
		var row = UIKit.Image(parent, "Row_" + t.Key, Theme.GameSprite("whitepixel"), new Color(1f, 1f, 1f, 0f), raycast: true);
		row.gameObject.AddComponent<LayoutElement>().preferredHeight = RowHeight;
		float textX = 6f + AddIcon(row.transform, t, 6f);
		var label = UIKit.Text(row.transform, "Label", t.Label.Trim(), 28, Theme.White, TextAnchor.MiddleLeft);
		UIKit.Stretch(label.rectTransform, textX, 0f, 0f, 0f);

		var value = UIKit.Text(row.transform, "Value", "", 26, Theme.Hex("#3DD13D"), TextAnchor.MiddleRight);
		UIKit.Stretch(value.rectTransform, 0f, 0f, 8f, 0f);

		// For example, Min 0, Max 60 and Step 5 give 12 whole-number positions, and position v
		// maps back to Min + v*Step. If Max equals Min, there is still 1 step.
		int steps = Mathf.Max(1, (t.Max - t.Min) / Mathf.Max(1, t.Step));
		var slider = UIKit.Slider(row.transform, "Slider", 0f, steps, (float)(t.Choice.Value - t.Min) / Mathf.Max(1, t.Step), true, v => {
			int picked = t.Min + Mathf.RoundToInt(v) * t.Step;
			// Writes the choice only when the picked value differs from the stored one.
			if (t.Choice.Value != picked) t.Choice.Value = picked;
			value.text = picked + t.Suffix;
		});
		var r = (RectTransform)slider.transform;
		r.anchorMin = new Vector2(1f, 0f);
		r.anchorMax = new Vector2(1f, 1f);
		r.pivot = new Vector2(1f, 0.5f);
		r.sizeDelta = new Vector2(140f, -14f);
		r.anchoredPosition = new Vector2(-72f, 0f);
		var hover = row.gameObject.AddComponent<QolHover>();
		// A banned option shows the ban notice instead of its own hint.
		hover.OnEnter = () => { if (hint != null) hint.text = t.Banned ? BannedHint : t.Hint; };
		hover.OnExit = () => { if (hint != null) hint.text = DefaultHint; };

		rowToggles.Add(t);
		// A slider row has no checkbox, but it registers its slider as the input that ShowBanned
		// locks.
		rowChecks.Add(null);
		rowValues.Add(value);
		rowSliders.Add(slider);
		rowLabels.Add(label);
		rowLabelColors.Add(label.color);
		rowInputs.Add(slider);
	}

	static void AddRow(RectTransform parent, FeatureToggle t) {
		if (t.IsSlider) { AddSliderRow(parent, t); return; }
		// A label that starts with a space marks a sub-option, which gets a shorter row, an indent
		// of RowHeight, and smaller gray text.
		bool sub = t.Label.StartsWith(" ");
		var row = UIKit.FlatButton(parent, "Row_" + t.Key, null, 0, Color.white, Theme.White, () => {
			// Banned rows ignore clicks. Otherwise the order is OnClick, then flipping Entry, then
			// cycling Choice through Values. With Values {1,2,3} and current 3, index 2 goes to
			// (2+1)%3 = 0, giving 1; a value not in Values gives index -1 and lands on the first
			// value.
			if (t.Banned) return;
			if (t.OnClick != null) { t.OnClick(); }
			else if (t.Entry != null) { t.Entry.Value = !t.Entry.Value; }
			else {
				int i = Array.IndexOf(t.Values, t.Choice.Value);
				t.Choice.Value = t.Values[(i + 1) % t.Values.Length];
			}
			// Redraws every row, not only the clicked one.
			RefreshChecks();
		});
		var colors = row.colors;
		// Rows are transparent at rest and get a faint white tint on hover and press;
		// selectedColor stays transparent, so a row does not stay lit after a click.
		colors.normalColor = new Color(1f, 1f, 1f, 0f);
		colors.highlightedColor = new Color(1f, 1f, 1f, 0.07f);
		colors.pressedColor = new Color(1f, 1f, 1f, 0.12f);
		colors.selectedColor = new Color(1f, 1f, 1f, 0f);
		colors.colorMultiplier = 1f;
		row.colors = colors;
		row.gameObject.AddComponent<LayoutElement>().preferredHeight = sub ? SubRowHeight : RowHeight;

		float textX = sub ? RowHeight : 6f;
		Image check = null;
		Text value = null;
		if (t.Entry != null) {
			check = UIKit.Image(row.transform, "Check", PixelArt.Checkbox(t.Entry.Value), Color.white, raycast: false);
			UIKit.Place(check.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(textX, 0f), new Vector2(20f, 20f));
		} else {
			// Shows ActionText for button rows; RefreshChecks overwrites this text with "< value
			// >" for rows that have a Choice.
			value = UIKit.Text(row.transform, "Value", t.ActionText ?? "", sub ? 22 : 26, Theme.Hex("#3DD13D"), TextAnchor.MiddleRight);
			UIKit.Stretch(value.rectTransform, 0f, 0f, 8f, 0f);
		}

		var label = UIKit.Text(row.transform, "Label", t.Label.Trim(), sub ? 22 : 28, sub ? Theme.TextGray : Theme.White, TextAnchor.MiddleLeft);
		// Checkbox rows move the label 30 px past the 20 px box. For example, a sub-option
		// checkbox at 36 puts the label at 66, and an icon placed at 66 moves the text on to 96.
		float labelX = (t.Entry != null ? textX + SubRowHeight : textX);
		UIKit.Stretch(label.rectTransform, labelX + AddIcon(row.transform, t, labelX), 0f, 0f, 0f);
		var hover = row.gameObject.AddComponent<QolHover>();
		hover.OnEnter = () => { if (hint != null) hint.text = t.Banned ? BannedHint : t.Hint; };
		hover.OnExit = () => { if (hint != null) hint.text = DefaultHint; };

		rowToggles.Add(t);
		rowChecks.Add(check);
		rowValues.Add(value);
		rowSliders.Add(null);
		rowLabels.Add(label);
		rowLabelColors.Add(label.color);
		rowInputs.Add(null);
	}
}

}
