/// <summary>
/// A popup that belongs to one object; the Navbar keeps one linked popup of each type per object.
/// </summary>
public interface IObjectLinked
{
	string m_object_name { get; }
}
