/*
 * Builds a Godot panel for one receiver's settings: a title, an optional Delete button, and three
 * text fields for an IP address, a port and an interface address, nested in horizontal and
 * vertical containers. Each field recolours its own text while it is edited and marks the parent
 * popup's settings as changed. IsValid re-runs the same three checks together so a caller can tell
 * whether all values are usable. UpdateTitle renumbers the title downwards, and the delete action
 * passed to the constructor receives this panel when its button is pressed.
 */
using Godot;
using System;
using System.Net.Sockets;
using System.Text.RegularExpressions;


public partial class NetworkSettingSubpanel : Panel
{
    // References
    NetworkSettingsPopup m_parent_popup = null;
    /// <summary>
    /// These three entries are filled through AddField's ref parameter during construction, so they
    /// are set by the time IsValid reads them.
    /// </summary>
    public LineEdit m_ip_entry = null;
    public LineEdit m_port_entry = null;
    public LineEdit m_interface_entry = null;
    /// <summary>
    /// Stays null when the panel is built with deletable false.
    /// </summary>
    Button m_delete_receiver_button = null;
    int m_receiver_num = 0;
    Label m_title_label = null;

    // Constant
    const int IP_SEPARATION = 40;
    /// <summary>
    /// Gap between a field's label and its entry, chosen per row; IP_SEPARATION also spaces the
    /// title from the Delete button.
    /// </summary>
    const int PORT_SEPARATION = 87;
    const int INTERFACE_SEPARATION = 50;
    const int INDENTATION_AMOUNT = 6;
    Vector2 TEXT_INPUT_MIN_SIZE = new Vector2(140, 0);
    Color FONT_COLOR = Godot.Colors.Black;

    /// <summary>
    /// Four dot-separated groups of one to three decimal digits with nothing before or after, such
    /// as 192.168.1.10.
    /// </summary>
    readonly Regex IP_ADDRESS_FORMAT = new Regex(@"^(?:[0-9]{1,3}\.){3}[0-9]{1,3}$");
    /// <summary>
    /// One to five digits only, and "0" is accepted; values above 65535, such as "99999", are
    /// refused where the port is checked.
    /// </summary>
    readonly Regex PORT_FORMAT = new Regex(@"^[0-9]{1,5}$");
    Color DEFAULT_TEXT_COLOR = Colors.WHITE;

    public NetworkSettingSubpanel(NetworkSettingsPopup parent, string title, int receiver_num, bool deletable, bool editable, Action<NetworkSettingSubpanel> DeleteMethod, string ip_value = "", string port_value = "", string interface_value = "")
    {
        m_parent_popup = parent;
        m_receiver_num = receiver_num;

        // Create a container for the title, and delete button
        HBoxContainer title_container = new HBoxContainer();
        title_container.AddThemeConstantOverride("separation", NetworkSettingSubpanel.IP_SEPARATION);

        // Add the title label
        m_title_label = CreateLabel(title, FONT_COLOR);
        title_container.AddChild(m_title_label);

        // Add the title container to the node
        AddChild(title_container);

        // Add Delete button if deletable
        if (deletable)
        {
            m_delete_receiver_button = new Button();
            m_delete_receiver_button.Text = "Delete";
            // The lambda hands this panel to the caller-supplied action, so removing it is left to
            // the caller.
            m_delete_receiver_button.Pressed += () => { DeleteMethod(this); };
            title_container.AddChild(m_delete_receiver_button);
        }

        // Create an indented container for fields
        HBoxContainer indent_container = CreateIndentationContainer(NetworkSettingSubpanel.INDENTATION_AMOUNT);

        // Add the fields container inside the indent container, then add it to the node
        VBoxContainer fields_container = new VBoxContainer();
        indent_container.AddChild(fields_container);
        AddChild(indent_container);

        // === IP ADDRESS ENTRY ===
        HBoxContainer ip_container = AddField("IP Address:", editable: editable, ref m_ip_entry, NetworkSettingSubpanel.IP_SEPARATION, TEXT_INPUT_MIN_SIZE, ValidateIp, ip_value);
        fields_container.AddChild(ip_container);

        // === PORT ENTRY ===
        HBoxContainer port_container = AddField("Port:", editable: editable, ref m_port_entry, NetworkSettingSubpanel.PORT_SEPARATION, TEXT_INPUT_MIN_SIZE, ValidatePort, port_value);
        fields_container.AddChild(port_container);

        // === INTERFACE ENTRY ===
        HBoxContainer interface_container = AddField("Interface:", editable: editable, ref m_interface_entry, NetworkSettingSubpanel.INTERFACE_SEPARATION, TEXT_INPUT_MIN_SIZE, ValidateInterface, interface_value);
        fields_container.AddChild(interface_container);
    }

