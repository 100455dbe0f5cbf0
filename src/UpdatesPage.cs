/*
 * Builds the launcher-updates settings page. The check button runs update_game.py to look for a
 * newer version and, if one exists, to stage it, keeping the staged path. The install button
 * passes that path to InstallRequested with rollback false, and the restore button raises the same
 * event with no path and rollback true. Which buttons are enabled depends on whether the game is
 * running and on state files in the updates folder under Program.Local. The status text may be
 * replaced by a recorded last error and finally by the running warning, and disposing the page
 * cancels any tool run in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
namespace EnchantedArmsPC {
enum SettingsPage {
 Graphics,Display,Game,Controls,Textures,Cheats,Updates
}

// Checks for and stages launcher updates, then requests install or rollback.
internal sealed class UpdatesPage : UserControl {
 // Raised with the staged update, or with rollback set to restore the previous version.
 internal event Action<string,bool> InstallRequested;
 public UpdatesPage(bool running) {
  AutoSize=true; Dock=DockStyle.Top; BackColor=Theme.Background;
  var layout=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top,
   FlowDirection=FlowDirection.TopDown,WrapContents=false,
   Padding=new Padding(6,0,2,12)}; Controls.Add(layout);
  layout.Controls.Add(Theme.Heading("Launcher updates"));
  layout.Controls.Add(Theme.Label("Installed version: "+ReleaseInfo.Version,460));
  // Update labels wrap inside the 460-pixel panel.
  Label status=Theme.Label("Get the latest improvements for EnchantedArmsPC.",460);
  layout.Controls.Add(status);
  var check=Theme.Button("Check for updates",250,false);
  var install=Theme.Button("Install and restart",250,true);
  var rollback=Theme.Button("Restore previous version",250,false);
  layout.Controls.Add(check); layout.Controls.Add(install); layout.Controls.Add(rollback);
  // Install stays off until a stage has succeeded during this page's lifetime.
  install.Enabled=false;
  // While the game is running the check handler cannot start, so the re-enabling in its finally
  // block only happens when the game was not running.
  check.Enabled=!running;
  // Restore is offered when either latest.json or recovery.json is present.
  rollback.Enabled=!running&&(File.Exists(Path.Combine(Program.Local,"updates","latest.json"))
   ||File.Exists(Path.Combine(Program.Local,"updates","recovery.json")));
  // Closing the page cancels any background check or download.
  var cancellation=new CancellationTokenSource();
  Disposed+=delegate{cancellation.Cancel();};
  string staged=null;
  // All three buttons are disabled while the tool runs, so a second check, an install or a
  // rollback cannot start in the middle of a download.
  check.Click+=async delegate {
   check.Enabled=false; rollback.Enabled=false; install.Enabled=false;
   try {
    status.Text="Checking the latest preview…";
    var result=await LocalTools.Run("update_game.py",cancellation.Token,
     "check","--root",Program.Root);
    // The check result's available flag chooses the branch; when it is true, its latest value is
    // passed back to the stage command.
    if(!Convert.ToBoolean(result["available"])) {
     status.Text="You have the latest available preview.";
    } else {
     string version=Convert.ToString(result["latest"]);
     status.Text="Downloading and verifying version "+version+"…";
     var stage=await LocalTools.Run("update_game.py",cancellation.Token,
      "stage","--root",Program.Root,"--version",version);
     // The staged path is stored only after the stage call returns, which is why install is
     // enabled on the next line and not earlier.
     staged=Convert.ToString(stage["stage"]);
     status.Text="Version "+version+" is ready. Installing restarts the launcher."+
      " You'll be prompted if your game also needs an update.";
     install.Enabled=true;
    }
   } catch(Exception error) {
    // A closed page gets no status update.
    if(!IsDisposed) status.Text=error.Message;
   } finally {
    // Check is re-enabled and restore is recomputed from the files, which staging may have
    // created; install keeps whatever the try block set.
    if(!IsDisposed) {
     check.Enabled=true; rollback.Enabled=File.Exists(
      Path.Combine(Program.Local,"updates","latest.json"))
      ||File.Exists(Path.Combine(Program.Local,"updates","recovery.json"));
    }
   }
  };
  install.Click+=delegate{
   // Does nothing until a stage has succeeded and a handler is subscribed.
   if(staged!=null&&InstallRequested!=null) InstallRequested(staged,false);
  };
  rollback.Click+=delegate{if(InstallRequested!=null)InstallRequested(null,true);};
  layout.Controls.Add(Theme.Label("Your saves and settings are kept when updating. "+
   "You can restore the previous version if needed. Close the game before installing an update.",460));
  string errorPath=Path.Combine(Program.Local,"updates","last-error.json");
  // A recorded failure replaces the default status. If the file cannot be read or parsed, or lacks
  // an error entry, a generic message is shown instead.
  if(File.Exists(errorPath)) {
   try {
    var error=Program.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(errorPath));
    status.Text="The last update could not finish: "+Convert.ToString(error["error"])+
     ". You can retry or restore the previous kit.";
   } catch(Exception) {
    status.Text="The last update could not finish. You can retry or restore the previous kit.";
   }
  }
  // Set last so the running warning takes priority over any error message.
  if(running) status.Text="Close the game before updating or rolling back.";
 }
}

}
