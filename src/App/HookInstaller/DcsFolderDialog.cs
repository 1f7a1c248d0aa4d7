/*
 * Modal dialog that asks the user for the DCS game install folder, offering auto-detected
 * candidate paths. With more than one candidate it shows a drop-down list; otherwise it shows a
 * text box, prefilled with the single candidate or left empty with a red warning. Browsing
 * replaces either control with the text box holding the chosen path. Confirm passes the current
 * choice to GamePaths.IsDcsInstallRoot and sets the OK result only when that check passes, while
 * Skip returns Cancel. Callers read SelectedFolder after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace App.HookInstaller;

public sealed class DcsFolderDialog : Form
{
    private readonly TextBox pathBox;
    private readonly ComboBox pathCombo;
    /// <summary>
    /// Picks which control SelectedFolder reads; it is set from the candidate count and cleared for
    /// good once a browse succeeds.
    /// </summary>
    private bool useCombo;

    /// <summary>DCS game folder = your install root (contains bin\DCS.exe) — NOT Writedir (Saved Games\DCS).</summary>
    public string SelectedFolder => useCombo ? pathCombo.SelectedItem as string : pathBox.Text.Trim();

    public DcsFolderDialog(List<string> candidates, bool isUpdate = false)
    {
        useCombo = candidates.Count > 1;
        Text = isUpdate ? "Modern F-15E — Overlay Update" : "Modern F-15E — Cockpit Overlay";
        Size = new Size(560, 244);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(new Label
        {
            Text = isUpdate
                ? "A new version of the cockpit overlay is available.\nConfirm your DCS game (install) folder to update the overlay."
                : "Need location of DCS game folder to add the overlay.\nThis is your DCS install folder (contains bin\\DCS.exe), not Saved Games.",
            Location = new Point(16, 16),
            Size = new Size(520, 40)
        });
        Controls.Add(new Label { Text = "DCS game folder:", Location = new Point(16, 66), AutoSize = true });
        // The text box and combo box share one position and only one is visible. The text box gets
        // the first candidate even when hidden, which later seeds the browse dialog.
        pathBox = new TextBox { Location = new Point(16, 88), Size = new Size(412, 23), Text = candidates.Count >= 1 ? candidates[0] : "", Visible = !useCombo };
        Controls.Add(pathBox);
        pathCombo = new ComboBox { Location = new Point(16, 88), Size = new Size(412, 23), DropDownStyle = ComboBoxStyle.DropDownList, Visible = useCombo };
        // Selecting index 0 keeps SelectedItem non-null, so SelectedFolder has a value before the
        // user touches the list.
        if (useCombo) { foreach (string candidate in candidates) pathCombo.Items.Add(candidate); pathCombo.SelectedIndex = 0; }
        Controls.Add(pathCombo);

        Button browseButton, confirmButton, skipButton;
        Controls.Add(browseButton = new Button { Text = "Browse...", Location = new Point(436, 87), Size = new Size(96, 25) });
        browseButton.Click += OnBrowseClick;
        if (candidates.Count == 0)
            Controls.Add(new Label
            {
                Text = "No DCS install auto-detected — browse to the folder containing bin\\DCS.exe.",
                ForeColor = Color.Firebrick,
                Location = new Point(16, 120),
                Size = new Size(520, 20)
            });
        Controls.Add(confirmButton = new Button { Text = "Confirm", Location = new Point(328, 164), Size = new Size(100, 28) });
        confirmButton.Click += OnConfirmClick;
        // Skip carries its own Cancel result, so it closes the form without validation.
        Controls.Add(skipButton = new Button { Text = "Skip", Location = new Point(436, 164), Size = new Size(96, 28), DialogResult = DialogResult.Cancel });
        AcceptButton = confirmButton;
        CancelButton = skipButton;
    }

    private void OnBrowseClick(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog { Description = "Select your DCS game/install folder (contains bin\\DCS.exe)", UseDescriptionForTitle = true };
        // In combo mode this still starts from the first candidate, not the current selection.
        if (!string.IsNullOrWhiteSpace(pathBox.Text)) dialog.InitialDirectory = pathBox.Text;
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            pathBox.Text = dialog.SelectedPath;
            // Switching to the text box makes SelectedFolder return the browsed path instead of
            // the combo selection.
            pathBox.Visible = true;
            pathCombo.Visible = false;
            useCombo = false;
        }
    }

    private void OnConfirmClick(object? sender, EventArgs e)
    {
        if (!GamePaths.IsDcsInstallRoot(SelectedFolder))
        {
            MessageBox.Show("That folder doesn't contain bin\\DCS.exe.\nBrowse to your DCS install folder.", "Modern F-15E", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            // Only a valid folder sets the OK result that closes the form (Mono closes a modal form
            // as soon as its result is set), so the form stays open for the user to correct it.
            return;
        }
        DialogResult = DialogResult.OK;
    }
}
