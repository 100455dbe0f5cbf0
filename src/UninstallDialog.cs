/*
 * Builds the modal confirmation shown before an installation folder is deleted, plus a plain data
 * holder for an uninstall request. The dialog shows the target path read-only with warning text
 * and returns OK only when the delete button is pressed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EnchantedArmsPC {
  sealed class UninstallDialog : Form {
    /// <summary>
    /// Enter, Escape and initial focus all go to Cancel, so the destructive choice needs a
    /// deliberate click; each button's DialogResult closes the form with that result.
    /// </summary>
    internal UninstallDialog(string root) {
      Theme.Window(this);
      Text = "Uninstall EnchantedArmsPC?";
      ClientSize = new Size(660, 370);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;

      var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24),
        FlowDirection = FlowDirection.TopDown, WrapContents = false };
      Controls.Add(panel);
      var title = Theme.Label("Permanently delete this installation?", 600);
      title.Font = new Font("Segoe UI Semibold", 15);
      title.ForeColor = Theme.Text;
      panel.Controls.Add(title);
      panel.Controls.Add(new TextBox { Text = root, ReadOnly = true, Multiline = true,
        Width = 600, Height = 56, BackColor = Theme.Panel, ForeColor = Theme.Text });
      panel.Controls.Add(Theme.Label("All files in this folder will be deleted, including saved games, settings, extracted game data, texture packs, caches and build tools. This cannot be undone.", 600));
      panel.Controls.Add(Theme.Label("Shortcuts pointing to this launcher will be removed. ISOs outside this folder and the contents of linked external folders will be kept. Close the game before uninstalling.", 600));
      var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
      panel.Controls.Add(buttons);
      var cancel = Theme.Button("Cancel", 130, true);
      cancel.DialogResult = DialogResult.Cancel;
      var ok = Theme.Button("Delete installation and saves", 300, false);
      ok.DialogResult = DialogResult.OK;
      buttons.Controls.Add(cancel);
      buttons.Controls.Add(ok);
      AcceptButton = cancel;
      CancelButton = cancel;
      ActiveControl = cancel;
    }
  }

  /// <summary>
  /// Carries public fields only, with no behavior of its own.
  /// </summary>
  sealed class UninstallRequest {
    public string Root;
    public string Identity;
    public string Token;
    public string LauncherHash;
    public int ParentPid;
    public long ParentStartTicks;
  }
}
