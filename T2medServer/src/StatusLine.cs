/*
 * Shows one status row in a WinForms flow panel, with a bold mark beside a text label; Set
 * replaces the mark's symbol, its color and the text together.
 */
namespace T2medServer;

/// <summary>Eine Statuszeile mit farbigem Haken oder Kreuz davor.</summary>
internal sealed class StatusLine : FlowLayoutPanel
{
    private readonly Label mark = new Label
    {
        AutoSize = true,
        Margin = new Padding(0, 1, 8, 0),
        Font = new Font("Segoe UI", 12, FontStyle.Bold)
    };
    /// <summary>
    /// A maximum width of 460 with height 0 makes long text wrap downward instead of widening the
    /// row.
    /// </summary>
    private readonly Label text = new Label
    {
        AutoSize = true,
        Margin = new Padding(0, 4, 0, 0),
        MaximumSize = new Size(460, 0)
    };

    public StatusLine()
    {
        AutoSize = true;
        // Keeps the text on the same row as the mark.
        WrapContents = false;
        Margin = new Padding(0, 2, 0, 2);
        Controls.Add(mark);
        Controls.Add(text);
        Set(null, "–");
    }

    public void Set(bool? ok, string value)
    {
        // A null ok gives a grey dot, true a green check and false a red cross.
        mark.Text = ok == null ? "·" : (ok.Value ? "✓" : "✗");
        mark.ForeColor = ok == null ? Color.DimGray : (ok.Value ? Color.FromArgb(22, 140, 55) : Color.FromArgb(176, 32, 32));
        text.Text = value;
    }
}
