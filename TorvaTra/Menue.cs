namespace TorvaTra;

/// <summary>Das Menü am Symbol im Infobereich, in den Farben des Designs.</summary>
internal sealed class Menue : ToolStripRenderer
{
    /// <summary>Background and accent; set before each showing.</summary>
    public Color Hg { get; set; } = Color.FromArgb(7, 13, 22);
    public Color Akzent { get; set; } = Color.FromArgb(24, 200, 255);

    private Color Schrift => Hg.GetBrightness() < 0.5f ? Color.FromArgb(230, 243, 255) : Color.FromArgb(22, 32, 44);

    public static ContextMenuStrip Neu(Menue farben) => new() { Renderer = farben, ShowImageMargin = false };

    public static ToolStripMenuItem Eintrag(string text, EventHandler klick, bool fett = false)
    {
        var e = new ToolStripMenuItem(text, null, klick) { Padding = new Padding(6, 4, 6, 4) };
        if (fett) e.Font = new Font(e.Font, FontStyle.Bold);
        return e;
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using var b = new SolidBrush(Hg);
        e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var p = new Pen(Akzent);
        e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        if (!e.Item.Selected) return;
        using var b = new SolidBrush(Color.FromArgb(60, Akzent));
        e.Graphics.FillRectangle(b, 2, 0, e.Item.Width - 4, e.Item.Height);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = e.Item.Selected ? Akzent : Schrift;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        using var p = new Pen(Color.FromArgb(90, Akzent));
        e.Graphics.DrawLine(p, 6, e.Item.Height / 2, e.Item.Width - 6, e.Item.Height / 2);
    }
}
