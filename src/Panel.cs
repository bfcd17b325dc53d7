/*
 * Builds Godot controls and keeps each slider in step with its text field. The factory methods
 * each return a new control with its colors and callbacks set, and the caller must add it to the
 * tree. When a slider moves, AlteredSlider copies the value into the linked LineEdit. When text is
 * typed, EnteredSliderInput checks it against one of the regex patterns, clamps it to the range
 * and pushes it back to the slider. Both report the final value as a string to an update method
 * the caller passes in. CreateAcceptDialog is the one method that adds its control as a child
 * itself.
 */
using Godot;
using System;
using System.Text.RegularExpressions;

public partial class Panel : VBoxContainer {
	/// <summary>
	/// Matches unsigned whole numbers only, such as "42"; "-3" and "4.5" fail.
	/// </summary>
	public static readonly Regex INT_REGEX = new Regex(@"^[0-9]+$");
	public static readonly Regex SIGNED_INT_REGEX = new Regex(@"^[-]?[0-9]+$");
	/// <summary>
	/// Allows one optional fractional part with digits on both sides, so "3.5" matches but ".5" and
	/// "3." do not.
	/// </summary>
	public static readonly Regex INT_OR_FLOAT_REGEX = new Regex(@"^\d+(\.\d+)?$");
	public static readonly Regex SIGNED_INT_OR_FLOAT_REGEX = new Regex(@"^-?\d+(\.\d+)?$");

	private readonly Color CHECK_BOX_DISABLED_COLOR = new Color("#23232364");
	private readonly Color SLIDER_BACKGROUND_COLOR = new Color("#4B4B4B");
	private readonly Color SLIDER_SELECTED_COLOR = new Color("#969696");


	/// <summary>
	/// Makes the indent by filling the box with indentation_amount empty labels; zero or a negative
	/// amount gives an empty box.
	/// </summary>
	public HBoxContainer CreateIndentationContainer(int indentation_amount) {
		HBoxContainer indentation_container = new HBoxContainer();

		for (int i = 0; i < indentation_amount; i++) {
			indentation_container.AddChild(new Label());
		}

		return indentation_container;
	}

	public Label CreateLabel(string text, Color font_color, HorizontalAlignment alignment = HorizontalAlignment.Left) {
		Label new_label = new Label { Text = text };
		new_label.AddThemeColorOverride("font_color", font_color);
		new_label.HorizontalAlignment = alignment;

		return new_label;
	}

	public HBoxContainer CreateHBox(Vector2 size, int seperation = 15) {
		HBoxContainer new_row = new HBoxContainer();
		new_row.SetSize(size);
		new_row.AddThemeConstantOverride("separation", seperation);

		return new_row;
	}

	public CheckBox CreateCheckBox(bool toggled, BaseButton.ToggledEventHandler toggle_action = null) {
		CheckBox new_check_box = new CheckBox {
			ButtonPressed = toggled
		};

		if (toggle_action != null) {
			new_check_box.Toggled += toggle_action;
		}

		return new_check_box;
	}

	/// <summary>
	/// Each call makes a new ButtonGroup, so two buttons from this method do not exclude each other
	/// unless the caller gives them a shared group.
	/// </summary>
	public CheckBox CreateRadioButton() {
		CheckBox new_radio_button = new CheckBox {
			ToggleMode = true,
			ButtonGroup = new ButtonGroup()
		};

		return new_radio_button;
	}

	/// <summary>
	/// pressed_action must be a System.Action at run time, or the cast throws InvalidCastException.
	/// </summary>
	public Button CreateButton(string text, Delegate pressed_action = null) {
		Button new_button = new Button {
			Text = text
		};

		if (pressed_action != null) {
			new_button.Pressed += (System.Action) pressed_action;
		}

		return new_button;
	}

	public LinkButton CreateLinkButton(string url, Color link_color, string custom_text = null) {
		LinkButton link_button = new LinkButton();
		link_button.AddThemeColorOverride("font_color", link_color);
		link_button.Uri = url;
		// Shows the URL itself when no custom text is given.
		link_button.Text = custom_text == null ? url : custom_text;

		return link_button;
	}

	public HSlider CreateSlider(int min_value, int max_value, double? steps = null, Vector2? min_size = null) {
		HSlider new_slider = new HSlider {
			SizeFlagsHorizontal = SizeFlags.Expand,
			MinValue = min_value,
			MaxValue = max_value
		};

		// Without steps, the slider keeps its default Step.
		if (steps != null) {
			new_slider.Step = (double) steps;
		}

		if (min_size != null) {
			new_slider.CustomMinimumSize = (Vector2) min_size;
		}

		(new_slider.GetThemeStylebox("slider") as StyleBoxFlat).BgColor = SLIDER_BACKGROUND_COLOR;
		(new_slider.GetThemeStylebox("grabber_area") as StyleBoxFlat).BgColor = SLIDER_SELECTED_COLOR;
		(new_slider.GetThemeStylebox("grabber_area_highlight") as StyleBoxFlat).BgColor = SLIDER_SELECTED_COLOR;

		return new_slider;
	}

	/// <summary>
	/// Copies a slider move into its text field and reports the same value as a string.
	/// </summary>
	public void AlteredSlider(double new_val, LineEdit text_entry, Action<string> update_device_settings_method) {
		text_entry.Text = new_val.ToString();
		update_device_settings_method(new_val.ToString());
	}

	/// <summary>
	/// For example, with min 0 and max 100, "150" matches INT_REGEX but is above max, so the field
	/// is rewritten to "100", the slider is set to 100 and "100" is reported. Text such as "abc"
	/// fails the pattern and only changes the text color.
	/// </summary>
	public void EnteredSliderInput(string new_text, int min, int max, LineEdit field_entry, HSlider slider, Action<string> update_device_settings_method, Regex validation_sequence) {
		if (validation_sequence.IsMatch(new_text)) {
			double new_text_double = double.Parse(new_text);

			if (new_text_double >= min && new_text_double <= max) {
				// SetValueNoSignal does not emit value_changed, so handlers on the slider's value
				// are not run by this update.
				slider.SetValueNoSignal(new_text_double);
				// A value in range is reported exactly as typed.
				update_device_settings_method(new_text);
			}
			else if (new_text_double < min) {
				field_entry.Text = min.ToString();
				slider.SetValueNoSignal(min);
				update_device_settings_method(min.ToString());
			}
			else if (new_text_double > max) {
				field_entry.Text = max.ToString();
				slider.SetValueNoSignal(max);
				update_device_settings_method(max.ToString());
			}

			field_entry.AddThemeColorOverride("font_color", Colors.WHITE);
		}
		else {
			field_entry.AddThemeColorOverride("font_color", Colors.INVALID_TEXT_COLOR);
		}
	}

	public void CreateAcceptDialog(string title, Vector2I size, string dialog_text, string button_text, Action confirmed) {
		AcceptDialog new_accept_dialog = new AcceptDialog {
			PopupWindow = true,
			Title = title,
			Size = size,
			InitialPosition = Window.WindowInitialPosition.CenterScreenWithMouseFocus,
			DialogText = dialog_text,
			OkButtonText = button_text
		};

		// The caller's Confirmed handler is connected before the QueueFree handler below.
		new_accept_dialog.Confirmed += confirmed;
		new_accept_dialog.AddCancelButton("Cancel");
		// The dialog is freed once it is answered or closed.
		new_accept_dialog.Confirmed += new_accept_dialog.QueueFree;
		new_accept_dialog.Canceled += new_accept_dialog.QueueFree;

		new_accept_dialog.Show();
		AddChild(new_accept_dialog);
	}
}
