/*
 * Modal dialog that chooses the DCS Saved Games folder for a hook install or update. With two or
 * more candidate paths it shows a drop-down of them. Otherwise it shows a text box, prefilled when
 * there is exactly one candidate. Browsing to a folder always switches to the text box for good.
 * SelectedFolder reads whichever control is active, while Install and Skip report the outcome
 * through DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace App.HookInstaller;

/// <summary>
/// Modal dialog that locates the DCS Saved Games folder to install or
/// update the Lua hook.
/// </summary>
public sealed class HookInstallForm : Form
{
    private readonly TextBox folderTextBox;     // single-folder path box
    private readonly ComboBox folderComboBox;   // multi-folder picker
    /// <summary>
    /// Decides which control SelectedFolder reads. It starts true only for two or more candidates,
    /// and Browse clears it.
    /// </summary>
    private bool usePicker;

    public HookInstallForm(List<string> candidates, bool update = false)
    {
        usePicker = candidates.Count > 1;

        Text = update ? "Modern F-15E — Hook Update" : "Modern F-15E — Hook Installation";
        Size = new Size(540, 230);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        Controls.Add(new Label
        {
            Text = update
                ? "A new version of the DCS hook is available.\nSelect your DCS Saved Games folder to install it."
                : "The DCS Lua hook must be installed to your DCS Saved Games folder\nto enable live tactical data.",
            Location = new Point(16, 16),
            Size = new Size(500, 36),
        });

        Controls.Add(new Label
        {
            Text = "DCS Saved Games folder:",
            Location = new Point(16, 64),
            AutoSize = true,
        });

        // Shares its location with the combo box, and only one of the two is visible at a time.
        folderTextBox = new TextBox
        {
            Location = new Point(16, 84),
            Size = new Size(400, 23),
            Text = candidates.Count == 1 ? candidates[0] : "",
            Visible = !usePicker,
        };
        Controls.Add(folderTextBox);

        folderComboBox = new ComboBox
        {
            Location = new Point(16, 84),
            Size = new Size(400, 23),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Visible = usePicker,
        };
        if (usePicker)
        {
            foreach (string candidate in candidates) folderComboBox.Items.Add(candidate);
            // Preselects the first candidate so SelectedFolder is not null unless the user changes
            // it.
            folderComboBox.SelectedIndex = 0;
        }
        Controls.Add(folderComboBox);

        var browseBtn = new Button { Text = "Browse...", Location = new Point(424, 83), Size = new Size(92, 25) };
        browseBtn.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = "Select your DCS Saved Games folder (e.g. Saved Games\\DCS.openbeta)",
                UseDescriptionForTitle = true,
            };
            // In picker mode the text box is empty, so the browser opens at its default location.
            if (!string.IsNullOrWhiteSpace(folderTextBox.Text)) dlg.InitialDirectory = folderTextBox.Text;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // Once a folder is browsed the picker is hidden and is never shown again. The
                // browsed path wins over any earlier drop-down choice.
                folderTextBox.Text = dlg.SelectedPath;
                folderTextBox.Visible = true;
                folderComboBox.Visible = false;
                usePicker = false;
            }
        };
        Controls.Add(browseBtn);

        var installBtn = new Button
        {
            Text = candidates.Count == 0 ? "Install" : "Install",
            Location = new Point(316, 152),
            Size = new Size(100, 28),
            DialogResult = DialogResult.OK,
        };

        var skipBtn = new Button
        {
            Text = "Skip",
            Location = new Point(424, 152),
            Size = new Size(92, 28),
            DialogResult = DialogResult.Cancel,
        };

        // The empty-list and multiple-folder warnings sit at the same spot. The branches ensure at
        // most one appears.
        if (candidates.Count == 0)
        {
            Controls.Add(new Label
            {
                Text = "No DCS installation found — browse to your Saved Games\\DCS folder.",
                ForeColor = Color.Firebrick,
                Location = new Point(16, 116),
                Size = new Size(500, 20),
            });
        }
        else if (usePicker)
        {
            Controls.Add(new Label
            {
                Text = "Multiple DCS folders found — select the one you actually fly (the folder DCS writes to).",
                ForeColor = Color.DarkOrange,
                Location = new Point(16, 116),
                Size = new Size(500, 20),
            });
        }

        Controls.Add(installBtn);
        Controls.Add(skipBtn);
        // Enter counts as Install and Escape as Skip. The caller tells them apart by DialogResult.
        AcceptButton = installBtn;
        CancelButton = skipBtn;
    }

    /// <summary>
    /// The folder is not checked here. The text-box path can be an empty string, and the picker
    /// path is null when no item is selected.
    /// </summary>
    public string? SelectedFolder
        => usePicker ? folderComboBox.SelectedItem as string : folderTextBox.Text.Trim();
}
