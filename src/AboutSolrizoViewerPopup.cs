using Godot;
using System;

public partial class AboutSolrizoViewerPopup : Popup
{
    public AboutSolrizoViewerPopup() : base(1, 1, true)
    {
        m_title_label.Text = "About";

        // Get the version from the text file
        String version_text = "";
        String version_file = "res://Assets/version.txt";
        FileAccess file = FileAccess.Open(version_file, FileAccess.ModeFlags.Read);
        // If the file cannot be opened, version_text stays empty and the title ends in a bare "v".
        if (file != null)
        {
            // Trim drops a trailing newline so the version fits on the title line.
            version_text = file.GetAsText().Trim();
            file.Close();
        }

        VBoxContainer vbox = new VBoxContainer();
        vbox.Alignment = BoxContainer.AlignmentMode.Center;
        m_panel.AddChild(vbox);

        TextureRect image = new TextureRect();
        // IgnoreSize lets the 125-pixel minimum height size the logo instead of the texture's own
        // size, and KeepAspectCentered fits it without distortion.
        image.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        image.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        image.CustomMinimumSize = new Vector2(vbox.Size.X, 125);
        image.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        Texture2D logo = GD.Load<Texture2D>("res://Assets/red_vertical_icon.svg");
        image.Texture = logo;
        vbox.AddChild(image);

        vbox.AddChild(m_panel.CreateLabel("SOLRIZO Viewer v" + version_text, Colors.BLACK, HorizontalAlignment.Center));
        LinkButton website = m_panel.CreateLinkButton("https://www.vendor.example/", Colors.BLUE);
        website.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        vbox.AddChild(website);
        LinkButton license = m_panel.CreateLinkButton("https://docs.vendor.example/legal/", Colors.BLUE, "License/Warranty");
        license.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        vbox.AddChild(license);

        // The end year is read from the local clock each time the popup is constructed.
        vbox.AddChild(m_panel.CreateLabel("©Copyright 2016-" + DateTime.Now.Year.ToString() + " Jalrevik Inc.", Colors.BLACK, HorizontalAlignment.Center));
        vbox.AddChild(m_panel.CreateLabel("All rights reserved.", Colors.BLACK, HorizontalAlignment.Center));
    }
}
