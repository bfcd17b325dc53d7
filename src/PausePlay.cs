/*
 * Toggles the viewer between paused and resumed on each click, telling the device manager and
 * printing a message in the message window. It then shows a centred pause or play icon that fades
 * from opaque to transparent over one second. The paused flag is the only state the toggle reads.
 * The scene nodes are looked up in _Ready, so clicks must come after it.
 */
using Godot;
using System;

public partial class PausePlay : Godot.Node
{
    public DeviceManager m_device_manager;
    MessageWindow m_message_window;

    // UI
    public Button m_pause_play_button;
    /// <summary>
    /// Starts false, so the first click pauses; IsPaused reports this flag.
    /// </summary>
    bool m_is_paused;
    CompressedTexture2D m_pause_icon;
    CompressedTexture2D m_play_icon;
    Sprite2D m_pause_play_icon;
    readonly Vector2 PLAY_ICON_OFFSET = new Vector2(10, 0);
    const float ICON_FADE_TIME = 1.0f;
    float m_time_since_fade_start;

    public override void _Ready()
    {
        m_device_manager = GetNode<DeviceManager>("../Environment/DeviceManager");
        m_message_window = GetNode<MessageWindow>("../UserInterface/MessageWindow");

        // Load Icons
        m_pause_play_icon = GetNode<Sprite2D>("../UserInterface/PausePlayIcon");
        m_pause_icon = GD.Load<CompressedTexture2D>("res://Assets/pause_icon.png");
        m_play_icon = GD.Load<CompressedTexture2D>("res://Assets/play_icon.png");
    }

    public void PausePlayClicked()
    {
        if (!m_is_paused)
        {
            Pause();
            m_pause_play_icon.Texture = m_pause_icon;
            m_pause_play_icon.Position = GetViewport().GetVisibleRect().Size / 2;
        }
        else
        {
            Resume();
            m_pause_play_icon.Texture = m_play_icon;
            // The play icon sits 10 pixels right of centre, e.g. x = 650 on a 1280-wide viewport.
            m_pause_play_icon.Position = GetViewport().GetVisibleRect().Size / 2 + PLAY_ICON_OFFSET;
        }

        // Drives FadeIcon with alpha from 1.0 down to 0.0 over ICON_FADE_TIME, easing in
        // quadratically so the fade starts slowly.
        CreateTween()
        .SetParallel(true)
        .SetEase(Tween.EaseType.In)
        .SetTrans(Tween.TransitionType.Quad)
        .TweenMethod(Callable.From((float new_alpha) => {
            FadeIcon(new_alpha);
        }), 1.0f, 0.0f, ICON_FADE_TIME);
    }

    void Pause()
    {
        m_is_paused = true;
        m_device_manager.SetPaused();
        m_message_window.Print("Viewer Paused");
    }

    void Resume()
    {
        m_is_paused = false;
        m_device_manager.SetResumed();
        m_message_window.Print("Viewer Resumed");
    }

    public bool IsPaused()
    {
        return m_is_paused;
    }

    void FadeIcon(float new_alpha)
    {
        // Only alpha changes; the colour's RGB is read and written back unchanged.
        Color modulation = m_pause_play_icon.Modulate;
        modulation.A = new_alpha;
        m_pause_play_icon.Modulate = modulation;
    }
}
