using Godot;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

public class ObjectProperties
{

    public ObjectProperties()
    {
        
    }

    /// <summary>
    /// Stored as the enum name in JSON rather than its number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
	public Object3D.ObjectType m_type;

    public bool m_object_locked;

    public Vector3 m_position = Vector3.Zero;

    public Vector3 m_rotation = Vector3.Zero;

    public Vector3 m_scale = Vector3.One;

    public ObjectColor m_color = new ObjectColor(Colors.WHITE);

    /// <summary>
    /// Defaults to 1.
    /// </summary>
    public float m_transparency = 1;

    public bool m_aspect_ratio_locked = true;


    public string m_file_path = "";

    public CdpDrawPrism m_cdp_object_data;

}

/// <summary>
/// Holds only RGB, so a saved colour carries no alpha; transparency is kept separately in
/// ObjectProperties.
/// </summary>
public class ObjectColor
{
    //Kept the setter on these properties not for the object color class, but for object color to json deserialization specifically
    public float R {get; set;}

    public float G {get; set;}

    public float B {get; set;}

    public ObjectColor(Color color)
    {
        R = color.R;
        G = color.G;
        B = color.B;
    }

    //Converts the object color into a Godot Color. The alpha parameter will always be 1
    public Color ToColor()
    {
        return new (R, G, B, 1);
    }
}
