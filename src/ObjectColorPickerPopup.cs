using Godot;

/// <summary> UI popup to manage color of a model object that is not controlled by a device. </summary>
public partial class ObjectColorPickerPopup : ColorPickerPopup, IObjectLinked
{
	private ObjectManager m_objects;
	public string m_object_name { get; set; }

	public ObjectColorPickerPopup(Color starting_color, string name, ObjectManager objects) : base(starting_color)
	{
		m_object_name = name;
		m_objects = objects;
		m_color_picker.ColorChanged += (color) => {
			HandleUiFocus();
			// A name missing from the dictionary drops the change silently.
			if (m_objects.m_object_dict.ContainsKey(name))
			{
				// The model keeps the alpha it had when the popup opened, and only the picked RGB
				// is applied.
				m_objects.m_object_dict[name].SetColor( new Color(color, starting_color.A) );
			}
		};
	}
}
