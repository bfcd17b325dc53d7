using Godot;

/*
    Struct representing the message logged in log scroll
    Contains:
        alert type
        serial number
        message text
        message type (info, warning, error)
*/
public class Message
{
    public Color m_color;
    public uint m_serial_number;
    public string m_text;

    /*
        Different types of messages that we want to differentiate between when filtering in the log scroll and when keeping track of amount of messages (overflow logic detection)
    */
    public enum MessageType
    {
        /// <summary>
        /// Messages tied to a device serial number.
        /// </summary>
        CDP,
        /// <summary>
        /// Messages from the application itself, with serial number 0.
        /// </summary>
        INTERNAL,
        ALL,
        NONE,
        UNDEFINED
    }
    public MessageType m_type;

    /// <summary>
    /// m_color is left at its default value here.
    /// </summary>
    public Message()
    {
        this.m_serial_number = 0;
        this.m_text = "";
        this.m_type = MessageType.UNDEFINED;
    }

    public Message(string messageContent, Color color)
    {
        CreateInternalMessage(messageContent, color);
    }

    public Message(string messageContent, uint serialNumber, Color color)
    {
        CreateCDPMessage(messageContent, serialNumber, color);
    }

    public void CreateInternalMessage(string messageContent, Color color)
    {
        this.m_text = messageContent;
        this.m_serial_number = 0;
        this.m_type = MessageType.INTERNAL;
        this.m_color = color;
    }

    public void CreateCDPMessage(string messageContent, uint serialNumber, Color color)
    {
        this.m_text = messageContent;
        this.m_serial_number = serialNumber;
        this.m_type = MessageType.CDP;
        this.m_color = color;
    }
}
