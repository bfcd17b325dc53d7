/*
 * Builds a settings popup whose rows show the current state of the device manager, camera and
 * message window, and writes edited values back to them when Apply is pressed. The constructor
 * lays out checkbox rows, a heatmap color dropdown and three slider rows with linked text fields,
 * filling each control from the live objects. Nothing changes until Apply is pressed. Its handler
 * then reads every control and passes the values to ApplyUserPreferences, which calls each owner's
 * setter and then saves the preferences file.
 */
using Godot;
using System.Text.RegularExpressions;
using System;

public partial class UserSettingsPopup : Popup
{
	/// <summary>
	/// The three objects the popup reads its starting values from and writes back to on Apply; all
	/// three are supplied to the constructor.
	/// </summary>
	private DeviceManager m_device_manager;
	private Camera3D m_camera;
	private MessageWindow m_message_window;

	/// <summary>
	/// These fields are filled by AddSliderRow through its ref parameter and read by the Apply
	/// handler, so they must be set before the button can be pressed.
	/// </summary>
	private LineEdit m_serial_number_size_entry;
	private LineEdit m_message_window_font_size_entry;
	private LineEdit m_max_framerate_textbox;

	Color FONT_COLOR = Godot.Colors.Black;
	Vector2 SLIDER_MIN_SIZE = new Vector2(150, 10);

	/// <summary>
	/// Each range is {min, max}: index 0 is the slider minimum and index 1 the maximum, and both
	/// are also passed as the bounds for typed input.
	/// </summary>
	private readonly int[] MESSAGE_WINDOW_FONT_SIZE_RANGE = { 1, 100 };
	private readonly int[] DEVICE_SERIAL_NUMBER_SIZE_RANGE = { 1, 10 };
	private readonly int[] MAX_FRAMERATE_RANGE = { 0, 500 };
	public UserSettingsPopup(DeviceManager devices, Camera3D camera, MessageWindow message_window) : base()
	{
		m_title_label.Text = "User Preferences";

		m_device_manager = devices;
		m_camera = camera;
		m_message_window = message_window;
		

		// ignore names
		HBoxContainer ignore_names_hbox = m_panel.CreateHBox(new Vector2(300, 300), 15);
		ignore_names_hbox.AddChild(m_panel.CreateLabel("Ignore Device Names: ", FONT_COLOR, HorizontalAlignment.Left));
		// The checkbox starts from the manager's current flag, so reopening the popup shows the
		// live setting rather than a default.
		CheckBox ignore_names_check_box = m_panel.CreateCheckBox(m_device_manager.m_ignore_device_names);
		// An ExpandFill container aligned to End takes the row's leftover width and pushes the
		// checkbox to the right edge while the label stays left; each checkbox row below repeats
		// this pattern.
		HBoxContainer ignore_names_right_pad = new HBoxContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			Alignment = BoxContainer.AlignmentMode.End
		};
		ignore_names_right_pad.AddChild(ignore_names_check_box);
		ignore_names_hbox.AddChild(ignore_names_right_pad);
		m_panel.AddChild(ignore_names_hbox);


