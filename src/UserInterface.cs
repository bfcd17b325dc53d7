/*
 * Root UI control that lets mouse input pass through, uses native subwindows and flips its
 * visibility on ToggleUI.
 */
using Godot;

public partial class UserInterface : Control
{
	private bool m_ui_toggled = true;

	public override void _Ready()
	{
		base._Ready();
		GetViewport().GuiEmbedSubwindows = false;
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public void ToggleUI()
	{
		if (m_ui_toggled)
			Hide();
		else
			Show();
		m_ui_toggled = !m_ui_toggled;
	}
}
