using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Reflection;
using System.Linq;
using Godot;

// Which devices show their serial number labels; saved by name
public enum DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE
{
    SHOW_ALL,
    SHOW_ONLY_TAGS,
    SHOW_ONLY_ANCHORS,
    HIDE_ALL
}

// Class to store information about the settings for a device
public class DeviceSettings
{
    /// <summary>
    /// Fields keep their initializers, so a new instance holds the default values the resolvers
    /// compare against.
    /// </summary>
    public DeviceSettings()
    {
    }

    public bool m_auto_scale_devices = true;
    public float m_tag_scale = 0.25f;
    public float m_anchor_scale = 0.25f;
    public float m_tag_smoothing = 1.0f;
    public int m_quality_filter = 0;
    public int m_tag_time_until_gray = 5;
    public int m_tag_time_until_remove = 10;
    public float m_tag_trail_length = 2.0f;

    public string m_anchor_model_path = "";
    public string m_tag_model_path = "";

    // serial numbers of each individual device
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE m_show_serial_numbers;

    // color override of each individual device
    public bool m_using_custom_color;
    public CustomColor m_custom_color; // default to null

    /// <summary>
    /// Deep copy: m_custom_color gets a fresh CustomColor so edits to the copy never reach this
    /// instance, with its anchor flag carried over.
    /// </summary>
    public DeviceSettings Copy()
    {
        var return_settings = new DeviceSettings
        {
            m_using_custom_color = this.m_using_custom_color
        };
        // A null color stays null in the copy.
        if (m_custom_color != null)
        {
            return_settings.m_custom_color = new CustomColor();
            return_settings.m_custom_color.SetCustomColor(this.m_custom_color.GetCustomColor());
            return_settings.m_custom_color.SetBelongsToAnchor(this.m_custom_color.DoesBelongToAnchor());
        }
        return_settings.m_tag_smoothing = this.m_tag_smoothing;
        return_settings.m_quality_filter = this.m_quality_filter;
        return_settings.m_tag_time_until_gray = this.m_tag_time_until_gray;
        return_settings.m_tag_time_until_remove = this.m_tag_time_until_remove;
        return_settings.m_tag_trail_length = this.m_tag_trail_length;
        return_settings.m_auto_scale_devices = this.m_auto_scale_devices;
        return_settings.m_tag_scale = this.m_tag_scale;
        return_settings.m_anchor_scale = this.m_anchor_scale;
        return_settings.m_show_serial_numbers = this.m_show_serial_numbers;
        return_settings.m_tag_model_path = this.m_tag_model_path;
        return_settings.m_anchor_model_path = this.m_anchor_model_path;

        return return_settings;
    }

    public bool IsAnchor()
    {
        // Throws if m_custom_color is null, which is its default.
        return m_custom_color.DoesBelongToAnchor();
    }

    // merge but weight positively in favor of the new global settings - may want to use the actual state in some way 
    public void UpdateSettings(DeviceSettings previous_global_settings, DeviceSettings new_global_settings)
    {
        // model path, tag smoothing, chanel, color, quality filter, scale, model visibility, scale
        // give the device settings the new global settings value if they had that setting
        // i.e if the device had tag_smoothing of ANCHOR_DEFAULT_SMOOTHING, make it new_global_settings.tag_smoothing

        if (m_tag_smoothing == previous_global_settings.m_tag_smoothing)
        {
            // Each field moves to the new global value only if it still matched the previous
            // global value. A field the user changed per device keeps its own value, e.g.
            // smoothing 3 with old global 1 and new global 2 stays 3.
            m_tag_smoothing = new_global_settings.m_tag_smoothing;
        }
        if (m_quality_filter == previous_global_settings.m_quality_filter)
        {
            m_quality_filter = new_global_settings.m_quality_filter;
        }
        if (m_tag_time_until_gray == previous_global_settings.m_tag_time_until_gray)
        {
            m_tag_time_until_gray = new_global_settings.m_tag_time_until_gray;
        }
        if (m_tag_time_until_remove == previous_global_settings.m_tag_time_until_remove)
        {
            m_tag_time_until_remove = new_global_settings.m_tag_time_until_remove;
        }
        if (m_tag_trail_length == previous_global_settings.m_tag_trail_length)
        {
            m_tag_trail_length = new_global_settings.m_tag_trail_length;
        }
        if (m_tag_scale == previous_global_settings.m_tag_scale)
        {
            m_tag_scale = new_global_settings.m_tag_scale;
        }
        if (m_anchor_scale == previous_global_settings.m_anchor_scale)
        {
            m_anchor_scale = new_global_settings.m_anchor_scale;
        }
        if (m_tag_model_path == previous_global_settings.m_tag_model_path)
        {
            m_tag_model_path = new_global_settings.m_tag_model_path;
        }
        if (m_anchor_model_path == previous_global_settings.m_anchor_model_path)
        {
            m_anchor_model_path = new_global_settings.m_anchor_model_path;
        }
        // this has slightly different functionality - if toggled, it will update all devices
        m_show_serial_numbers = new_global_settings.m_show_serial_numbers; // override all existing setting to new setting
    }
}

/// <summary>
/// Writes a device settings field only when it differs from the default instance passed in, so the
/// saved JSON holds overrides only.
/// </summary>
public class DeviceSettingsContractResolver : DefaultContractResolver
{
    private readonly DeviceSettings m_default_settings;
    
