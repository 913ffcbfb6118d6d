/*
 * Prompts for the password of one locked volume and passes it to the service with
 * ServicePipe.SendUnlock. The dialog stays open until the service answers "OK" or the user
 * cancels. Ask shows one dialog modally over an owner window. RunForAllLocked fetches the locked
 * volumes from the service and shows one dialog for each, in turn.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ApfsWin;

/// <summary>
/// The on-demand password prompt: it opens the moment a locked encrypted Mac demands one (shell
/// notification from the service process, mode `--prompt`), or when the user opens a locked volume
/// from FerryFS Center.
/// </summary>
sealed class UnlockDialog : Form
{
    private readonly LockedVolume _vol;
    private readonly TextBox _pw;
    private readonly CheckBox _remember;
    private readonly Label _status;
    private readonly Button _ok, _cancel;

    private UnlockDialog(LockedVolume vol)
    {
        _vol = vol;
        Text = "FerryFS – Encrypted drive";
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch (Exception ex) when (ex is ArgumentException or System.IO.FileNotFoundException) { }
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // The default suits the standalone --prompt mode; Ask turns TopMost off again.
        TopMost = true;                 // the user reaches for their drive right now
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);
        Font = SystemFonts.MessageBoxFont;

        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
        };
        panel.Controls.Add(new Label
        {
            Text = $"The Mac drive “{vol.Name}” is encrypted (FileVault).\nEnter its password or recovery key:",
            AutoSize = true,
        });
        if (vol.Hint != null)
            panel.Controls.Add(new Label
            {
                Text = $"Hint: {vol.Hint}",
                AutoSize = true,
                ForeColor = Color.DimGray,
            });

        _pw = new TextBox { UseSystemPasswordChar = true, Width = 300 };
        _remember = new CheckBox { Text = "Remember the password on this computer", AutoSize = true };
        _status = new Label { AutoSize = true, ForeColor = Color.Firebrick };
        // DialogResult.None keeps Unlock, and Enter through AcceptButton, from closing the form by
        // itself, so only TryUnlock closes it, and only after an "OK" reply.
        _ok = new Button { Text = "Unlock", DialogResult = DialogResult.None, AutoSize = true, };
        _cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };

        panel.Controls.Add(_pw);
        panel.Controls.Add(_remember);
        panel.Controls.Add(_status);
        // RightToLeft puts the first control added at the right, so Cancel sits rightmost with
        // Unlock to its left.
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(_cancel);
        buttons.Controls.Add(_ok);
        panel.Controls.Add(buttons);
        Controls.Add(panel);

        AcceptButton = _ok;
        CancelButton = _cancel;
        _ok.Click += (_, _) => TryUnlock();
    }

    private void TryUnlock()
    {
        // An empty box does nothing: no call is made and the button stays enabled.
        if (_pw.Text.Length == 0) return;
        _ok.Enabled = false;
        _status.ForeColor = Color.DimGray;
        _status.Text = "Checking the password…";
        // SendUnlock blocks the UI thread, so the form is repainted first to show the checking
        // text during the call.
        Refresh();

        string result;
        try { result = ServicePipe.SendUnlock(_vol.Id, _pw.Text, _remember.Checked); }
        catch (Exception ex) { result = "ERROR " + ex.Message; }
        _ok.Enabled = true;

        if (result == "OK") { DialogResult = DialogResult.OK; Close(); return; }

        _status.ForeColor = Color.Firebrick;
        // "WRONG" gets a fixed message, and any other reply is shown as sent, with "ERROR "
        // rewritten. For example, "ERROR timeout" is shown as "Error: timeout".
        _status.Text = result == "WRONG" ? "Wrong password, try again." : result.Replace("ERROR ", "Error: ");
        // The old text is selected so the next attempt replaces it.
        _pw.SelectAll();
        _pw.Focus();
    }

    /// <summary>Asks and reports whether the key was accepted.</summary>
    public static bool Ask(IWin32Window owner, LockedVolume vol)
    {
        using var dlg = new UnlockDialog(vol);
        dlg.TopMost = false;                     // inside FerryFS Center: stay below it
        dlg.StartPosition = FormStartPosition.CenterParent;
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>
    /// --prompt: pops up for every locked encrypted Mac right away, one after the other.
    /// </summary>
    public static int RunForAllLocked()
    {
        Application.EnableVisualStyles();
        List<LockedVolume> locked;
        // If the query fails, an error box is shown and 1 is returned, before any dialog opens.
        try { locked = ServicePipe.QueryLocked(3000); }
        catch (Exception ex)
        {
            MessageBox.Show("The FerryFS service is not running: " + ex.Message,
                "FerryFS", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        // Nothing locked: say so, unless asked to stay quiet.
        if (locked.Count == 0 && !Environment.GetCommandLineArgs().Contains("--quiet"))
        {
            MessageBox.Show("No locked encrypted Mac drive is connected.\n\n"
                + "When you connect a drive encrypted with FileVault, the password prompt opens automatically.",
                "FerryFS", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        // Each dialog has no owner and opens only after the previous one closes. Unlock results
        // are not checked, so 0 is returned either way.
        foreach (var vol in locked)
            using (var dlg = new UnlockDialog(vol))
                dlg.ShowDialog();
        return 0;
    }

}
