/*
 * Shows a modal, always-on-top, fixed-size dialog with a prompt and one text box pre-filled with
 * the given value, and returns what the user entered.
 */
namespace MetaHub;

/// <summary>Tiny single-line input dialog (used by the tray for manual text).</summary>
public static class InputBox
{
    public static string? Ask(string title, string prompt, string value)
    {
        using var f = new Form
        {
            Text = title, Width = 560, Height = 170,
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false, MaximizeBox = false, TopMost = true
        };
        var lab = new Label { Text = prompt, Left = 12, Top = 12, Width = 520, Height = 20 };
        var box = new TextBox { Text = value, Left = 12, Top = 36, Width = 520 };
        var ok = new Button { Text = "OK", Left = 352, Top = 76, Width = 85, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 447, Top = 76, Width = 85, DialogResult = DialogResult.Cancel };
        f.Controls.AddRange(new Control[] { lab, box, ok, cancel });
        f.AcceptButton = ok; f.CancelButton = cancel;
        // OK (the button or Enter, via AcceptButton) returns the text trimmed, so a blank entry
        // gives an empty string; Cancel, Escape or closing the window gives null.
        return f.ShowDialog() == DialogResult.OK ? box.Text.Trim() : null;
    }
}
