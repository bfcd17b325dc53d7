/*
 * Shows a scrolling log of timestamped, coloured text rows that can be filtered by message type,
 * capped in size and faded out when idle, and saves its display preferences. Print, PrintLimited
 * and PrintCdpMessage build a Message and defer to PrintDeferred. PrintDeferred runs on the main
 * thread, builds the row, appends it to m_message_list and applies the filter and the row caps.
 * m_message_list holds the live rows oldest first, and filtering, the full-history toggle,
 * overflow hiding, clearing and font changes all walk it. A one-shot timer ends in FadeOut; a new
 * message (when auto-hide is on) or the mouse entering cancels the fade. Preferences travel as
 * JSON through Save and Load, registered with ConfigLoader.
 */
using System;
using Godot;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using Newtonsoft.Json;

public partial class MessageWindow : Control
{

	/// <summary>
	/// One displayed row. It keeps its container so hiding only toggles visibility without leaving
	/// the tree, and keeps both labels so font changes reach them.
	/// </summary>
	private class DisplayedMessageItem {
		public Message.MessageType m_message_type;
		public Godot.Label m_label;
		public HBoxContainer m_container;
		public Godot.Label m_timestamp_label;

		public DisplayedMessageItem(HBoxContainer container, Message.MessageType message_type, Godot.Label label, Godot.Label timestamp) {
			m_message_type = message_type;
			m_label = label;
			m_container = container;
			m_timestamp_label = timestamp;
		}

		public void HideMessage() {
			m_container.Visible = false;
		}

		public void ShowMessage() {
			m_container.Visible = true;
		}

		/// <summary>
		/// Both labels get the same size, so the timestamp and the text stay aligned.
		/// </summary>
		public void UpdateFontSize(int new_font_size) {
			m_label.AddThemeFontSizeOverride("font_size", new_font_size);
			m_timestamp_label.AddThemeFontSizeOverride("font_size", new_font_size);
		}
	}

	private VBoxContainer m_message_container;
	private ScrollContainer m_scroll_container;
	private NetworkManager m_network_manager;
	private ConfigLoader m_config_loader;

	private Control m_control_container; // the container for page controls

	/// <summary>
	/// One-shot timer created in _Ready; its timeout starts FadeOut.
	/// </summary>
	private Godot.Timer m_fade_out_timer;
	/// <summary>
	/// Modulate captured in _Ready. It is restored whenever a fade is cancelled, and
	/// ToggleVisibilityManually compares against it to detect a window that is fading or faded.
	/// </summary>
	private Godot.Color m_original_color;
	private CheckBox m_show_full_history_checkbox;
	private OptionButton m_message_type_dropdown;
	private Godot.Button m_clear_button;

	private bool m_is_auto_hide_enabled = true;
	/// <summary>
	/// Set by FadeOut and cleared by that tween's closing callback.
	/// </summary>
	private Tween m_fade_out_animation;

	/// <summary>
	/// Rows still alive, in insertion order; overflow logic relies on index 0 being the oldest.
	/// </summary>
	private List<DisplayedMessageItem> m_message_list = new List<DisplayedMessageItem>();
	private Message.MessageType m_unfiltered_message_type = Message.MessageType.ALL;

	private readonly Godot.Color BACKGROUND_COLOR = new Color(0f, 0, 0, 1); // essentially black
	private readonly Color FADED_COLOR = new Color(0f, 0, 0, 0.0f);

	/// <summary>
	/// ExpandWindow pairs this height with y -154; ShrinkWindow pairs 194 with y 0.
	/// </summary>
	private const int EXPANDED_WINDOW_SIZE_Y = 350;
	private const int DEFAULT_WINDOW_SIZE_Y = 194;
	private bool m_is_showing_full_history = false;
	private const int TIME_UNTIL_FADE_OUT = 15; // 15 seconds

	/// <summary>
	/// With full history off, at most 100 rows stay visible. CheckRemoveOldestMessage runs after
	/// each add, so the list settles at 999 rows.
	/// </summary>
	private const int SHOWN_MESSAGE_LIMIT = 100;
	private const int TOTAL_MESSAGE_LIMIT = 1000;

	public bool m_is_spam_limiting = true;
	public bool m_is_printing_to_terminal = false;

	private int m_font_size = 16;

