/*
 * Builds a fixed reference list of keyboard shortcuts inside a popup, grouped under section
 * headings. The constructor sets the title and centres a vertical box in the inherited panel. It
 * then appends a heading and several label/key rows per category, and rows appear on screen in the
 * same order as the calls. Each heading and each row comes from one of two helpers, which return
 * new container trees for the caller to add. All key names are hard-coded strings, so changing an
 * input binding elsewhere does not change what this list shows.
 */
using System.Collections.Generic;
using Godot;

public partial class KeyboardShortcutsPopup : Popup
{
	public KeyboardShortcutsPopup() : base(1f, 1f, false)
	{
		m_title_label.Text = "Shortcuts";

		// This, along with BoxContainer's `Alignment = ` property can make a child node separated from its parent.
		m_panel.SizeFlagsHorizontal = Control.SizeFlags.Expand;
		m_panel.Alignment = BoxContainer.AlignmentMode.Center;

		// The width is the scroll container's width at construction minus 10 pixels, so a 600-wide
		// scroll area gives a 590-wide panel. The value is copied once here, so later resizes of
		// the scroll container do not change it.
		m_panel.CustomMinimumSize = new Vector2(m_scroll_container.Size.X - 10, 0);
		// The CenterContainer keeps the column of rows centred horizontally in the wider panel,
		// while the VBoxContainer below stacks headings and rows top to bottom.
		var centered_container = new CenterContainer();
		m_panel.AddChild(centered_container);
		var vbox = new VBoxContainer();
		centered_container.AddChild(vbox);

		// Camera section
		vbox.AddChild(CreateHeader("Camera"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Switch Camera Perspective", "-"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Zoom To Fit", "="));
		vbox.AddChild(CreateHorizontalLabelAndValue("Set Camera Position 0-9", "Ctrl+0-9"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Pan Down", "Down"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Pan Left", "Left"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Pan Right", "Right"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Pan Up", "Up"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Roll Left", "Ctrl+Left"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Roll Right", "Ctrl+Right"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Rotate Down", "Shift+Down"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Rotate Left", "Shift+Left"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Rotate Up", "Shift Up"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Zoom In", "Ctrl+Up"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Zoom Out", "Ctrl+Down"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open Camera Defaults Popup", "Ctrl+C"));

		// General section
		vbox.AddChild(CreateHeader("General"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Close Popup/Toggle Navbar Visibility", "Esc"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Pause/Resume", "Space"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Show/Hide Message Window", "M"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Save Configuration", "Ctrl+S"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Save Configuration As", "Ctrl+Shift+S"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Load Configuration", "Ctrl+L"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open User Preferences Popup", "Ctrl+U"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open Configure Grid Popup", "Ctrl+G"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open UWB Heatmap Mode Popup", "Ctrl+V"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open Viewer Manual", "F1"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open About Popup", "F2"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open Keyboard Shortcuts Popup", "Ctrl+K"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open Color Legend Popup", "Ctrl+J"));

		// Networking section
		vbox.AddChild(CreateHeader("Network"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open Network Settings Popup", "Ctrl+N"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open SOLRIZONet Selection Popup", "Ctrl+B"));

		// Device-related section
		vbox.AddChild(CreateHeader("Devices"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open Global Device Settings Popup", "Ctrl+T"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open Selected Device Info Popup", "I"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open Selected Device Settings Popup", "C"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open Device List Popup", "Ctrl+D"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open Find Device Popup", "/"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Clear Devices", "Ctrl+Esc"));

		// Object-related section
		vbox.AddChild(CreateHeader("Objects"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Delete Selected Object", "Delete"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open Selected Object Properties Panel", "C"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open Import Object Popup", "Ctrl+O"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Open Object List Popup", "Ctrl+Q"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Snap Object Gizmo", "Ctrl"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Switch to Translate Mode", "T"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Switch to Rotate Mode", "R"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Switch to Scale Mode", "S"));

		// Measurement-related section
		vbox.AddChild(CreateHeader("Measurement"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Toggle Measurement Mode", "Ctrl+M"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Delete Selected Measurement", "Delete"));
		vbox.AddChild(CreateHorizontalLabelAndValue("Clear All Measurements", "Ctrl+Delete"));
	}

	// Functions used for sorting shortcuts into headers for categorization.
	private CenterContainer CreateHeader(string header_text)
	{
		var centered_container = new CenterContainer();
		var label = m_panel.CreateLabel(header_text, Colors.BLACK, HorizontalAlignment.Left);
		// Headings are set to size 20 while row labels keep the default theme size, which sets the
		// categories apart visually.
		label.AddThemeFontSizeOverride("font_size", 20);

		centered_container.AddChild(label);
		return centered_container;
	}
	private MarginContainer CreateHorizontalLabelAndValue(string label_text, string value_text)
	{
		// Spaces pad the text away from the rounded background, so "Zoom In" becomes " Zoom In "
		// and "Ctrl+Up" becomes "Ctrl+Up ". The key text only needs trailing padding because it
		// sits against the right end of the row.
		label_text = " " + label_text + " ";
		value_text = value_text + " ";

		var margin_right = new MarginContainer();
		// Leaves a 10 pixel gap to the right of each row's grey background.
		margin_right.AddThemeConstantOverride("margin_right", 10);

		var background = new PanelContainer();
		margin_right.AddChild(background);
		var outline_styling = new StyleBoxFlat();
		// Border and fill share one colour, so the 2 pixel border only enlarges the rounded grey
		// box and draws no contrasting outline.
		outline_styling.BorderColor = Colors.LIGHT_GREY;
		outline_styling.BgColor = Colors.LIGHT_GREY;
		outline_styling.SetBorderWidthAll(2);
		outline_styling.SetCornerRadiusAll(5);
		background.AddThemeStyleboxOverride("panel", outline_styling);

		var hbox_container = new HBoxContainer();
		background.AddChild(hbox_container);

		// CreateLabel(string text, Color color, HorizontalAlignment h_alignment = HorizontalAlignment.Left), located in Popup.cs is a helper function for generating Label nodes quickly,
		// when a single text line will be used.
		var left_label_margin = new HBoxContainer();
		var right_label_margin = new HBoxContainer();
		// The right box expands to take all leftover width and aligns its contents to the end.
		// This pushes every key to the right edge, so keys line up in a column however long the
		// descriptions are. The left box does not expand, so it is only as wide as its label.
		right_label_margin.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		right_label_margin.Alignment = BoxContainer.AlignmentMode.End;
		var left_label = m_panel.CreateLabel(label_text, Colors.BLACK, HorizontalAlignment.Left);
		// Both labels are created left-aligned; the key's right placement comes from its box's End
		// alignment, not from the label.
		var right_label = m_panel.CreateLabel(value_text, Colors.BLACK, HorizontalAlignment.Left);

		left_label_margin.AddChild(left_label);
		right_label_margin.AddChild(right_label);
		hbox_container.AddChild(left_label_margin);
		hbox_container.AddChild(right_label_margin);

		// The outer MarginContainer is returned, not the inner box, so the right margin stays in
		// effect once the caller adds the row to the column.
		return margin_right;
	}
}
