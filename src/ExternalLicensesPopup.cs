using Godot;
using System;
using System.Collections.Generic;

// Displays popup window with information about external license files of any resources kept in the
// project that have such a requirement.
public partial class ExternalLicensesPopup : Popup
{
    RichTextLabel m_text_box;

    // List of external licenses to include and their matching license file.
    readonly Dictionary<string, string> LICENSE_FILES = new() {
            { "Godot", "res://Assets/Licenses/Godot/LICENSE.txt" },
            { "TrailRenderer", "res://Assets/Licenses/TrailRenderer/LICENSE.txt" },
            { "Gizmo3D", "res://Assets/Licenses/Gizmo3D/LICENSE.txt" },
            { "SharpGLTF", "res://Assets/Licenses/SharpGLTF/LICENSE.txt" },
            { "Ionicons", "res://Assets/Licenses/Ionicons/LICENSE.txt" },
            { "Phosphor", "res://Assets/Licenses/Phosphor/LICENSE.txt" }
            };

    new Color FONT_COLOR = Godot.Colors.Black;

    const int TEXT_VERTICAL_MARGIN = 5, TEXT_HORIZONTAL_MARGIN = 2;

    public ExternalLicensesPopup() :
        base(1.0f, 1.0f, false)
    {
        m_title_label.Text = "External Licenses";

        // Create left vbox that contains ItemList of possible licenses that can be viewed in the
        // text box.
        VBoxContainer vbox = new();

        ItemList license_list = new();
        // Items are added in the dictionary's enumeration order, and each list entry's text is
        // later used as the key back into LICENSE_FILES, so the displayed names must match the
        // keys exactly.
        foreach((var name, var file) in LICENSE_FILES) license_list.AddItem(name);

        license_list.CustomMinimumSize = new Vector2(125f, 350f);
        license_list.ItemSelected += (idx) =>
        {
            // An unreadable or missing file yields an empty string rather than an exception, so
            // the text box is simply cleared.
            m_text_box.Text = GetFileText(LICENSE_FILES[license_list.GetItemText((int)idx)]);
            // Reset the scroll so a newly chosen licence starts at its top instead of keeping the
            // previous one's offset.
            m_text_box.GetVScrollBar().Value = 0;
        };
        vbox.AddChild(license_list);

        // Create panel container with scrolling text box to display licenses.
        PanelContainer text_panel = new();
        StyleBoxFlat panel_stylebox = new();
        panel_stylebox.BorderColor = Colors.BLACK;
        panel_stylebox.BgColor = Colors.MEDIUM_GREY;
        panel_stylebox.SetBorderWidthAll(2);
        panel_stylebox.SetCornerRadiusAll(10);
        panel_stylebox.SetContentMarginAll(5);
        text_panel.AddThemeStyleboxOverride("panel", panel_stylebox);

        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_top", TEXT_VERTICAL_MARGIN);
        margin.AddThemeConstantOverride("margin_bottom", TEXT_VERTICAL_MARGIN);
        margin.AddThemeConstantOverride("margin_left", TEXT_HORIZONTAL_MARGIN);
        StyleBoxFlat text_stylebox = new StyleBoxFlat();
        text_stylebox.BgColor = Colors.MEDIUM_GREY;
        margin.AddThemeStyleboxOverride("normal", text_stylebox);

        text_panel.AddChild(margin);

        m_text_box = new();
        m_text_box.AddThemeFontSizeOverride("normal_font_size", 15);
        m_text_box.TabSize = 0;
        m_text_box.ClipContents = true;
        // The width keeps the text box readable beside the 125 pixel list, while a height of zero
        // leaves it to the container.
        m_text_box.CustomMinimumSize = new Vector2(253f, 0f);
        margin.AddChild(m_text_box);

        // Add list and text panel to horizontal box.
        HBoxContainer hbox = new();
        hbox.AddChild(vbox);
        hbox.AddChild(text_panel);

        m_panel.AddChild(hbox);
    }

    // Read plain text from file.
    string GetFileText(string filename)
    {
        // Starts as the empty result returned when Open fails and gives back null.
        string ret = "";
        Godot.FileAccess file = Godot.FileAccess.Open(filename, Godot.FileAccess.ModeFlags.Read);

        if(file != null)
        {
            // Surrounding whitespace and blank lines are trimmed so the text starts on its first
            // visible line.
            ret = file.GetAsText().Trim();
            file.Close();
        }

        return ret;
    }
}