	/// <summary>
	/// These ids must match the order of the AddItem calls and the mapping in
	/// ConvertDropdownIdToMessageType.
	/// </summary>
	const int ALL_DROPDOWN_ID = 0;
	const int INTERNAL_DROPDOWN_ID = 1;
	const int CDP_DROPDOWN_ID = 2;
	const int NONE_DROPDOWN_ID = 3;

	private readonly Godot.Vector2 EXPANDED_WINDOW_POSITION = new(0, -154);
	private readonly Godot.Vector2 DEFAULT_WINDOW_POSITION = new (0, 0);

	public override void _Ready()
	{
		m_control_container = GetNode<Control>("Control");
		m_network_manager = GetNode<NetworkManager>("../../NetworkManager");
		m_config_loader = GetNode<ConfigLoader>("../../ConfigLoader");

		// Lets ConfigLoader collect this window's preferences through Save and restore them
		// through Load.
		m_config_loader.UserPreferencesSubscribe(Save, Load);

		m_message_type_dropdown = GetNode<OptionButton>("Control/TopBarBackground/LeftHBox/MessageTypeOptions");
		m_message_type_dropdown.AddItem("All", ALL_DROPDOWN_ID);
		m_message_type_dropdown.AddItem("Internal", INTERNAL_DROPDOWN_ID);
		m_message_type_dropdown.AddItem("CDP", CDP_DROPDOWN_ID);
		m_message_type_dropdown.AddItem("None", NONE_DROPDOWN_ID);
		m_message_type_dropdown.Selected = ALL_DROPDOWN_ID;
		// ItemSelected passes the item index, which equals the id only because the ids 0 to 3 are
		// added in that order.
		m_message_type_dropdown.ItemSelected += (id) => {
			ApplyMessageFilter(ConvertDropdownIdToMessageType(id));
		};

		m_clear_button = GetNode<Godot.Button>("Control/TopBarBackground/RightHBox/Button");
		// Pass lets mouse events also reach the parents, and no focus keeps the button from taking
		// keyboard focus.
		m_clear_button.MouseFilter = MouseFilterEnum.Pass;
		m_clear_button.FocusMode = FocusModeEnum.None;
		m_clear_button.Pressed += ClearMessages;

		m_message_container = GetNode<VBoxContainer>("Control/ScrollContainer/VBoxContainer");

		m_show_full_history_checkbox = GetNode<CheckBox>("Control/TopBarBackground/LeftHBox/CheckBox");
		// Connected by method name, so ToggleShowFullHistory must keep its name and its single
		// bool parameter.
		m_show_full_history_checkbox.Connect("toggled", new Callable(this, "ToggleShowFullHistory"));
		m_scroll_container = GetNode<ScrollContainer>("Control/ScrollContainer");
		m_scroll_container.MouseFilter = MouseFilterEnum.Pass;
		m_original_color = Modulate;

		// Hovering cancels a pending or running fade and makes the window fully shown again.
		MouseEntered += () => {
			m_fade_out_timer.Stop();
			if (m_fade_out_animation != null)
			{
				m_fade_out_animation.Kill();
				Modulate = m_original_color;
				Visible = true;
			}
		};
		// Leaving the window restarts the full 15-second countdown, but only with auto-hide on.
		MouseExited += () => {
			if (m_is_auto_hide_enabled)
			{
				m_fade_out_timer.Start(TIME_UNTIL_FADE_OUT);
			}
		};

		// Started at once, so the window fades 15 seconds after loading unless it is touched
		// first.
		m_fade_out_timer = new Godot.Timer();
		m_fade_out_timer.OneShot = true;
		m_fade_out_timer.Timeout += () => { FadeOut(); };
		AddChild(m_fade_out_timer);
		m_fade_out_timer.Start(TIME_UNTIL_FADE_OUT);

		m_message_container.MouseFilter = MouseFilterEnum.Pass;
		// Stop keeps clicks from falling through to controls behind the window, while the children
		// set to Pass forward their events up to it.
		MouseFilter = MouseFilterEnum.Stop;
		MouseForcePassScrollEvents = false;
	}

