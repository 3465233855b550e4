/*
 * Builds a borderless, topmost popup whose body panel is refilled on every Show call, then placed
 * beside an anchor point and focused. The form does no lookup itself: the query text, Read screen
 * clicks and opened links go out through events for the owner to handle. It hides itself on Escape
 * or when it loses activation, raising Dismissed each time.
 */
using System.Diagnostics;
using QuranHover.Core;

namespace QuranHover;

/// <summary>
/// The lookup window by the pointer: a query box, a Read screen link and one area for the prompt,
/// a message, progress, results or About.
/// </summary>
internal sealed class PopupForm : Form
{
    private readonly TextBox query = new();
    private readonly LinkLabel readScreen = new() { Text = "Read screen", AutoSize = true };
    /// <summary>
    /// The only panel whose contents change; Present clears and refills it, and its MaximumSize
    /// width, set in the constructor, is what makes its labels wrap.
    /// </summary>
    private readonly FlowLayoutPanel body = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
    /// <summary>
    /// Holds header, row, readScreen and body in that order; the tests reach controls by these
    /// positions, so reordering them breaks those tests.
    /// </summary>
    private readonly FlowLayoutPanel layout = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };

    public event Action<string>? SearchRequested;
    public event Action? ReadScreenRequested;
    public event Action<string>? LinkOpened;
    public event Action? Dismissed;

    public PopupForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        // The form sees keys before the focused text box, so Escape reaches OnKeyDown while the
        // user is typing.
        KeyPreview = true;
        BackColor = SystemColors.Window;
        Text = "QuranHover";
        // DpiX over 96 gives the factor that every pixel size here is multiplied by: at 144 dpi it
        // is 1.5, so the 340-pixel width becomes 510.
        using (var graphics = CreateGraphics()) DpiScale = graphics.DpiX / 96f;
        var width = (int)(340 * DpiScale);
        layout.Padding = new Padding((int)(10 * DpiScale));

        var header = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        header.Controls.Add(new PictureBox { Image = AppIcon.Bitmap((int)(20 * DpiScale)), SizeMode = PictureBoxSizeMode.AutoSize });
        header.Controls.Add(new Label { Text = "QuranHover", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Anchor = AnchorStyles.Left });
        var search = new Button { Text = "Look up", AutoSize = true };
        search.Click += (_, _) => SearchRequested?.Invoke(query.Text);
        // Enter in the query box clicks Look up, which raises SearchRequested with the box's text.
        AcceptButton = search;
        // The box takes what remains of the popup width after the button and an 8-pixel gap, so
        // the row fills the width exactly.
        query.Width = width - search.PreferredSize.Width - (int)(8 * DpiScale);
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.AddRange([query, search]);
        readScreen.LinkClicked += (_, _) => ReadScreenRequested?.Invoke();
        // A height of 0 leaves the height unlimited while capping the width; Line copies this size
        // so each label wraps at the popup's width.
        body.MaximumSize = new Size(width, 0);
        layout.Controls.AddRange([header, row, readScreen, body]);
        Controls.Add(layout);
    }

    public float DpiScale { get; }

    public Shortcut? Shortcut { get; set; }

    public string Query
    {
        get => query.Text;
        set => query.Text = value;
    }

    public bool CanReadScreen
    {
        get => readScreen.Visible;
        set => readScreen.Visible = value;
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            parameters.ClassStyle |= Native.CS_DROPSHADOW;
            parameters.ExStyle |= Native.WS_EX_TOOLWINDOW;
            return parameters;
        }
    }

    /// <summary>
    /// A hidden popup contains no point, even one inside the bounds it last had.
    /// </summary>
    public bool ContainsPoint(Point point) => Visible && Bounds.Contains(point);

    public void ShowReady(Point anchor) => Present(anchor, Shortcut is { } current
        ? Line($"Select a reference in any app and press {current.Title()}, or type one above.")
        : Line("Type a reference above."));

    public void ShowMessage(Point anchor, string title, string text) => Present(anchor, Line(title, bold: true), Line(text));

    public void ShowLoading(Point anchor, string text) => Present(anchor, Line(text));

    public void ShowResults(Point anchor, IReadOnlyList<Reference> references) => Present(anchor, references.Select(reference =>
    {
        // The clickable area covers only the title, so the address after the arrow is plain text.
        var link = new LinkLabel { Text = $"{reference.Title} → {reference.Address}", AutoSize = true, LinkArea = new LinkArea(0, reference.Title.Length) };
        link.LinkClicked += (_, _) =>
        {
            // Mono's shell execute opens no addresses, so there xdg-open hands it to the browser.
            if (Type.GetType("Mono.Runtime") == null) Process.Start(reference.Address);
            else Process.Start("xdg-open", reference.Address);
            LinkOpened?.Invoke(reference.Address);
        };
        // The cast makes Select yield Control items, so ToArray gives the Control array Present
        // expects.
        return (Control)link;
    }).ToArray());

    public void ShowAbout(Point anchor) => Present(anchor, Line("About and privacy", bold: true),
        Line("QuranHover reads the selected text, or the screen near the pointer, only when you press its shortcut or choose Read screen. " +
             "It reads them on this computer and keeps nothing. Nothing leaves the computer except the link you choose to open in your browser."));

    public void Dismiss()
    {
        // Hiding keeps the form and its handle for the next Show; Dismissed is raised after the
        // window is gone.
        Hide();
        Dismissed?.Invoke();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Keeps the popup out of its own screen reads.
        Native.SetWindowDisplayAffinity(Handle, Native.WDA_EXCLUDEFROMCAPTURE);
        var corners = Native.DWMWCP_ROUND;
        Native.DwmSetWindowAttribute(Handle, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref corners, sizeof(int));
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // Only a visible popup is dismissed, so a deactivation that comes from Hide itself does
        // not raise Dismissed a second time.
        if (Visible) Dismiss();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) Dismiss();
    }

    /// <summary>
    /// The bold variant builds a new font from the form's own font.
    /// </summary>
    private Label Line(string text, bool bold = false) =>
        new() { Text = text, AutoSize = true, MaximumSize = body.MaximumSize, Font = bold ? new Font(Font, FontStyle.Bold) : Font };

    private void Present(Point anchor, params Control[] content)
    {
        body.Controls.Clear();
        body.Controls.AddRange(content);
        // Sized to the refilled content first, because the placement below uses the new Height and
        // Width.
        ClientSize = layout.PreferredSize;
        // Below and right of the pointer, kept inside the working area of the pointer's screen.
        var area = Screen.FromPoint(anchor).WorkingArea;
        var offset = (int)(20 * DpiScale);
        // Goes above the pointer when below would cross the bottom: with anchor Y 1000, offset 20,
        // height 200 and bottom 1040, 1220 exceeds 1040, so y becomes 780.
        var y = anchor.Y + offset + Height <= area.Bottom ? anchor.Y + offset : anchor.Y - offset - Height;
        // X is clamped to both edges of the working area, but y only to its top.
        Location = new Point(Math.Max(area.Left, Math.Min(anchor.X, area.Right - Width)), Math.Max(area.Top, y));
        Show();
        Activate();
        // Activation and bringing the window forward both come before focusing the box, so typing
        // lands in the query box instead of the previous app.
        Native.BringToFront(Handle);
        query.Focus();
    }
}
