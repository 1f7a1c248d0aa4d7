/*
 * Shows the terms in a fixed-size modal form and returns the choice through DialogResult. The
 * agree button is the only way to get OK, and it stays disabled until the checkbox is ticked.
 * Decline and Esc give Cancel. Every control is placed by absolute pixel positions inside the
 * client area.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DcsWebDatalink;

/// <summary>
/// Shows the Modern F-15E terms of use and requires the user to accept them
/// before the application is allowed to start. Declining closes the app.
/// </summary>
public sealed class TermsDialog : Form
{
    /// <summary>
    /// Lines are joined with \r\n because a multiline WinForms TextBox only breaks lines on CRLF. A
    /// bare \n would run the paragraphs together.
    /// </summary>
    private const string TermsText =
        "MODERN F-15E MOD — TERMS OF USE\r\n\r\n" +
        "Please read and accept these terms before using Modern F-15E.\r\n\r\n" +
        "1. AS-IS, NO WARRANTY\r\n" +
        "This software is provided \"as is\" and \"as available\", without warranty of any kind, express or\r\n" +
        "implied, including but not limited to warranties of merchantability, fitness for a particular\r\n" +
        "purpose, and non-infringement. You use it entirely at your own risk.\r\n\r\n" +
        "2. NOT AFFILIATED\r\n" +
        "Modern F-15E is an independent, community-made modification. It is NOT affiliated with, endorsed\r\n" +
        "by, sponsored by, or supported by Eagle Dynamics SA, RAZBAM, or any other DCS World rights holder.\r\n" +
        "\"DCS World\" and related marks belong to their respective owners.\r\n\r\n" +
        "3. MODIFIES YOUR DCS INSTALL\r\n" +
        "This software installs cockpit script files and a rendering overlay into your DCS World\r\n" +
        "installation. Modified files can fail multiplayer integrity checks on some servers. You are\r\n" +
        "responsible for how and where you use it.\r\n\r\n" +
        "4. FAIR USE / MULTIPLAYER\r\n" +
        "You agree not to use this software to cheat or to violate the rules of any DCS World server,\r\n" +
        "league, or multiplayer environment you join. Respect server owners' rules.\r\n\r\n" +
        "5. LIMITATION OF LIABILITY\r\n" +
        "To the maximum extent permitted by law, the author(s) shall not be liable for any direct,\r\n" +
        "indirect, incidental, special, or consequential damages — including lost data, lost time, or\r\n" +
        "damage to your DCS installation — arising from the use of, or inability to use, this software.\r\n\r\n" +
        "6. UPDATES\r\n" +
        "The software checks for and installs updates automatically so you always run the latest version.\r\n\r\n" +
        "By clicking \"I Agree\" you acknowledge that you have read, understood, and accept these terms. If\r\n" +
        "you do not agree, click \"Decline\" and the application will close.";

    public TermsDialog()
    {
        Text = "Modern F-15E — Terms of Use";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // The layout is tied to this size. The text box spans 16 to 544, leaving a 16-pixel margin
        // on both sides. The buttons end at 410 + 30 = 440, leaving 20 pixels below them. Changing
        // the size means moving the controls by hand.
        ClientSize = new Size(560, 460);

        var header = new Label
        {
            Text = "Please review and accept the Terms of Use to continue.",
            Location = new Point(16, 14),
            AutoSize = true,
        };

        // TabStop is off, so Tab moves only between the checkbox and the two buttons. The
        // read-only text can still be scrolled with the mouse.
        var terms = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Text = TermsText,
            Location = new Point(16, 40),
            Size = new Size(528, 320),
            Font = new Font("Segoe UI", 9f),
            BackColor = Color.White,
            TabStop = false,
        };
        terms.Select(0, 0);   // don't leave a SELECTED (highlighted/blurred) chunk on open

        var agreeCheck = new CheckBox
        {
            Text = "I have read and agree to the Terms of Use.",
            Location = new Point(16, 372),
            AutoSize = true,
        };

        // Setting DialogResult to OK makes a click close the modal form with OK, with no click
        // handler. Enabled starts false, so the dialog cannot be accepted before the checkbox is
        // ticked.
        var agreeBtn = new Button
        {
            Text = "I Agree",
            Location = new Point(420, 410),
            Size = new Size(124, 30),
            DialogResult = DialogResult.OK,
            Enabled = false,
        };

        var declineBtn = new Button
        {
            Text = "Decline",
            Location = new Point(288, 410),
            Size = new Size(124, 30),
            DialogResult = DialogResult.Cancel,
        };

        // Runs on every check change, so unticking the box disables the agree button again.
        agreeCheck.CheckedChanged += (_, _) => agreeBtn.Enabled = agreeCheck.Checked;

        Controls.Add(header);
        Controls.Add(terms);
        Controls.Add(agreeCheck);
        Controls.Add(agreeBtn);
        Controls.Add(declineBtn);

        // Enter maps to the agree button and Esc to Decline, so the keyboard gives the same OK and
        // Cancel results as the buttons.
        AcceptButton = agreeBtn;
        CancelButton = declineBtn;
    }
}
