/*
 * Builds a draggable dialog window in code: a grey background, framing textures, a scrollable
 * content panel, a close button and a title label, in one of two fixed layouts chosen by the small
 * flag. Subclasses put their content into m_panel and text into m_title_label, while the owner
 * listens to the button from GetCloseButton and to m_move_to_top_signal. A mouse press on the
 * frame starts a drag that _GuiInput follows on mouse motion, and _Process clamps the position
 * every frame so part of the window stays inside the viewport.
 */
using Godot;

public abstract partial class Popup : Control
{
    private const string GRID_PATH = "ScrollContainer/GridContainer";
    private const string SCROLL_PATH = "ScrollContainer";
    protected ScrollContainer m_scroll_container;
    protected Panel m_panel;
    
    protected Button m_close_button;
    protected Label m_title_label;

    /// <summary>
    /// Offset from the popup's origin to the cursor when the press began; Vector2.Inf means no drag
    /// is in progress, and _GuiInput tests for exactly that value.
    /// </summary>
    private Vector2 m_drag_position = Vector2.Inf;

    private Color BACKGROUND_COLOR = new Color("#d0d0d0");
    private Color CLOSE_FONT_COLOR = Colors.WHITE;
    private Color CLOSE_RED_COLOR = new Color("a20025");
    private Color CLOSE_DARK_RED_COLOR = new Color("a20025");
    private Color TITLE_COLOR = Colors.WHITE;
    /// <summary>
    /// Number of pixels of the popup that _Process keeps inside the viewport on each side.
    /// </summary>
    private const int POSITION_LIMIT_OFFSET = 100;
    private const int INNER_CONTAINER_MARGIN = 2;

    private bool m_small;

    /// <summary>
    /// Raised on every mouse press in _GuiInput so a listener can bring this popup to the front.
    /// </summary>
    [Signal]
    public delegate void m_move_to_top_signalEventHandler();