    private HBoxContainer AddField(string title, bool editable, ref LineEdit member_to_set, int field_separation, Vector2 min_size, Action<string, LineEdit> ValidationMethod, string entry_text = "")
    {
        // Create a container for the title and entry
        HBoxContainer container = new HBoxContainer();
        container.AddThemeConstantOverride("separation", field_separation);

        // Add the field's title label
        Label field_label = CreateLabel(title, FONT_COLOR);
        container.AddChild(field_label);

        // Add the field's entry
        LineEdit field_entry = new LineEdit();
        field_entry.SelectAllOnFocus = true;
        // Assigning through the ref parameter is how the constructor gets m_ip_entry, m_port_entry
        // and m_interface_entry.
        member_to_set = field_entry;
        field_entry.MouseFilter = MouseFilterEnum.Stop;
        field_entry.Text = entry_text;
        field_entry.CustomMinimumSize = min_size;
        // Each edit first marks the popup's settings as changed and then recolours the entry
        // through the validator passed in; validation only changes the font colour and never
        // blocks typing.
        field_entry.TextChanged += (text) => { m_parent_popup.m_settings_changed = true; ValidationMethod(text, field_entry); };
        container.AddChild(field_entry);
        // With editable false the supplied text is still shown, but the user cannot change it.
        field_entry.Editable = editable;

        return container;
    }

    public void UpdateTitle()
    {
        // A number of 1 or less is left alone, so the title never drops below receiver 1.
        if (m_receiver_num <= 1)
        {
            return;
        }
        // For example, receiver 3 becomes 2 and the title reads "Udp Receiver 2:".
        m_receiver_num -= 1;
        m_title_label.Text = "Udp Receiver " + m_receiver_num + ":";
    }

    private void ValidateIp(string text, LineEdit entry)
    {
        if (!IP_ADDRESS_FORMAT.IsMatch(text) || text == "0.0.0.0")
        {
            entry.AddThemeColorOverride("font_color", Colors.INVALID_TEXT_COLOR);
        }
        else
        {
            entry.AddThemeColorOverride("font_color", DEFAULT_TEXT_COLOR);
        }
    }

    private void ValidatePort(string text, LineEdit entry)
    {
        // For example, "65535" passes both tests, "65536" matches the pattern but fails
        // UInt16.TryParse, and an empty field fails the pattern.
        if (!PORT_FORMAT.IsMatch(text) || !UInt16.TryParse(text, out _))
        {
            entry.AddThemeColorOverride("font_color", Colors.INVALID_TEXT_COLOR);
        }
        else
        {
            entry.AddThemeColorOverride("font_color", DEFAULT_TEXT_COLOR);
        }
    }

    private void ValidateInterface(string text, LineEdit entry)
    {
        // The address must first have the IPv4 shape and then be reported available by
        // NetworkInformation; failing either step gives the invalid colour.
        if (IP_ADDRESS_FORMAT.IsMatch(entry.Text))
        {
            if (NetworkInformation.InterfaceIsAvailable(NetworkInformation.ConvertStringToIPv4(entry.Text)))
            {
                entry.AddThemeColorOverride("font_color", DEFAULT_TEXT_COLOR);
            }
            else
            {
                entry.AddThemeColorOverride("font_color", Colors.INVALID_TEXT_COLOR);
            }
        }
        else
        {
            entry.AddThemeColorOverride("font_color", Colors.INVALID_TEXT_COLOR);
        }
    }

    public bool IsValid()
    {
        // Applies the same rules as the three validators and checks every field without returning
        // early; an empty field always makes the result false.
        bool valid = true;

        if (!IP_ADDRESS_FORMAT.IsMatch(m_ip_entry.Text) || m_ip_entry.Text == "0.0.0.0")
        {
            valid = false;
        }

        if (IP_ADDRESS_FORMAT.IsMatch(m_interface_entry.Text))
        {
            if (!NetworkInformation.InterfaceIsAvailable(NetworkInformation.ConvertStringToIPv4(m_interface_entry.Text)))
            {
                valid = false;
            }
        }
        else
        {
            valid = false;
        }

        if (!PORT_FORMAT.IsMatch(m_port_entry.Text) || !UInt16.TryParse(m_port_entry.Text, out _))
        {
            valid = false;
        }

        return valid;
    }

    /// <summary>
    /// Returns null when the panel was built without a Delete button.
    /// </summary>
    private Button GetDeleteButton()
    {
        return m_delete_receiver_button;
    }
}
