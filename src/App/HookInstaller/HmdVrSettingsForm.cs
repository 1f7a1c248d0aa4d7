/*
 * Dialog for tuning the HMD VR size, text size, line strength and eye, with a live preview. Each
 * slider or eye change is written straight to the shared ContactClassifier, so the effect shows
 * while the dialog is open. OK copies the classifier's current values into AppSettings and saves
 * them. Any other close puts back the classifier values captured in the constructor. Slider
 * positions are hundredths of the stored float values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DcsWebDatalink;

namespace App.HookInstaller;

public sealed class HmdVrSettingsForm : Form
{
    /// <summary>
    /// Receives the values only when OK is clicked. Until then all edits live on the classifier.
    /// </summary>
    private readonly AppSettings settings;
    private readonly ContactClassifier classifier;
    /// <summary>
    /// Snapshot taken before any handler runs. FormClosing writes it back when the dialog ends
    /// without OK.
    /// </summary>
    private readonly float origSize, origTextSize, origLineStrength;
    private readonly int origEye;

    /// <summary>
    /// Ranges are in hundredths. Size runs 0.10–1.00, text size 0.30–1.50 and line strength
    /// 0.30–3.00.
    /// </summary>
    private readonly TrackBar sizeBar = new() { Minimum = 10, Maximum = 100, TickFrequency = 10, Width = 320 };
    private readonly TrackBar textSizeBar = new() { Minimum = 30, Maximum = 150, TickFrequency = 10, Width = 320 };
    private readonly TrackBar lineStrengthBar = new() { Minimum = 30, Maximum = 300, TickFrequency = 30, Width = 320 };
    private readonly Label sizeLabel = new() { AutoSize = true };
    private readonly Label textSizeLabel = new() { AutoSize = true };
    private readonly Label lineStrengthLabel = new() { AutoSize = true };
    private readonly ComboBox eyeCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly Button resetButton = new() { Text = "Reset to defaults", Width = 130 };
    private readonly Button okButton = new() { Text = "OK", DialogResult = DialogResult.OK, Width = 80 };
    private readonly Button cancelButton = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 80 };

    public HmdVrSettingsForm(AppSettings appSettings, ContactClassifier contactClassifier)
    {
        settings = appSettings;
        classifier = contactClassifier;
        origSize = contactClassifier.HmdVrSize;   // remembered for cancel
        origTextSize = contactClassifier.HmdVrTextSize;
        origLineStrength = contactClassifier.HmdVrLineStrength;
        origEye = contactClassifier.HmdVrEye;

        Text = "HMD VR";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(360, 300);

        // These run before the Scroll handlers are attached. If a stored value was clamped, the
        // classifier keeps the unclamped value until the user moves that slider.
        sizeBar.Value = ToSliderValue(contactClassifier.HmdVrSize, sizeBar);
        textSizeBar.Value = ToSliderValue(contactClassifier.HmdVrTextSize, textSizeBar);
        lineStrengthBar.Value = ToSliderValue(contactClassifier.HmdVrLineStrength, lineStrengthBar);

        int y = 12;
        AddSlider("HMD Size", sizeBar, sizeLabel, ref y);
        AddSlider("HMD Text Size", textSizeBar, textSizeLabel, ref y);
        AddSlider("Line Strength  (1.0 = auto)", lineStrengthBar, lineStrengthLabel, ref y);

        Controls.Add(new Label { Text = "HMD Eye  (real jet = one eye)", AutoSize = true, Location = new Point(12, y) });
        eyeCombo.Items.AddRange(new object[] { "Both", "Left", "Right" });
        // Any stored eye outside 0–2 shows as index 0, "Both". The classifier itself is not
        // changed.
        eyeCombo.SelectedIndex = contactClassifier.HmdVrEye is >= 0 and <= 2 ? contactClassifier.HmdVrEye : 0;
        eyeCombo.Location = new Point(12, y + 18);
        // Attached after the initial selection, so opening the dialog never writes the eye back to
        // the classifier.
        eyeCombo.SelectedIndexChanged += (_, _) => classifier.HmdVrEye = eyeCombo.SelectedIndex;
        Controls.Add(eyeCombo);
        y += 52;

        // Scroll fires only on user interaction. Code that sets Value must update the classifier
        // itself, as reset does.
        sizeBar.Scroll += (_, _) => { classifier.HmdVrSize = sizeBar.Value / 100f; UpdateLabels(); };
        textSizeBar.Scroll += (_, _) => { classifier.HmdVrTextSize = textSizeBar.Value / 100f; UpdateLabels(); };
        lineStrengthBar.Scroll += (_, _) => { classifier.HmdVrLineStrength = lineStrengthBar.Value / 100f; UpdateLabels(); };

        resetButton.Location = new Point(12, y + 8);
        okButton.Location = new Point(190, y + 8);
        cancelButton.Location = new Point(276, y + 8);
        resetButton.Click += (_, _) =>
        {
            // Setting Value in code raises no Scroll, so the matching classifier values are
            // assigned explicitly on the next line.
            sizeBar.Value = 40; textSizeBar.Value = 75; lineStrengthBar.Value = 100;
            classifier.HmdVrSize = 0.40f; classifier.HmdVrTextSize = 0.75f; classifier.HmdVrLineStrength = 1.00f;
            eyeCombo.SelectedIndex = 0; classifier.HmdVrEye = 0;
            UpdateLabels();
        };
        // Runs before the form closes, and the button's DialogResult of OK stops FormClosing from
        // undoing the preview.
        okButton.Click += (_, _) =>
        {
            settings.HmdVrSize = classifier.HmdVrSize;
            settings.HmdVrTextSize = classifier.HmdVrTextSize;
            settings.HmdVrLineStrength = classifier.HmdVrLineStrength;
            settings.HmdVrEye = classifier.HmdVrEye;
            settings.Save();
        };

        Controls.AddRange(new Control[] { resetButton, okButton, cancelButton });
        AcceptButton = okButton;
        CancelButton = cancelButton;
        FormClosing += (_, _) =>
        {
            // The check is on OK alone, so closing with the title bar button or Escape also
            // restores the snapshot.
            if (DialogResult != DialogResult.OK)
            {
                // Cancel — restore what the sliders were when we opened.
                classifier.HmdVrSize = origSize; classifier.HmdVrTextSize = origTextSize; classifier.HmdVrLineStrength = origLineStrength; classifier.HmdVrEye = origEye;
            }
        };

        UpdateLabels();
    }

    private static int ToSliderValue(float value, TrackBar bar)
    {
        // Clamp a saved value into the slider range so a hand-edited or
        // older config can't throw when we set .Value.
        int v = (int)Math.Round(value * 100f);
        return Math.Max(bar.Minimum, Math.Min(bar.Maximum, v));
    }

    /// <summary>
    /// Stacks a caption, a right-side value label and a slider, then advances y by 62 for the next
    /// row.
    /// </summary>
    private void AddSlider(string caption, TrackBar bar, Label valueLabel, ref int y)
    {
        Controls.Add(new Label { Text = caption, AutoSize = true, Location = new Point(12, y) });
        valueLabel.Location = new Point(300, y);
        Controls.Add(valueLabel);
        bar.Location = new Point(12, y + 18);
        Controls.Add(bar);
        y += 62;
    }

    /// <summary>
    /// Shows the slider positions, not the classifier values, so a clamped startup value displays
    /// as its clamped form.
    /// </summary>
    private void UpdateLabels()
    {
        sizeLabel.Text = (sizeBar.Value / 100f).ToString("0.00");
        textSizeLabel.Text = (textSizeBar.Value / 100f).ToString("0.00");
        lineStrengthLabel.Text = (lineStrengthBar.Value / 100f).ToString("0.00") + "x";
    }
}
