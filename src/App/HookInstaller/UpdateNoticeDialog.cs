/*
 * Shows a fixed-size, centred notice with the installed and new versions and a single OK button.
 * Maximize and minimize are turned off, so the box cannot be resized.
 */
using System.Drawing;
using System.Windows.Forms;

namespace App.HookInstaller;

/// <summary>Informational notice that this version must be updated; one OK button.</summary>
public sealed class UpdateNoticeDialog : Form
{
    public UpdateNoticeDialog(string currentVersion, string newVersion)
    {
        Text = "Modern F-15E — Update Required";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 140);
        Controls.Add(new Label
        {
            Text = $"A required update is available.\n\nInstalled version: {currentVersion}\nNew version: {newVersion}\n\nPlease update Modern F-15E to keep using it.",
            Location = new Point(16, 14),
            Size = new Size(388, 84),
        });
        // DialogResult.OK closes the form when clicked, and AcceptButton also lets Enter close it
        // with OK.
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(324, 104), Size = new Size(80, 26) };
        Controls.Add(ok);
        AcceptButton = ok;
    }
}
