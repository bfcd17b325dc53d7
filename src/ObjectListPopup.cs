/*
 * Shows the ObjectManager's objects by name in a sorted list. Selecting a name focuses that object
 * in Main; the side panel can then open its properties through the navbar or delete it, and a
 * separate button clears all objects after a confirmation dialog. The selected name is stored only
 * as the name label's text, and every handler reads it from there; an empty label means nothing is
 * selected. _Process rebuilds the list and shows or hides the action panel each time it runs. A
 * navbar signal keeps the label current when an object is renamed.
 */
using System.Linq;
using Godot;

public partial class ObjectListPopup : Popup
{
	private ObjectManager m_objects;
	private Navbar m_navbar;
	private Main m_main;
	
	private ItemList m_object_list;
	private PanelContainer m_button_background;
	private Label m_name_label;
	
	private const int CONTENT_MARGIN = 4;
	private const int CORNER_RADIUS = 3;
	private const int CORNER_DETAIL = 5;
	private Color FONT_COLOR = Godot.Colors.Black;
	
	public ObjectListPopup(ObjectManager objects, Navbar navbar, Main main) : base(1, 1, false)
	{
		m_objects = objects;
		m_navbar = navbar;
		m_main = main;
		
		m_title_label.Text = "Object List";

		VBoxContainer l_list_container = new VBoxContainer();
		
		// object list label
		l_list_container.AddChild(m_panel.CreateLabel("Objects", FONT_COLOR));
		
		// object list
		m_object_list = new ItemList();
		m_object_list.CustomMinimumSize = new Vector2(175, 300);
		// The label must be set before FocusObject runs, because FocusObject reads the name from
		// the label and not from the list.
		m_object_list.ItemSelected += (idx) =>
		{
			UpdateNameLabel(m_object_list.GetItemText((int)idx));
			FocusObject();
		};
		l_list_container.AddChild(m_object_list);
		
		// properties button
		Button l_properties_button = m_panel.CreateButton("Open Properties Panel");
		l_properties_button.Pressed += () =>
		{
			// Uses the label text, so the properties popup opens for the last selected name.
			m_navbar.CreateObjectPropertiesPopup(m_name_label.Text);
		};
		
		// delete button
		Button l_delete_button = m_panel.CreateButton("Delete");
		l_delete_button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
		
		// The normal, hover and pressed styles share margin, radius and detail and differ only in
		// red: 1.0, 0.8 and 0.6, each at 0.6 alpha.
		StyleBoxFlat l_normal_style = new StyleBoxFlat();
		l_normal_style.BgColor = new Color(1, 0, 0, 0.6f);
		l_normal_style.CornerDetail = CORNER_DETAIL;
		l_normal_style.SetCornerRadiusAll(CORNER_RADIUS);
		l_normal_style.SetContentMarginAll(CONTENT_MARGIN);
		l_delete_button.AddThemeStyleboxOverride("normal", l_normal_style);
		
		StyleBoxFlat l_hover_style = new StyleBoxFlat();
		l_hover_style.BgColor = new Color(0.8f, 0, 0, 0.6f);
		l_hover_style.CornerDetail = CORNER_DETAIL;
		l_hover_style.SetCornerRadiusAll(CORNER_RADIUS);
		l_hover_style.SetContentMarginAll(CONTENT_MARGIN);
		l_delete_button.AddThemeStyleboxOverride("hover", l_hover_style);
		
		StyleBoxFlat l_pressed_style = new StyleBoxFlat();
		l_pressed_style.BgColor = new Color(0.6f, 0, 0, 0.6f);
		l_pressed_style.CornerDetail = CORNER_DETAIL;
		l_pressed_style.SetCornerRadiusAll(CORNER_RADIUS);
		l_pressed_style.SetContentMarginAll(CONTENT_MARGIN);
		l_delete_button.AddThemeStyleboxOverride("pressed", l_pressed_style);
		l_delete_button.Pressed += () =>
		{
			// Focus is cleared before the object named by the label is deleted. The label is then
			// emptied, which hides the action panel on the next _Process.
			m_main.SelectFocus(null, false);
			m_objects.DeleteObject(m_name_label.Text, true);
			m_name_label.Text = "";
		};
		
		m_button_background = new PanelContainer();
		m_button_background.CustomMinimumSize = new Vector2(162, 115);
		StyleBoxFlat l_button_background_style = new StyleBoxFlat();
		l_button_background_style.BorderColor = Colors.BLACK;
		l_button_background_style.BgColor = Colors.MEDIUM_GREY;
		l_button_background_style.SetBorderWidthAll(2);
		l_button_background_style.SetCornerRadiusAll(10);
		l_button_background_style.SetContentMarginAll(5);
		m_button_background.AddThemeStyleboxOverride("panel", l_button_background_style);
		
		// v container
		VBoxContainer l_vbox = new VBoxContainer();
		m_name_label = m_panel.CreateLabel("", Colors.WHITE);
		l_vbox.AddChild(m_name_label);
		l_vbox.AddChild(l_properties_button);
		l_vbox.AddChild(l_delete_button);
		
		// center the button container
		l_vbox.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
		l_vbox.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		m_button_background.AddChild(l_vbox);
		
		// create clear objects button
		VBoxContainer l_global_vbox = new VBoxContainer();
		// Each press builds a new dialog, and ClearObjects runs only on Confirmed.
		Button l_clear_objects = m_panel.CreateButton("Clear Objects", () =>
		{
			AcceptDialog confirm_delete = new AcceptDialog();
			confirm_delete.Size = new Vector2I(200, 100);
			confirm_delete.PopupWindow = true;
			confirm_delete.Title = "Warning";
			confirm_delete.InitialPosition = Window.WindowInitialPosition.CenterScreenWithMouseFocus;
			confirm_delete.DialogText = "Are you sure you want to clear all objects?\n" +
				"This cannot be undone.";
			confirm_delete.OkButtonText = "Clear";

			confirm_delete.Confirmed += () =>
			{
				m_objects.ClearObjects(true);
			};
			// The dialog is freed once it is answered or closed.
			confirm_delete.Confirmed += confirm_delete.QueueFree;
			confirm_delete.Canceled += confirm_delete.QueueFree;

			confirm_delete.AddCancelButton("Cancel");

			confirm_delete.Show();
			AddChild(confirm_delete);
		});
		l_clear_objects.CustomMinimumSize = new Vector2(200, 20);
		l_global_vbox.AddChild(l_clear_objects);
		l_global_vbox.AddChild(m_button_background);
		
		// full hbox with both the list and edit button(s)
		HBoxContainer l_hbox = m_panel.CreateHBox(new Vector2(300, 300), 10);
		l_hbox.AddChild(l_list_container);
		l_hbox.AddChild(l_global_vbox);
		
		// connect to navbar
		m_navbar.Connect(Navbar.SignalName.m_object_name_changed_signal, Callable.From<string, string>(ObjectNameChanged));
		
		// add stuff above to panel
		m_panel.AddChild(l_hbox);
	}
	