	/// <summary>
	/// Callable from any thread; white is used when no colour is given. The type is sent as an int
	/// in the deferred arguments and received as MessageType.
	/// </summary>
	public void Print(string message_text, Color? color = null)
	{
		Color color_to_use = color ?? Colors.WHITE;
		Message message = new Message(message_text, color_to_use);

		// CallDeferred as to prevent a crash, as Print can be called by another thread.
		CallDeferred("PrintDeferred", [message.m_text, (int) message.m_type, message.m_color]);

	}

	/// <summary>
	/// With limiting on, TrySpam either returns IS_SPAM to drop the text or an id used as a prefix,
	/// so id 3 gives "(3) text". With limiting off, the limiter is not consulted.
	/// </summary>
	public void PrintLimited(string message_text, SpamLimiter limiter, Color? color = null) {
		if (m_is_spam_limiting) {
			int spam_id = limiter.TrySpam();

			if (spam_id != SpamLimiter.IS_SPAM) {
				Print($"({spam_id}) {message_text}", color);
			}
		} else {
			Print(message_text, color);
		}
	}

	/// <summary>
	/// Runs on the main thread through CallDeferred. Being async void, it returns at the frame wait
	/// and finishes the scrolling on the next frame.
	/// </summary>
	private async void PrintDeferred(string message_text, Message.MessageType message_type, Color message_color) {
		if (m_is_auto_hide_enabled)
		{
			// A negative time restarts the timer with its current wait time, which is the fade
			// delay set by earlier Start calls. A fade still running is stopped, or it would hide
			// the new message.
			m_fade_out_timer.Start(-1);
			m_fade_out_animation?.Kill();
			Modulate = m_original_color;
			Visible = true;
		}
		HBoxContainer container = new HBoxContainer();
		Godot.Label timestamp_label = new Label();
		// The time is read here, after the deferral, not when Print was called.
		timestamp_label.Text = $"[{Time.GetTimeStringFromSystem()}] ";
		timestamp_label.AddThemeFontSizeOverride("font_size", m_font_size);
		timestamp_label.AddThemeColorOverride("font_color", Colors.MESSAGE_TIMESTAMP_COLOR);
		Godot.Label message_label = new Label();
		message_label.Text = message_text;
		message_label.AddThemeFontSizeOverride("font_size", m_font_size);
		message_label.AddThemeColorOverride("font_color", message_color);

		container.AddChild(timestamp_label);
		container.AddChild(message_label);

		DisplayedMessageItem item = new DisplayedMessageItem(container, message_type, message_label, timestamp_label);
		m_message_list.Add(item);

		bool was_filtered = false;
		// A row of another type is hidden under an active filter; was_filtered then skips
		// scrolling to it.
		if (m_unfiltered_message_type != item.m_message_type && m_unfiltered_message_type != Message.MessageType.ALL) {
			item.HideMessage();
			was_filtered = true;
		}

		m_message_container.AddChild(container);

		if (m_is_printing_to_terminal) {
			GD.Print($"{timestamp_label.Text}{message_text}");
		}

		// The total cap runs before the visible cap, so HideOverflowMessage indexes the already
		// trimmed list.
		CheckRemoveOldestMessage();
		HideOverflowMessage(); // if there are too many messages, hide those without hogging all of the memory by deleting them

		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); // deferring the below line of code does not appear to work so this is another alterntaive
		// The last child is the newest row, because rows are only ever appended.
		if (!was_filtered) m_scroll_container.EnsureControlVisible(m_message_container.GetChild<HBoxContainer>(m_message_container.GetChildCount() - 1));
		m_scroll_container.ScrollHorizontal = 0; // Scroll back to the left after scrolling down
	}

	/// <summary>
	/// Stores the filter, shows matching rows and hides the rest, then re-hides the oldest matches
	/// beyond 100 unless full history is on. NONE shows only rows typed NONE.
	/// </summary>
	private void ApplyMessageFilter(Message.MessageType type_to_keep) {
		m_unfiltered_message_type = type_to_keep;

		List<DisplayedMessageItem> shown_messages = new();
		for (int i = 0; i < m_message_list.Count; i++) {
			DisplayedMessageItem item = m_message_list[i];
			if (type_to_keep == Message.MessageType.ALL || item.m_message_type == type_to_keep) {
				shown_messages.Add(item);
				item.ShowMessage();
			} else {
				item.HideMessage();
			}
		}

		// Hide overflow messages. If there are too many messages and new filter has fewer messages than the limit,
		// then no extra messages need to be hidden. This prevents too many messages from appearing.
		if(shown_messages.Count > SHOWN_MESSAGE_LIMIT && !m_is_showing_full_history) {
			// With 130 matches, the oldest 30 are hidden, since shown_messages keeps list order.
			int num_overflow_messages = shown_messages.Count - SHOWN_MESSAGE_LIMIT;
			for (int i = 0; i < num_overflow_messages; i++) {
				shown_messages[i].HideMessage();
			}
		}
	}

	/// <summary>
	/// Tweens modulate to transparent over one second. The closing callback, with its own
	/// one-second delay, hides the window and clears the tween reference.
	/// </summary>
	private void FadeOut()
	{
		float time = 1;
		m_fade_out_animation = GetTree().CreateTween();
		m_fade_out_animation.TweenProperty(this, "modulate", FADED_COLOR, time);
		m_fade_out_animation.TweenCallback(Callable.From(() =>
		{
			m_fade_out_animation = null;
			Visible = false;
		})).SetDelay(time);
	}

	public void SetAutoHide(bool to_auto_hide)
	{
		m_is_auto_hide_enabled = to_auto_hide;
		if (m_is_auto_hide_enabled)
		{
			// -1 reuses the wait time already set by the 15-second Start calls.
			m_fade_out_timer.Start(-1);
		} else
		{
			// A fade still running is stopped too, so the window stays shown.
			m_fade_out_timer.Stop();
			m_fade_out_animation?.Kill();
			Modulate = m_original_color;
		}
	}

	/// <summary>
	/// Flips visibility, but a window whose modulate differs from the original (fading or faded) is
	/// forced visible instead. The timer restarts only if the window ends up visible, and modulate
	/// is then restored.
	/// </summary>
	public void ToggleVisibilityManually() {
		Visible = !Visible;
		if (Modulate != m_original_color)
		{
			Visible = true;
		}
		if (m_is_auto_hide_enabled)
		{
			if (Visible)
			{
				m_fade_out_timer.Start(TIME_UNTIL_FADE_OUT);
			} else
			{
				m_fade_out_timer.Stop();
			}
		}
		Modulate = m_original_color;
	}

	/// <summary>
	/// Resizes the window and shows or hides the oldest rows beyond 100. Below 100 rows it returns
	/// early. With 250 rows, turning it on shows rows 0 to 149.
	/// </summary>
	private void ToggleShowFullHistory(bool is_to_show) {
		m_is_showing_full_history = is_to_show;
		if (is_to_show) {
			ExpandWindow();
		} else {
			ShrinkWindow();
		}

		if (m_message_list.Count < SHOWN_MESSAGE_LIMIT) {
			// Nothing extra needs to be hidden/shown, so return;
			return;
		}

		int num_overflow_messages = m_message_list.Count - SHOWN_MESSAGE_LIMIT;

		if(is_to_show)
		{
			for(int i = 0; i < num_overflow_messages; i++)
			{
				m_message_list[i].ShowMessage();
			}
		} else {
			for(int i = 0; i < num_overflow_messages; i++)
			{
				m_message_list[i].HideMessage();
			}
		}

		// Re-hides rows of other types that the loops above showed, and with history off recounts
		// the overflow among the filtered rows.
		ApplyMessageFilter(m_unfiltered_message_type);
	}

	/// <summary>
	/// The filter, history and font settings are kept.
	/// </summary>
	private void ClearMessages() {
		foreach (DisplayedMessageItem item in m_message_list) {
			item.m_container.QueueFree();
		}

	 	m_message_list.Clear();
	}

	/// <summary>
	/// Runs once per new row. Without a filter it hides only index count-101, the row that just
	/// left the newest 100, so a count of 101 hides index 0.
	/// </summary>
	private void HideOverflowMessage() {
		if(m_is_showing_full_history) {
			return;
		}

		// With a type filter the overflow is counted among the rows of that type.
		if (m_unfiltered_message_type != Message.MessageType.ALL) {
			ApplyMessageFilter(m_unfiltered_message_type);
			return;
		}

		if (m_message_list.Count > SHOWN_MESSAGE_LIMIT) {
			m_message_list[m_message_list.Count - SHOWN_MESSAGE_LIMIT - 1].HideMessage();
		}
	}

	/// <summary>
	/// Removes at most one row, which is enough because each call follows a single add.
	/// </summary>
	private void CheckRemoveOldestMessage() {
		if (m_message_list.Count > TOTAL_MESSAGE_LIMIT - 1) {
			m_message_list[0].m_container.QueueFree();
			m_message_list.RemoveAt(0);
		}
	}

	/// <summary>
	/// Decodes the item's data, strips NUL characters, tags the message with the serial number and
	/// the CDP colour, then defers just as Print does.
	/// </summary>
	public void PrintCdpMessage(uint serial_number, uint sequence, CdpDataItem data_item) {
		CdpLogMessage message = new CdpLogMessage(data_item.GetData());
		message.mMessage = message.mMessage.Replace("\0", string.Empty);
		Message cdp_message = new Message(message.mMessage, serial_number, Colors.CDP_MESSAGE_COLOR);

		CallDeferred("PrintDeferred", [cdp_message.m_text, (int) cdp_message.m_type, cdp_message.m_color]);
	}

	/// <summary>
	/// Stored for rows created later and applied to every existing row.
	/// </summary>
	public void UpdateFontSize(int new_font_size) {
		m_font_size = new_font_size;
		foreach(DisplayedMessageItem message_item in m_message_list) {
			message_item.UpdateFontSize(new_font_size);
		}
	}

	/// <summary>
	/// Returns only a key and its value, for example
	/// "message_window_settings":{"font_size":16,...}, not an enclosing object.
	/// </summary>
	private string Save()
	{
		var window_settings = new
		{
			font_size = m_font_size,
			auto_hide = m_is_auto_hide_enabled,
			limit_spam = m_is_spam_limiting,
			print_to_terminal = m_is_printing_to_terminal,
		};

		return $"\"message_window_settings\":{JsonConvert.SerializeObject(window_settings)}";
	}

	/// <summary>
	/// Parses the whole preferences object and applies each setting only when it is present,
	/// through the runtime setters so timers and labels update.
	/// </summary>
	public void Load(string data)
	{
		var json_object = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(data);
		var window_settings = json_object["message_window_settings"];
		if (window_settings is not null) {
			if (window_settings["font_size"] != null) {
				m_font_size = (int)(window_settings["font_size"]);
				UpdateFontSize(m_font_size);
			}

			if (window_settings["auto_hide"] != null) {
				SetAutoHide((bool)window_settings["auto_hide"]);
			}

			if (window_settings["limit_spam"] != null) {
				ToggleSpamLimit((bool)window_settings["limit_spam"]);
			}

			if (window_settings["print_to_terminal"] != null) {
				ToggleTerminalPrint((bool)window_settings["print_to_terminal"]);
			}
		}
	}

	private void ExpandWindow() {
		// The width follows the viewport width at the time of the call.
		m_control_container.Size = new Vector2(GetViewportRect().Size.X, EXPANDED_WINDOW_SIZE_Y);
		m_control_container.Position = EXPANDED_WINDOW_POSITION;
	}

	private void ShrinkWindow() {
		m_control_container.Size = new Vector2(GetViewportRect().Size.X, DEFAULT_WINDOW_SIZE_Y);
		m_control_container.Position = DEFAULT_WINDOW_POSITION;
	}

	private Message.MessageType ConvertDropdownIdToMessageType(long id) {
		switch (id) {
			case ALL_DROPDOWN_ID: return Message.MessageType.ALL;
			case INTERNAL_DROPDOWN_ID: return Message.MessageType.INTERNAL;
			case CDP_DROPDOWN_ID: return Message.MessageType.CDP;
			case NONE_DROPDOWN_ID: return Message.MessageType.NONE;
			// Unknown ids fall back to showing everything.
			default: return Message.MessageType.ALL;
		}
	}

	public bool GetIsAutoHideEnabled() {
		return m_is_auto_hide_enabled;
	}

	public string GetFontSizeString() {
		return m_font_size.ToString();
	}

	/// <summary>
	/// These only store flags, which PrintLimited and PrintDeferred read on later messages.
	/// </summary>
	public void ToggleSpamLimit(bool limit_spam_messages) {
		m_is_spam_limiting = limit_spam_messages;
	}

	public void ToggleTerminalPrint(bool print_to_terminal) {
		m_is_printing_to_terminal = print_to_terminal;
	}
}