    // since CustomColor is itself a class, every time ReceiverSettings file is opened, new instances of CustomColor will be created, thus creating custom_color property in all new files
    // we only want to add custom_color to the device settings if the corresponding custom_color does not have the same default values as the tag and anchor color
    CustomColor tag_default_color = new CustomColor();
    CustomColor anchor_default_color = new CustomColor();

    /// <summary>
    /// These are CustomColor's own field names. They are left alone here so their values are never
    /// checked against DeviceSettings defaults.
    /// </summary>
    private readonly string[] NESTED_DEVICE_SETTINGS = { "R", "G", "B", "belongs_to_anchor" };
    // we need this because m_auto_scale_devices is technically a device setting in ReceiverSettings.json, but we don't want to save/write these values in DeviceSettings.json
    private readonly string[] IGNORED_DEVICE_SETTINGS = { "m_auto_scale_devices" };

    public DeviceSettingsContractResolver(DeviceSettings defaults)
    {
        m_default_settings = defaults;
        anchor_default_color.SetCustomColor(Colors.ANCHOR_ACTIVE);
        anchor_default_color.SetBelongsToAnchor(true);
        tag_default_color.SetCustomColor(Colors.TAG_ACTIVE);
        tag_default_color.SetBelongsToAnchor(false);
    }

    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        JsonProperty property = base.CreateProperty(member, memberSerialization);

        // only write if it does NOT have the same value as the default settings 
        // skip writing properties with the default value
        if (member.Name == "m_custom_color")
        {
            // pass in the object so you can retrieve member value
            property.ShouldSerialize = instance =>
            {
                // A device with no custom color set holds null here, and null is not written.
                var custom_color_instance = (CustomColor)GetValue(member, instance);

                // even if the anchor isn't using the custom color, a custom CustomColor will be made if the user enables color mode and swithces between tag and anchor color (need to switch this to update active, inactive, etc. colors)
                // to make sure the ONLY time that a custom color was created is when the user creates a custom random color
                return custom_color_instance != null && !custom_color_instance.Equals(anchor_default_color) && !custom_color_instance.Equals(tag_default_color);
            };
        }
        else if (!NESTED_DEVICE_SETTINGS.Contains(member.Name) && !IGNORED_DEVICE_SETTINGS.Contains(member.Name))
        {
            // m_custom_color is a CustomColor class
            // need to get value so writer doesn't think the members have 0 as their value (will make a logical error with the equality operator if not writing a custom color)
            // another way to implement it would be to override the equality operator to include semantics
            object default_value = GetValue(member, m_default_settings);
            property.ShouldSerialize = instance =>
            {
                // Uses object.Equals on boxed values, so floats compare exactly. Strings compare
                // by content.
                return !object.Equals(GetValue(member, instance), default_value);
            };
        }
        else if (IGNORED_DEVICE_SETTINGS.Contains(member.Name))
        {
            // will never serialize because ignore
            property.ShouldSerialize = instance =>
            {
                return false;
            };
        }

        return property;
    }

    /// <summary>
    /// Only fields and properties are supported. Any other member kind throws.
    /// </summary>
    private object GetValue(MemberInfo member, object obj)
    {
        if (member is PropertyInfo property)
        {
            return property.GetValue(obj);
        }
        else if (member is FieldInfo field)
        {
            return field.GetValue(obj);
        }
        else
        {
            throw new ArgumentException("MemberInfo must be of type PropertyInfo or FieldInfo", nameof(member));
        }
    }
}

public class GlobalSettingsContractResolver : DefaultContractResolver
{
    /// <summary>
    /// Global settings never save a color.
    /// </summary>
    private readonly string[] IGNORED_GLOBAL_SETTINGS = { "m_custom_color" };
    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        JsonProperty property = base.CreateProperty(member, memberSerialization);

        if (IGNORED_GLOBAL_SETTINGS.Contains(member.Name))
        {
            property.ShouldSerialize = instance =>
            {
                return false;
            };
        }

        return property;        
    }
}

public class CustomColor
{
    public float R = 0.0f;
    public float G = 0.0f;
    public float B = 0.0f;

    /// <summary>
    /// Not saved to JSON, so after loading, every color reads as a tag color until
    /// SetBelongsToAnchor is called.
    /// </summary>
    [JsonIgnore]
    public bool belongs_to_anchor = false;

    public Color GetCustomColor()
    {
        // Alpha is always 1 because only RGB is stored.
        return new Color(R, G, B, 1.0f);
    }

    public void SetCustomColor(Color new_color)
    {
        R = new_color.R;
        G = new_color.G;
        B = new_color.B;
    }

    public void SetCustomColor(float r, float g, float b)
    {
        R = r;
        G = g;
        B = b;
    }

    public void SetBelongsToAnchor(bool belongs_to_anchor)
    {
        this.belongs_to_anchor = belongs_to_anchor;
    }

    public bool DoesBelongToAnchor()
    {
        return belongs_to_anchor;
    }

    /// <summary>
    /// Equals is overridden without GetHashCode, so do not use CustomColor as a key in hashed
    /// collections.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (this == obj) 
        {
            return true;
        }
        if (obj == null) 
        {
            return false;
        }
        
        var color = obj as CustomColor;
        if (color == null)
        {
            return false;
        }

        return (this.R == color.R && this.G == color.G && this.B == color.B && this.belongs_to_anchor == color.belongs_to_anchor);
    }
}
