using Godot;
using System;
using System.Collections.Generic;

public partial class DeviceSearchBox : VBoxContainer
{
    private LineEdit m_text; // LineEdit to input the serial number.
    private ItemList m_dropdown; // A dropdown below the line edit that shows  all the serial numbers in m_devices.m_device_dict that start with the same characters as the inputted text.
    private DeviceManager m_devices; // DeviceManager to check if entered serial number exists.
    private string m_prev_text = ""; // String to keep track of the changes made to the inputted text, so that the format can be change appropriately.
    public DeviceSearchBox(DeviceManager devices, int width, Action search_behavior = null)
    {
        m_devices = devices;
        SetSize(new Vector2(width, 50));

        m_text = new LineEdit();
        m_text.TextChanged += (text) => { FormatSerialNumber(text); FilterDeviceList(); };
        m_text.SetSize(new Vector2(width, 0));
        m_text.CustomMinimumSize = new Vector2(width, 0);
        m_text.TextSubmitted += (text_submitted) => { search_behavior?.Invoke(); };
        AddChild(m_text);

        m_dropdown = new ItemList();
        m_dropdown.SetSize(new Vector2(width, 50));
        m_dropdown.CustomMinimumSize = new Vector2(width, 140);
        m_dropdown.Visible = false;
        m_dropdown.ItemSelected += (index) =>
        {
            // Setting Text here does not fire TextChanged, so the list is filtered again only on
            // activation.
            m_text.Text = m_dropdown.GetItemText((int)index);
        };
        m_dropdown.ItemActivated += (index) =>
        {
            FilterDeviceList();
            m_dropdown.GrabFocus();
            search_behavior?.Invoke();
        };
        AddChild(m_dropdown);
    }

    // Adds a colon as the user inputs the serial number
    public void FormatSerialNumber(string text)
    {
        int cursor_pos = m_text.CaretColumn;
        // A length drop of exactly one counts as a deletion; anything else, including a paste or a
        // longer cut, is treated as added text.
        bool text_added = m_prev_text.Length - text.Length != 1;
        string res = text.ToUpper();
        
        // Colons were automatically added by the program
        if ((res.Length == SerialNumber.FIRST_COLON_INDEX + 1 && res[SerialNumber.FIRST_COLON_INDEX] == ':') || (res.Length == SerialNumber.SECOND_COLON_INDEX + 1 && res[SerialNumber.SECOND_COLON_INDEX] == ':'))
        {
            m_prev_text = res;
            return;
        }

        // Cleanly remove colons when backspace is pressed
        if ((text_added && cursor_pos > 0 && !IsHex(res[cursor_pos - 1])) || (!text_added && RemovedColon(res)))
        {
            res = res.Remove(cursor_pos - 1, 1);
            cursor_pos--;
        }

        // The caret moves back over the colons before it, which are removed with the others.
        cursor_pos -= res.Substring(0, cursor_pos).Split(':').Length - 1;
        res = res.Replace(":", ""); // Remove Colons

        // Insert Colons
        if (res.Length > SerialNumber.FIRST_COLON_INDEX)
        {
            // Colons come after every two chars, for example "AB12C" becomes "AB:12:C". The caret
            // moves past an inserted colon only when the colon lands before it.
            res = res.Insert(SerialNumber.FIRST_COLON_INDEX, ":");
            if (cursor_pos > SerialNumber.FIRST_COLON_INDEX) cursor_pos++;
        }
        if (res.Length > SerialNumber.SECOND_COLON_INDEX)
        {
            res = res.Insert(SerialNumber.SECOND_COLON_INDEX, ":");
            if (cursor_pos > SerialNumber.SECOND_COLON_INDEX) cursor_pos++;
        }

        // Don't allow rest of the text to be written past the max length of the serial number.
        if (res.Length > SerialNumber.SERIAL_STRING_LENGTH)
        {
            res = res.Remove(SerialNumber.SERIAL_STRING_LENGTH);
        }

        m_text.Text = res;
        m_text.CaretColumn = cursor_pos;
        m_prev_text = res;
    }

    public void FilterDeviceList()
    {
        m_dropdown.Clear();

        List<string> list = new List<string>();
        // Create a list of all the devices that start with the same characters as the inputted text.
        foreach (uint serial in m_devices.m_device_dict.Keys)
        {     
            string device_serial = SerialNumber.ToString(serial);
            // Empty input matches nothing, so the dropdown stays empty until something is typed.
            bool starts_with = m_text.Text.Length > 0;
            for (int i = 0; i < m_text.Text.Length; i++)
            {
                // Input longer than the formatted serial would index past the end of
                // device_serial; the check in FormatSerialNumber keeps the input to ten chars.
                if (device_serial[i] != m_text.Text[i])
                {
                    starts_with = false;
                }
            }
            if (starts_with)
            {
                list.Add(device_serial);
            }
         }
        list.Sort();
        
        // Adding devices to dropdown.
        foreach (var device_serial in list)
        {
            m_dropdown.AddItem(device_serial);
        }

        // Don't show dropdown when it is empty OR the text has the max length.
        m_dropdown.Visible = ((m_dropdown.ItemCount > 0) && (m_text.Text.Length < SerialNumber.SERIAL_STRING_LENGTH));
    }

    // Checks if the colon exists in the inputted text by counting how many colons were in the previous text and the current text.
    private bool RemovedColon(string serial)
    {
        // Split returns one more piece than there are colons, hence the minus one.
        int prev_colon_count = m_prev_text.Split(':').Length - 1;
        int cur_colon_count = serial.Split(':').Length - 1;
        return prev_colon_count > cur_colon_count;
    }

    private bool IsHex(char character)
    {   
        return Char.IsDigit(character) || (character >= 'A' && character <= 'F');
    }

    public string GetText()
    {
        return m_text.Text;
    }
}
