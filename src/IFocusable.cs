/// <summary>
/// An item in the scene that can be focused (selected), either a Device or an Object3D.
/// </summary>
public interface IFocusable
{
	void SetFocus(bool focus);
}