    /// <summary>
    /// Scale multiplies the whole popup, children included, so the pixel sizes below are unscaled
    /// units. Small gives a 342x360 layout; otherwise the minimum is 472x440 with the background at
    /// 456x416.
    /// </summary>
    public Popup(float width_scale = 1, float height_scale = 1, bool small = false)
    {  
        m_small = small;

        Scale = new Vector2(width_scale, height_scale);
        MouseFilter = MouseFilterEnum.Pass;
        MouseForcePassScrollEvents = false;
        CustomMinimumSize = small ? new Vector2(342, 360) : new Vector2(472, 440);

        ColorRect background_color = new ColorRect();
        background_color.MouseForcePassScrollEvents = true;
        background_color.Color = BACKGROUND_COLOR;
        background_color.SetSize(small ? new Vector2(342, 360) : new Vector2(456, 416));
        // Children added later draw over earlier ones, so the background goes first and the frame
        // textures, content, close button and title are layered on top in that order.
        AddChild(background_color);

        // Only the large layout gets edge pieces between the corners; in the small layout the four
        // corner pieces, placed at x 0 and 203 and y 0 and 181, form the frame alone.
        if (!small)
        {
            AddTexture("res://ui/cuwbdialogboxfinalleft.png", new Vector2(210, 132), new Vector2(0, 160));
            AddTexture("res://ui/cuwbdialogboxfinalright.png", new Vector2(140, 91), new Vector2(328, 168));
            AddTexture("res://ui/cuwbdialogboxfinaltop.png", new Vector2(312, 181), new Vector2(136, 0));
            AddTexture("res://ui/cuwbdialogboxfinalbottom.png", new Vector2(140, 181), new Vector2(192, 248));          
        }
        
        AddTexture("res://ui/cuwbdialogboxfinaltopleft.png", new Vector2(210, 181), new Vector2(0, 0));
        AddTexture("res://ui/cuwbdialogboxfinalbottomleft.png", new Vector2(210, 181), new Vector2(0, small ? 181 : 248));
        AddTexture("res://ui/cuwbdialogboxfinalbottomright.png", new Vector2(140, 181), small ? new Vector2(203, 181) : new Vector2(328, 248));
        AddTexture("res://ui/cuwbdialogboxfinaltopright.png", new Vector2(140, 181), new Vector2(small ? 203 : 328, 0));

        // The content area sits 40,45 inside the frame; Stop makes the scroll container keep mouse
        // events, so clicks on the content do not reach _GuiInput and start a drag.
        m_scroll_container = new ScrollContainer();
        m_scroll_container.ClipContents = true;
        m_scroll_container.SetSize(small ? new Vector2(268, 273) : new Vector2(394, 352));
        m_scroll_container.SetPosition(new Vector2(40, 45));
        m_scroll_container.MouseForcePassScrollEvents = false;
        m_scroll_container.MouseFilter = MouseFilterEnum.Stop;
        AddChild(m_scroll_container);

        // Wraps the panel in a 2 pixel margin on every side inside the scroll area.
        MarginContainer margin_container = new MarginContainer();
        margin_container.AddThemeConstantOverride("margin_left", INNER_CONTAINER_MARGIN);
        margin_container.AddThemeConstantOverride("margin_top", INNER_CONTAINER_MARGIN);
        margin_container.AddThemeConstantOverride("margin_right", INNER_CONTAINER_MARGIN);
        margin_container.AddThemeConstantOverride("margin_bottom", INNER_CONTAINER_MARGIN);

        m_panel = new Panel();
        margin_container.AddChild(m_panel);
        m_panel.ClipContents = false;
        m_scroll_container.AddChild(margin_container);
            
        var close_button = new Button()
        {
            Text = "X",
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        // Only the left mouse button presses the close button; at x 450 or 325 and half scale it
        // sits near the top right corner of the large or small layout.
        close_button.ButtonMask = MouseButtonMask.Left;
        close_button.SetSize(new Vector2(25, 25));
        close_button.SetPosition(new Vector2(small ? 325 : 450, 5));
        close_button.Scale = new Vector2(.5f, .5f);
        close_button.MouseFilter = MouseFilterEnum.Pass;
        close_button.MouseForcePassScrollEvents = true;
        // These overrides keep the X white in every state while the flat styles give it a red
        // background.
        close_button.AddThemeColorOverride("font_color", CLOSE_FONT_COLOR);
        close_button.AddThemeColorOverride("font_pressed_color", CLOSE_FONT_COLOR);
        close_button.AddThemeColorOverride("font_hover_color", CLOSE_FONT_COLOR);
        close_button.AddThemeColorOverride("icon_pressed_color", CLOSE_RED_COLOR);
        close_button.AddThemeColorOverride("icon_hover_color", CLOSE_FONT_COLOR);
        close_button.AddThemeColorOverride("icon_hover_pressed_color", CLOSE_RED_COLOR);
        close_button.AddThemeColorOverride("icon_focus_color", CLOSE_RED_COLOR);
        StyleBoxFlat normal_style = new StyleBoxFlat();
        normal_style.BgColor = CLOSE_RED_COLOR;
        close_button.AddThemeStyleboxOverride("normal", normal_style);
        StyleBoxFlat hover_style = new StyleBoxFlat();
        hover_style.BgColor = CLOSE_DARK_RED_COLOR;
        close_button.AddThemeStyleboxOverride("hover", hover_style);
        AddChild(close_button);
        m_close_button = close_button;

        m_title_label = new Label();
        m_title_label.SetSize(new Vector2(134, 26));
        m_title_label.SetPosition(new Vector2(10, 0));
        m_title_label.AddThemeColorOverride("font_color", TITLE_COLOR);
        AddChild(m_title_label);
    }

    /// <summary>
    /// Adds one frame piece as a TextureRect that stretches the loaded texture to the given size;
    /// Pass lets clicks on the frame go on up to this popup, so the frame acts as the drag handle.
    /// </summary>
    private void AddTexture(string texture_path, Vector2 size, Vector2 position)
    {
        TextureRect texture = new TextureRect();
        texture.SetSize(size);
        texture.SetPosition(position);
        texture.Texture = GD.Load<Texture2D>(texture_path);
        texture.Scale = new Vector2(1, 1);
        texture.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        texture.StretchMode = TextureRect.StretchModeEnum.Scale;
        texture.MouseFilter = MouseFilterEnum.Pass;
        AddChild(texture);
    }

    public Button GetCloseButton()
    {
        return m_close_button;
    }

    /// <summary>
    /// A press records the grab offset, drops focus from any control and asks to be moved to the
    /// top; a release ends the drag. Motion while dragging keeps the grab point under the cursor:
    /// popup at 100,100 clicked at 130,110 gives offset 30,10, and the cursor at 200,150 moves the
    /// popup to 170,140.
    /// </summary>
    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton)
        {
            if (@event.IsPressed())
            {
                m_drag_position = GetGlobalMousePosition() - GlobalPosition;
                GetViewport().GuiReleaseFocus();
                EmitSignal("m_move_to_top_signal");
            }
            else
            {
                m_drag_position = Vector2.Inf;
            }
        }
        if (@event is InputEventMouseMotion)
        {
            if (m_drag_position != Vector2.Inf)
            {
                GlobalPosition = GetGlobalMousePosition() - m_drag_position;
            }
        }
    }

    /// <summary>
    /// Runs every frame, so any move is pulled back. With the viewport at 0,0 sized 1280x720 and
    /// Size 472x440, the position is held between -372,-340 and 1180,620, keeping at least 100
    /// pixels of the popup on screen at every edge.
    /// </summary>
    public override void _Process(double delta)
    {
        Rect2 viewport_rect = GetViewportRect();
        Vector2 clamp_min = new Vector2(viewport_rect.Position.X - Size.X + POSITION_LIMIT_OFFSET, viewport_rect.Position.Y - Size.Y + POSITION_LIMIT_OFFSET);
        Vector2 clamp_max = new Vector2(viewport_rect.Size.X - POSITION_LIMIT_OFFSET, viewport_rect.Size.Y - POSITION_LIMIT_OFFSET);
        GlobalPosition = GlobalPosition.Clamp(clamp_min, clamp_max);
    }
}
