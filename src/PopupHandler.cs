/*
 * Tracks open popups in a list whose last entry counts as the topmost, reordering it on focus and
 * using it for Escape handling and for cascading where new popups appear.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class PopupHandler : Control
{
    public List<Popup> m_popups;

    private readonly Vector2 POSITION_OFFSET = new Vector2(25, 25);

    public PopupHandler() 
    {
        m_popups = new List<Popup>();
    }

    /// <summary>
    /// Emitting pressed on the topmost popup's close button closes it as a click would; true tells
    /// the caller Escape was consumed, false means no popup was open.
    /// </summary>
    public bool HandleEscapeInput()
    {
        if (m_popups.Count > 0)
        {
            m_popups[^1].GetCloseButton().EmitSignal("pressed");
            return true;
        }
        return false;
    }

    public void OnPopupInput(InputEvent @event, Popup popup)
    {
        // Only a left button release refocuses the popup.
        if (@event is InputEventMouseButton && @event.IsReleased() && ((InputEventMouseButton)@event).ButtonIndex == MouseButton.Left)
        {
            FocusPopup(popup);
        }
    }

    public void FocusPopup(Popup popup)
    {
        // A popup not in the list gives -1 and is ignored; otherwise it moves to the end.
        int index = m_popups.IndexOf(popup);
        if (index >= 0)
        {
            Popup popup_to_top = m_popups[index];
            m_popups.RemoveAt(index);
            m_popups.Add(popup_to_top);
        }
    }

    public void AddPopup(Popup to_add)
    {
        // A new popup is placed 25,25 right of and below the current topmost one; the first keeps
        // its own position.
        if (m_popups.Count > 0)
        {
            to_add.Position = m_popups[^1].Position + POSITION_OFFSET;
        }
        m_popups.Add(to_add);
    }

    public void RemovePopup(Popup to_remove)
    {
        m_popups.Remove(to_remove);
    }
}