		// global view rotation
		HBoxContainer global_rotate_hbox = m_panel.CreateHBox(new Vector2(300, 300), 15);
		global_rotate_hbox.AddChild(m_panel.CreateLabel("Use Global Rotation Axis: ", FONT_COLOR, HorizontalAlignment.Left));
		CheckBox global_rotate_check_box = m_panel.CreateCheckBox(m_camera.m_using_global_h_rotation);
		HBoxContainer global_rotate_right_pad = new HBoxContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			Alignment = BoxContainer.AlignmentMode.End
		};
		global_rotate_right_pad.AddChild(global_rotate_check_box);
		global_rotate_hbox.AddChild(global_rotate_right_pad);
		m_panel.AddChild(global_rotate_hbox);


		// invert horizontal rotation
		HBoxContainer invert_h_rot_hbox = m_panel.CreateHBox(new Vector2(300, 300), 15);
		invert_h_rot_hbox.AddChild(m_panel.CreateLabel("Invert Horizontal Rotation: ", FONT_COLOR, HorizontalAlignment.Left));
		CheckBox invert_h_rot_checkbox = m_panel.CreateCheckBox(m_camera.m_invert_horizontal_rotation);
		HBoxContainer invert_h_rot_right_pad = new HBoxContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			Alignment = BoxContainer.AlignmentMode.End
		};
		invert_h_rot_right_pad.AddChild(invert_h_rot_checkbox);
		invert_h_rot_hbox.AddChild(invert_h_rot_right_pad);
		m_panel.AddChild(invert_h_rot_hbox);

		// invert vertical rotation
		HBoxContainer invert_v_rot_hbox = m_panel.CreateHBox(new Vector2(300, 300), 15);
		invert_v_rot_hbox.AddChild(m_panel.CreateLabel("Invert Vertical Rotation: ", FONT_COLOR, HorizontalAlignment.Left));
		CheckBox invert_v_rot_checkbox = m_panel.CreateCheckBox(m_camera.m_invert_vertical_rotation);
		HBoxContainer invert_v_rot_right_pad = new HBoxContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			Alignment = BoxContainer.AlignmentMode.End
		};
		invert_v_rot_right_pad.AddChild(invert_v_rot_checkbox);
		invert_v_rot_hbox.AddChild(invert_v_rot_right_pad);
		m_panel.AddChild(invert_v_rot_hbox);

		// ignore unconfigured devices
		HBoxContainer ignore_unconfigured_devices_hbox = new HBoxContainer();
		ignore_unconfigured_devices_hbox.AddChild(m_panel.CreateLabel("Ignore Unconfigured Devices:", FONT_COLOR, HorizontalAlignment.Left));
		CheckBox ignore_unconfigured_check_box = m_panel.CreateCheckBox(m_device_manager.GetIgnoreUnconfiguredDevices());
		HBoxContainer ignore_unconfigured_devices_right_pad = new HBoxContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			Alignment = BoxContainer.AlignmentMode.End
		};
		ignore_unconfigured_devices_right_pad.AddChild(ignore_unconfigured_check_box);
		ignore_unconfigured_devices_hbox.AddChild(ignore_unconfigured_devices_right_pad);
		m_panel.AddChild(ignore_unconfigured_devices_hbox);

		// limit spammed messages
		HBoxContainer spam_limit_hbox = new HBoxContainer();
		spam_limit_hbox.AddChild(m_panel.CreateLabel("Limit Spammed Messages:", FONT_COLOR, HorizontalAlignment.Left));
		CheckBox spam_limit_checkbox = m_panel.CreateCheckBox(m_message_window.m_is_spam_limiting);
		HBoxContainer spam_limit_right_pad = new HBoxContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			Alignment = BoxContainer.AlignmentMode.End
		};
		spam_limit_right_pad.AddChild(spam_limit_checkbox);
		spam_limit_hbox.AddChild(spam_limit_right_pad);
		m_panel.AddChild(spam_limit_hbox);

		// print log viewer messages to terminal
		HBoxContainer terminal_print_messages_hbox = new HBoxContainer();
		terminal_print_messages_hbox.AddChild(m_panel.CreateLabel("Log Viewer Messages Externally:", FONT_COLOR, HorizontalAlignment.Left));
		CheckBox terminal_print_checkbox = m_panel.CreateCheckBox(m_message_window.m_is_printing_to_terminal);
		HBoxContainer terminal_print_right_pad = new HBoxContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			Alignment = BoxContainer.AlignmentMode.End
		};
		terminal_print_right_pad.AddChild(terminal_print_checkbox);
		terminal_print_messages_hbox.AddChild(terminal_print_right_pad);
		m_panel.AddChild(terminal_print_messages_hbox);

		// auto hide message window
		HBoxContainer auto_hide_message_window_hbox = m_panel.CreateHBox(new Vector2(300, 300), 15);
		Label auto_hide_message_label = m_panel.CreateLabel("Auto Show/Hide Message Window:", FONT_COLOR, HorizontalAlignment.Left);
		auto_hide_message_window_hbox.AddChild(auto_hide_message_label);
		CheckBox message_window_auto_hide_check_box = m_panel.CreateCheckBox(m_message_window.GetIsAutoHideEnabled());
		HBoxContainer auto_hide_message_right_pad = new HBoxContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			Alignment = BoxContainer.AlignmentMode.End
		};
		auto_hide_message_right_pad.AddChild(message_window_auto_hide_check_box);
		auto_hide_message_window_hbox.AddChild(auto_hide_message_right_pad);
		m_panel.AddChild(auto_hide_message_window_hbox);

		// color scheme dropdown
		HBoxContainer color_scheme_hbox = m_panel.CreateHBox(new Vector2(300, 300), 15);
		color_scheme_hbox.AddChild(m_panel.CreateLabel("UWB Heatmap Color Scheme: ", FONT_COLOR, HorizontalAlignment.Left));

		HBoxContainer color_scheme_picker_hbox = m_panel.CreateHBox(new Vector2(300, 300), 15);
		color_scheme_picker_hbox.Alignment = BoxContainer.AlignmentMode.Begin;
		OptionButton color_dropdown = new();

		// The ids match the item indices, and Apply sends Selected, which is an index, as the
		// scheme number, so reordering these items changes which scheme each stored number means.
		color_dropdown.AddItem("Green to Red", 0);
		color_dropdown.AddItem("Thermal", 1);
		color_dropdown.AddItem("Blue Monochrome", 2);

		// Selected is an index, so a stored scheme of 1 selects the second item, Thermal.
		color_dropdown.Selected = m_device_manager.m_heatmap_color_scheme;

		color_scheme_picker_hbox.AddChild(color_dropdown);
		m_panel.AddChild(color_scheme_hbox);
		m_panel.AddChild(color_scheme_picker_hbox);

		// sliders
		AddSliderRow("Message Window Font Size:", m_message_window.GetFontSizeString(), 
			MESSAGE_WINDOW_FONT_SIZE_RANGE[0], MESSAGE_WINDOW_FONT_SIZE_RANGE[1], 1, ref m_message_window_font_size_entry, Panel.INT_OR_FLOAT_REGEX);

		// A step of 0.1 lets this scale take fractional values such as 2.5 within 1 to 10, and
		// Apply reads it back with ToFloat, while the other two rows use ToInt.
		AddSliderRow("Device Serial Numbers Scale:", m_device_manager.m_serial_number_size_scale.ToString(), 
			DEVICE_SERIAL_NUMBER_SIZE_RANGE[0], DEVICE_SERIAL_NUMBER_SIZE_RANGE[1], 0.1, ref m_serial_number_size_entry, Panel.INT_OR_FLOAT_REGEX);

		AddSliderRow("Max Framerate:", m_camera.GetMaxFramerate().ToString() ?? "",
			MAX_FRAMERATE_RANGE[0], MAX_FRAMERATE_RANGE[1], 1, ref m_max_framerate_textbox, Panel.INT_OR_FLOAT_REGEX);

		// apply settings button
		HBoxContainer apply_hbox = m_panel.CreateHBox(new Vector2(300, 300), seperation: 25);
		apply_hbox.Alignment = BoxContainer.AlignmentMode.Center;

		// The lambda reads every control only when the button is clicked, not when it is built, so
		// it sends whatever the user changed after the popup opened.
		Button apply_settings_button = m_panel.CreateButton("Apply", () =>
			ApplyUserPreferences(
				ignore_names_check_box.ButtonPressed,
				global_rotate_check_box.ButtonPressed,
				invert_h_rot_checkbox.ButtonPressed,
				invert_v_rot_checkbox.ButtonPressed,
				ignore_unconfigured_check_box.ButtonPressed,
				message_window_auto_hide_check_box.ButtonPressed,
				spam_limit_checkbox.ButtonPressed,
				terminal_print_checkbox.ButtonPressed,
				color_dropdown.Selected,
				m_message_window_font_size_entry.Text.ToInt(),
				m_serial_number_size_entry.Text.ToFloat(),
				m_max_framerate_textbox.Text.ToInt()
			));

		apply_settings_button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
		apply_hbox.AddChild(apply_settings_button);
		m_panel.AddChild(apply_hbox);
	}

	/// <summary>
	/// Takes already converted values, so the caller turns text fields into numbers before the
	/// call; the save at the end runs after every setter.
	/// </summary>
	public void ApplyUserPreferences(bool ignore_names, bool global_rotate, bool invert_h_rot, bool invert_v_rot, bool ignore_unconfigured_devices,
		bool auto_hide_message_window, bool spam_limit, bool print_to_terminal, int color_scheme, int message_window_font_size, float serial_number_size, int max_framerate)
	{
		// apply changes
		m_device_manager.ToggleDeviceNames(ignore_names);
		m_device_manager.SetIgnoreUnconfiguredDevices(ignore_unconfigured_devices);

		m_camera.ToggleRotationAxis(global_rotate);
		m_camera.ToggleInvertedHRotation(invert_h_rot);
		m_camera.ToggleInvertedVRotation(invert_v_rot);
		m_camera.SetMaxFramerate(max_framerate);

		m_message_window.UpdateFontSize(message_window_font_size);
		m_message_window.SetAutoHide(auto_hide_message_window);
		m_message_window.ToggleSpamLimit(spam_limit);
		m_message_window.ToggleTerminalPrint(print_to_terminal);

		m_device_manager.UpdateAllDeviceSerialNumberScale(serial_number_size);
		m_device_manager.m_heatmap_color_scheme = color_scheme;

		// save preferences to user preferences file (user_preferences.json)
		m_device_manager.m_config_loader.SaveUserPreferences(ConfigLoader.DEFAULT_USER_PREF_FILENAME);
	}

	/// <summary>
	/// Adds a label above a horizontal pair made of a slider and a text field, seeds both from
	/// default_value, and links them so that each edit is forwarded to the panel along with the
	/// other control.
	/// </summary>
	private void AddSliderRow(string slider_text, string default_value, int min,
		int max, double steps, ref LineEdit member_to_set, Regex validation_sequence)
	{
		var slider_vbox = new VBoxContainer();
		slider_vbox.AddChild(m_panel.CreateLabel(slider_text, Godot.Colors.Black, HorizontalAlignment.Left));

		var slider_and_text_container = new HBoxContainer();
		slider_vbox.AddChild(slider_and_text_container);

		var slider = m_panel.CreateSlider(min, max, steps, min_size: SLIDER_MIN_SIZE);
		// default_value must parse as a double here, e.g. "24" gives 24.0; the text field starts
		// with the same string.
		slider.Value = Double.Parse(default_value);
		slider_and_text_container.AddChild(slider);

		var field_entry = new LineEdit { Text = default_value };
		// Assigning through ref stores the field in the caller's member as well as in this local.
		member_to_set = field_entry;
		field_entry.SelectAllOnFocus = true;
		slider_and_text_container.AddChild(field_entry);

		m_panel.AddChild(slider_vbox);

		// Use local lambdas to forward logic, add signals
		slider.ValueChanged += (new_val) => m_panel.AlteredSlider(new_val, field_entry, val => { });
		field_entry.TextChanged += (new_text) => m_panel.EnteredSliderInput(new_text, min, max, field_entry, slider, val => { }, validation_sequence);
	}
}