	// called when item is selected from list
	// updates the name label
	private void UpdateNameLabel(string name)
	{
		m_name_label.Text = name;
	}
	
	// while this popup is in tree
	// hide the button background if no object is selected
	public override void _Process(double delta)
	{
		base._Process(delta);
		
		// Because the list is rebuilt from the dictionary here, added, deleted or renamed objects
		// show up without any other refresh call.
		UpdateList();
		
		// An empty label means no selection, so the properties and delete buttons are hidden.
		m_button_background.Visible = m_name_label.Text != "";
	}
	
	public void UpdateList()
	{
		// Clears the list, then re-adds a sorted copy of the dictionary keys using the default
		// string order. For example, keys "b" and "a" are listed as "a", "b".
		m_object_list.Clear();
		var l_sorted_keys = m_objects.m_object_dict.Keys.ToList();
		l_sorted_keys.Sort();
		
		foreach (string key in l_sorted_keys)
		{
			m_object_list.AddItem(key);
		}
	}
	
	private void FocusObject()
	{
		string name = m_name_label.Text;
		
		// A name that is not in the dictionary, such as one already deleted, does nothing.
		if (!m_objects.m_object_dict.ContainsKey(name))
			return;
		
		Object3D object_3d = m_objects.m_object_dict[name];
		
		m_main.SelectFocus(object_3d, true);
	}
	
	public void ObjectNameChanged(string old_name, string new_name)
	{
		// Only a rename of the selected object changes the label. Other renames reach the list
		// through UpdateList.
		if (m_name_label.Text == old_name)
		{
			m_name_label.Text = new_name;
		}
	}
}
