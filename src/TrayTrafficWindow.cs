/*
 * A borderless, topmost window that does not take focus and lists connections with their receive
 * and send speeds. ShowAt stores the list and the cursor anchor, sizes the window and shows it.
 * SetStatus swaps the list and repaints. The rows field is shared between Position and OnPaint.
 * Position sets it from the list length, and OnPaint indexes connections up to it, so Position
 * must run whenever that length changes. Each paint calls every visible ReadRate, so displayed
 * speeds are read fresh on every redraw.
 */
namespace VpnDesk;

/// <summary>Панель трафика у значка в области уведомлений. Текст рисуется
/// через TextRenderer, скорость перечитывается при каждой отрисовке.</summary>
sealed class TrayTrafficWindow : Form
{
    const TextFormatFlags CellFlags =
        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;

    const int WS_EX_TOOLWINDOW = 0x00000080;
    const int WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// Both fonts belong to this window and are released in Dispose.
    /// </summary>
    readonly Font rowFont = new("Segoe UI", 9F);
    readonly Font headingFont = new("Segoe UI", 9F, FontStyle.Bold);
    static readonly Color ReceiveColor = Color.FromArgb(19, 110, 67);
    static readonly Color SendColor = Color.FromArgb(167, 42, 56);
    TrayConnection[] connections = [];
    Point anchor;
    /// <summary>
    /// Holds the number of connection rows that fit, and only Position sets it.
    /// </summary>
    int rows;
    float dpi = 96;

    public TrayTrafficWindow()
    {
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        BackColor = SystemColors.Window;
        ForeColor = SystemColors.WindowText;
        Text = "VPN Desk";
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            // Окно-инструмент без активации: панель не забирает фокус.
            var value = base.CreateParams;
            value.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            return value;
        }
    }

    public void ShowAt(Point cursor, TrayConnection[] status)
    {
        connections = status;
        anchor = cursor;
        Location = cursor;
        // Reading Handle creates the window, at the cursor location, before Position scales by
        // the window's DPI.
        _ = Handle;
        using (var graphics = CreateGraphics()) dpi = graphics.DpiX;
        Position();
        Show();
    }

    public void SetStatus(TrayConnection[] status)
    {
        // A new length forces Position, which recomputes rows and height. If that step were
        // skipped, OnPaint could index past a shorter array.
        if (connections.Length != status.Length)
        {
            connections = status;
            Position();
        }
        else
            connections = status;
        Invalidate();
    }

    /// <summary>
    /// Scales 96-DPI design pixels. At 120 DPI, 416 becomes 520.
    /// </summary>
    int ScalePixels(int value) => (int)Math.Round(value * dpi / 96.0);

    void Position()
    {
        var area = Screen.FromPoint(anchor).WorkingArea;
        var width = Math.Min(ScalePixels(416), area.Width);
        var inset = ScalePixels(12);
        var line = ScalePixels(24);
        // Counts the lines that fit, minus one for the heading. A 1040-pixel area at 96 DPI gives
        // (1040-24)/24-1 = 41.
        var maximumRows = Math.Max(1, (area.Height - inset * 2) / line - 1);
        // On overflow one row gives way to the "other connections" line. With 50 connections and a
        // maximum of 41, 40 rows are shown.
        rows = connections.Length > maximumRows ? maximumRows - 1 : connections.Length;
        // At least one line is kept, so the empty-list message fits.
        var visibleLines = Math.Max(1, rows + (rows < connections.Length ? 1 : 0));
        var height = Math.Min(area.Height, inset * 2 + line * (1 + visibleLines));
        // The panel is centred on the cursor and clamped inside the working area.
        var left = Math.Clamp(anchor.X - width / 2, area.Left, area.Right - width);
        var top = anchor.Y - ScalePixels(16) - height;
        // If the panel does not fit above the cursor, it opens below the cursor and is then
        // clamped to the bottom edge.
        if (top < area.Top) top = anchor.Y + ScalePixels(16);
        Bounds = new Rectangle(left, Math.Clamp(top, area.Top, area.Bottom - height), width, height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.DrawRectangle(SystemPens.ControlDark, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        var inset = ScalePixels(12);
        var line = ScalePixels(24);
        void Draw(string text, Font font, int left, int top, int cellWidth, Color color) =>
            TextRenderer.DrawText(graphics, text, font, new Rectangle(left, top, cellWidth, line), color,
                CellFlags);
        var width = ClientSize.Width - 2 * inset;
        // Each rate column takes at most a third of the inner width, and the name column gets the
        // rest.
        var rateWidth = Math.Min(ScalePixels(106), width / 3);
        var nameWidth = width - 2 * rateWidth;
        // High-contrast mode drops the fixed colours and uses the system text colour.
        var receiveColor = SystemInformation.HighContrast ? ForeColor : ReceiveColor;
        var sendColor = SystemInformation.HighContrast ? ForeColor : SendColor;
        var first = inset;
        var second = inset + nameWidth;
        var third = inset + nameWidth + rateWidth;
        Draw("VPN Desk", headingFont, first, inset, nameWidth, ForeColor);
        if (connections.Length == 0)
        {
            Draw("Нет активных подключений", rowFont, first, inset + line, width, ForeColor);
            return;
        }
        Draw("RX ↓ Приём", headingFont, second, inset, rateWidth, receiveColor);
        Draw("TX ↑ Передача", headingFont, third, inset, rateWidth, sendColor);
        graphics.DrawLine(SystemPens.ControlDark, inset, inset + line, ClientSize.Width - inset, inset + line);
        for (var index = 0; index < rows; index++)
        {
            var connection = connections[index];
            // A null rate, such as a stale or first sample, is shown as "-".
            var rate = connection.ReadRate();
            var top = inset + (index + 1) * line;
            // The name cell is narrowed by 8 scaled pixels, so long names end with an ellipsis
            // before reaching the receive column.
            Draw(connection.Name, rowFont, first, top, nameWidth - ScalePixels(8), ForeColor);
            Draw(rate is { } value ? TrafficRate.Format(value.Receive) : "-", rowFont, second, top, rateWidth, receiveColor);
            Draw(rate is { } valueSend ? TrafficRate.Format(valueSend.Send) : "-", rowFont, third, top, rateWidth, sendColor);
        }
        if (rows < connections.Length)
            Draw($"Другие подключения: {connections.Length - rows}", rowFont, first, inset + (rows + 1) * line, width, ForeColor);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            rowFont.Dispose();
            headingFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
