/*
 * Runs the launcher window that installs, updates and starts the native game and shows its state.
 * The constructor loads preferences, adopts a game process already running from this install's bin
 * folder, and prepares saves. The play button starts LaunchGame when the install is ready, and
 * otherwise opens settings, whose dialog result can start an uninstall, an update or a Setup run
 * of the PowerShell build script. The busy, failed, worker and game fields are shared by every
 * path, and RefreshState turns them into button and label text. Closing during work is deferred
 * through closeWhenStopped until the running task's finally block closes the window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
namespace EnchantedArmsPC {
sealed class Launcher : Form {
 /// <summary>
 /// The backdrop fills the form and hosts every other control, so the layout lambda scales
 /// positions from its size.
 /// </summary>
 readonly EtherBackdrop backdrop=new EtherBackdrop{Dock=DockStyle.Fill}; readonly EtherButton play=Theme.Button("PLAY ENCHANTED ARMS",420,true), settings=Theme.Button("Settings",170,false), cancel=Theme.Button("Cancel setup",170,false);
 readonly Label status=Theme.Label("Ready to play",430), summary=Theme.Label("",435); readonly ProgressBar progress=new ProgressBar{Height=3,Visible=false}; EventHandler gameExitHandler;
 /// <summary>
 /// stateTimer only runs as a polling fallback when exit events cannot be enabled. worker is the
 /// running setup process and game is the tracked game process.
 /// </summary>
 readonly Timer stateTimer=new Timer{Interval=2000}; RegisteredWaitHandle playWait, activateWait; Preferences preferences; Process worker, game;
 /// <summary>
 /// closeWhenStopped records a close that was postponed while busy; Setup and LaunchGame call Close
 /// in their finally blocks when it is set.
 /// </summary>
 string setupStage = "Preparing your game…", lastFailure; bool busy, cancelRequested, failed, closeWhenStopped;
 /// <summary>
 /// preferencesCanSave turns false when an unreadable launcher.json could not be copied aside,
 /// which stops saving from overwriting it.
 /// </summary>
 readonly bool preview; bool preferencesCanSave = true, uninstalling;
 /// <summary>
 /// In preview mode the constructor skips process adoption and save preparation, and the Shown
 /// handler registers no requests.
 /// </summary>
 public Launcher(bool preview=false){ this.preview=preview; Theme.Window(this); Text="EnchantedArmsPC"; ClientSize=new Size(1000,620); FormBorderStyle=FormBorderStyle.FixedSingle; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen;
  // MainModule can throw for processes this one cannot inspect; those are skipped. Only the first
  // process whose path starts with Root\bin\ is tracked; the loop disposes each non-matching
  // process it checks.
  Controls.Add(backdrop); Directory.CreateDirectory(Program.Local); preferences=LoadPreferences(); preferences.Normalize(); if(!String.IsNullOrEmpty(InstallLocation.Unavailable)){failed=true;lastFailure=InstallLocation.Unavailable;} if(!preview) foreach(Process found in Process.GetProcessesByName("enchantedarmsrecomp")){try{if(found.MainModule.FileName.StartsWith(Path.Combine(Program.Root,"bin")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)){TrackGame(found);break;}}catch{}found.Dispose();}
  // Saves are prepared only when no game is running and the install is complete; a failure is
  // shown through the failed state instead of an exception.
  if(!preview && !GameRunning() && Ready()){try{SaveStorage.Prepare(Program.Root,preferences);}catch(Exception error){Program.Diagnostic("Could not prepare saves: "+error);failed=true;lastFailure="Check your save location in Settings → Game.";}}
 status.ForeColor=Theme.Accent;status.Font=new Font("Segoe UI",11F);status.AutoSize=false;
 summary.Font=new Font("Segoe UI",9F);summary.AutoSize=false;
 play.Font=new Font("Segoe UI Semibold",12F);play.Height=66;
 backdrop.Controls.Add(status);backdrop.Controls.Add(play);backdrop.Controls.Add(settings);backdrop.Controls.Add(cancel);backdrop.Controls.Add(summary);
 backdrop.Controls.Add(progress);
 var keys=Theme.Label("F6  FPS counter     ·     F8  Screenshot",450);keys.Font=new Font("Segoe UI",9F);keys.AutoSize=false;backdrop.Controls.Add(keys);
 var version=Theme.Label("v"+ReleaseInfo.Version,120);version.TextAlign=ContentAlignment.MiddleRight;version.AutoSize=false;version.Font=new Font("Segoe UI",9F);backdrop.Controls.Add(version);
 // Positions are designed for a 1000×620 client area and scaled per axis. For example, a
 // 1500-pixel-wide backdrop gives sx 1.5, so play starts at x 78 with width 630. The progress bar
 // keeps a fixed height of 3.
 Action layout=()=>{float sx=backdrop.Width/1000F,sy=backdrop.Height/620F;status.SetBounds((int)(56*sx),(int)(340*sy),(int)(430*sx),(int)(28*sy));play.SetBounds((int)(52*sx),(int)(382*sy),(int)(420*sx),(int)(66*sy));settings.SetBounds((int)(52*sx),(int)(466*sy),(int)(170*sx),(int)(42*sy));cancel.SetBounds((int)(238*sx),(int)(466*sy),(int)(170*sx),(int)(42*sy));summary.SetBounds((int)(56*sx),(int)(522*sy),(int)(435*sx),(int)(28*sy));progress.SetBounds((int)(54*sx),(int)(452*sy),(int)(416*sx),3);keys.SetBounds((int)(52*sx),(int)(582*sy),(int)(450*sx),(int)(24*sy));version.SetBounds((int)(835*sx),(int)(582*sy),(int)(120*sx),(int)(24*sy));};
 backdrop.Resize+=(s,e)=>layout();layout();
 // An incomplete install or a pending native update sends the user to the Game settings page
 // instead of launching.
 play.Click+=async(s,e)=>{ if(Ready() && !Program.NativeUpdateRequired(Program.NativeDirectory)) await LaunchGame(); else await OpenSettings(SettingsPage.Game); };
 settings.Click+=async(s,e)=>await OpenSettings(SettingsPage.Graphics);
 cancel.Click+=async(s,e)=>await CancelSetup();
 // The timer only starts when EnableRaisingEvents fails in TrackGame; it checks every 2 seconds
 // whether the game has exited.
 stateTimer.Tick+=(s,e)=>{if(game!=null && !GameRunning())CompleteGame(game);};
 // The waits are registered here, after the handle exists, so DispatchRequest's BeginInvoke can
 // succeed. A timeout of -1 waits forever, and executeOnlyOnce false lets each signal fire again.
 // Both play and activate requests only bring this window forward.
 Shown+=(s,e)=>{if(preview)return;if(game!=null && !GameRunning())CompleteGame(game);Program.Diagnostic("Launcher window shown");playWait=ThreadPool.RegisterWaitForSingleObject(Program.PlayRequest,(state,timedOut)=>DispatchRequest(),null,-1,false);activateWait=ThreadPool.RegisterWaitForSingleObject(Program.ActivateRequest,(state,timedOut)=>DispatchRequest(),null,-1,false);};
 // Unregistering the waits first stops thread-pool callbacks from touching the closed form.
 FormClosed+=(s,e)=>{if(playWait!=null)playWait.Unregister(null);if(activateWait!=null)activateWait.Unregister(null);ReleaseGame();stateTimer.Dispose();};
  FormClosing+=OnClosing;RefreshState();}
 /// <summary>
 /// Runs on a thread-pool thread and marshals activation to the UI thread, signalling
 /// RequestAcknowledged only after the window is shown.
 /// </summary>
 void DispatchRequest(){
  try{
   // The handle can still be destroyed between this check and BeginInvoke, which is why
   // InvalidOperationException is caught below.
   if(IsDisposed || Disposing || !IsHandleCreated)return;
   BeginInvoke((Action)(()=>{Show();if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();Program.Diagnostic("Activate request received");Program.RequestAcknowledged.Set();}));
  }catch(InvalidOperationException error){Program.Diagnostic("Request dispatch failed: "+error.Message);}
 }
 /// <summary>
 /// A missing file or a null deserialization result both give defaults. A parse failure copies the
 /// bad file aside with a UTC timestamp suffix before falling back to defaults.
 /// </summary>
 Preferences LoadPreferences(){string settingsPath = Path.Combine(Program.Local, "launcher.json");if(!File.Exists(settingsPath))return new Preferences();try{return Program.Json.Deserialize<Preferences>(File.ReadAllText(settingsPath)) ?? new Preferences();}catch(Exception error){Program.Diagnostic("Could not load settings: "+error.Message);try{File.Copy(settingsPath,settingsPath+".invalid-"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ"), false);}catch(Exception copyError){ preferencesCanSave=false; Program.Diagnostic("Could not preserve invalid settings: "+copyError.Message); }return new Preferences();}}
 /// <summary>
 /// Skips writing when the serialized text matches the file. It writes a .partial file and then
 /// replaces or moves it over the target, so launcher.json is never left half-written. It returns
 /// false and sets a failure message when it cannot save.
 /// </summary>
 bool SavePreferences(){if(!preferencesCanSave){failed=true;lastFailure="Settings could not be read. Check folder access and restart.";RefreshState();return false;}preferences.Normalize();try{string target=Path.Combine(Program.Local,"launcher.json"),partial=target+".partial";string json=Program.Json.Serialize(preferences);if(File.Exists(target)&&File.ReadAllText(target)==json)return true;File.WriteAllText(partial,json);if(File.Exists(target))File.Replace(partial,target,null);else File.Move(partial,target);return true;}catch(Exception error){Program.Diagnostic("Could not save settings: "+error);failed=true;lastFailure="Settings could not be saved. Check folder access.";RefreshState();return false;}}
 /// <summary>
 /// Only an OK result acts. Setting uninstalling before Close makes OnClosing skip saving
 /// preferences.
 /// </summary>
 async Task OpenSettings(SettingsPage tab){if(busy)return;using(var settingsWindow=new SettingsWindow(preferences,Ready(),GameRunning(),tab)){if(settingsWindow.ShowDialog(this)!=DialogResult.OK)return;if(settingsWindow.UninstallRequested){if(GameRunning()){MessageBox.Show(this,"Close the game before uninstalling.");return;}try{Uninstall.Start();uninstalling=true;Close();}catch(Exception error){MessageBox.Show(this,error.Message,"Uninstall could not start",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);}return;}
  // The save location moves to the new settings only when no game is running and there is an
  // install or existing saves. On failure the new settings are discarded.
  try{if(!GameRunning() && (Ready() || SaveStorage.Exists(Program.Root)))SaveStorage.Prepare(Program.Root,settingsWindow.Settings);}catch(Exception saveError){MessageBox.Show(this,saveError.Message,"Save location could not change",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);return;}
  // New settings are adopted and saved before any update, rollback or build starts. A started
  // update closes the launcher, and a build request goes on to Setup.
  preferences=settingsWindow.Settings;failed=false;lastFailure=null;if(!SavePreferences())return;RefreshState();if(settingsWindow.UpdateStage!=null || settingsWindow.RollbackRequested){if(GameRunning()){MessageBox.Show(this,"Close the game before installing updates.");return;}try{LocalTools.ApplyUpdate(settingsWindow.UpdateStage,settingsWindow.RollbackRequested);Close();}catch(Exception error){MessageBox.Show(this,error.Message,"Update could not start");}return;}if(!settingsWindow.BuildRequested)return;await Setup();}}
 /// <summary>
 /// Ready requires no install-location error, the three native files, the game's default.xex and
 /// installation.json.
 /// </summary>
 bool Ready(){return String.IsNullOrEmpty(InstallLocation.Unavailable)&&File.Exists(Path.Combine(Program.NativeDirectory,"enchantedarmsrecomp.exe"))&&File.Exists(Path.Combine(Program.NativeDirectory,"rexruntimerd.dll"))&&File.Exists(Path.Combine(Program.NativeDirectory,"rexgpu-xenosrd.dll"))&&File.Exists(Path.Combine(Program.Local,"game","default.xex"))&&File.Exists(Path.Combine(Program.Local,"installation.json"));}
 internal bool HasTrackedGame { get { return game!=null; } }
 /// <summary>
 /// Replacing a tracked game releases the old one first. The exit handler passes its own process,
 /// so CompleteGame can ignore exits from a process that is no longer tracked.
 /// </summary>
 internal void TrackGame(Process process){if(game!=null)ReleaseGame();game=process;gameExitHandler=delegate{if(IsDisposed||Disposing||!IsHandleCreated)return;try{BeginInvoke((Action)(()=>CompleteGame(process)));}catch(InvalidOperationException){}};process.Exited+=gameExitHandler;try{process.EnableRaisingEvents=true;}catch(Exception error){Program.Diagnostic("Game exit monitor fallback: "+error.Message);stateTimer.Start();}}
 internal bool UsesProcessPolling { get { return stateTimer.Enabled; } }
 /// <summary>
 /// A nonzero exit code marks failure; exit code 1 is logged as 0x00000001. If the code cannot be
 /// read, the previous failure state is kept.
 /// </summary>
 void CompleteGame(Process process){if(!ReferenceEquals(game,process))return;try{int code=process.ExitCode;failed=code!=0;Program.Diagnostic("Game exited: 0x"+code.ToString("X8"));if(failed)lastFailure="The game closed unexpectedly. You can try again.";}catch(InvalidOperationException){}ReleaseGame();RefreshState();}
 /// <summary>
 /// Unsubscribes the exit handler before disposing, so a late Exited event cannot reach
 /// CompleteGame.
 /// </summary>
 void ReleaseGame(){stateTimer.Stop();if(game==null)return;if(gameExitHandler!=null)game.Exited-=gameExitHandler;game.Dispose();game=null;gameExitHandler=null;}
 /// <summary>
 /// HasExited can throw for an adopted process; that case counts as not running.
 /// </summary>
 bool GameRunning(){try{return game!=null&&!game.HasExited;}catch{return false;}}
 /// <summary>
 /// Text priority is busy, then running, then readiness. The summary maps the fsr and cas upscaler
 /// values to labels, and every other value shows as original scaling.
 /// </summary>
 void RefreshState(){bool running=GameRunning();play.Enabled=!busy&&!running;settings.Enabled=!busy;cancel.Visible=busy&&worker!=null;cancel.Enabled=busy&&!cancelRequested;progress.Visible=busy;progress.Style=busy?ProgressBarStyle.Marquee:ProgressBarStyle.Blocks;play.Text=busy?"PREPARING YOUR GAME":running?"GAME RUNNING":Ready()?(Program.NativeUpdateRequired(Program.NativeDirectory)?"UPDATE GAME":"PLAY ENCHANTED ARMS"):"SET UP GAME";status.Text=busy?setupStage:!running?(failed?(lastFailure ?? "Unable to start. Open Settings to try again."):(Ready()?(Program.NativeUpdateRequired(Program.NativeDirectory)?"Rebuild your game to apply the latest fixes":"Ready to play"):"Choose your game disc to begin")):"Your journey is in progress";summary.Text=busy?"First setup may take a while.":(preferences.Scale+"× resolution  ·  "+(preferences.Upscaler=="fsr"?"FSR 1":preferences.Upscaler=="cas"?"CAS":"Original scaling")+"  ·  "+(preferences.Fullscreen?"Fullscreen":"Windowed"));}
 /// <summary>
 /// Only "STAGE: " lines change the text. The 7-character prefix is removed along with the
 /// read-only ISO note.
 /// </summary>
 void UpdateStage(string message){if(message.StartsWith("STAGE: ")){setupStage=message.Substring(7).Replace(" (ISO opened read-only)","");RefreshState();}}
 /// <summary>
 /// Refuses to run while busy or while the game runs, and requires an existing ISO and a valid
 /// build folder. For an existing folder other than the current root, it checks for running
 /// processes there and excludes its own PID. Preferences are saved before busy is set.
 /// </summary>
 [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability","CA2000:DisposeObjectsBeforeLosingScope",Justification="The setup Process object is an owned OS handle disposed in the finally block; process.Start returns that same non-null pointer on success and throws on failure.")]
 async Task Setup(){if(busy||GameRunning())return;string choice=preferences.Iso;if(!File.Exists(choice)){MessageBox.Show(this,"Choose an existing Enchanted Arms Xbox 360 ISO in Settings → Game.","Choose your game",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);return;}string target;try{target=InstallLocation.Validate(InstallLocation.Selected(preferences),true);if(!InstallLocation.Same(target,Program.Root)&&Directory.Exists(target))Uninstall.CheckProcesses(target,Process.GetCurrentProcess().Id);}catch(Exception error){MessageBox.Show(this,error.Message,"Choose a build folder",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);return;}if(!SavePreferences())return;busy=true;failed=false;lastFailure=null;cancelRequested=false;setupStage="Preparing your game…";RefreshState();
 // Each run gets its own timestamped log. PowerShell is taken from the system folder rather than
 // found on PATH.
 try{try{string logs=Path.Combine(Program.Local,"logs");Directory.CreateDirectory(logs);string log=Path.Combine(logs,"setup-"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ")+".log");string powershell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe");
  // Output is redirected so stage and failure lines can be parsed; the window stays hidden.
  var start=new ProcessStartInfo(powershell,Program.Join(new[]{"-NoProfile","-ExecutionPolicy","Bypass","-File",Path.Combine(Program.Root,"scripts","setup.ps1"),"-Iso",preferences.Iso,"-Jobs",preferences.Jobs.ToString(),"-BuildLocation",target})){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Program.Root,RedirectStandardOutput=true,RedirectStandardError=true};
  string failureReason=null;
  using(var output=new SetupLog(log,16777216)){
  // Runs on reader threads for both stdout and stderr. Every line is written to the log, the
  // latest "SETUP FAILED: " text becomes the reported reason, and stage lines are marshalled to
  // the UI.
  var receive=new DataReceivedEventHandler((s,e)=>{if(e.Data==null)return;output.WriteLine(e.Data);if(e.Data.StartsWith("SETUP FAILED: "))failureReason=e.Data.Substring(14);if(e.Data.StartsWith("STAGE: ")&&!IsDisposed&&!Disposing){try{BeginInvoke(new Action<string>(UpdateStage),e.Data);}catch(InvalidOperationException){}}});
  // worker is published before start so CancelSetup can find its PID. Waiting on the thread pool
  // keeps the UI responsive. A nonzero exit is reported only when it was not a cancellation.
  using(var process=new Process{StartInfo=start}){worker=process;process.OutputDataReceived+=receive;process.ErrorDataReceived+=receive;process.Start();process.BeginOutputReadLine();process.BeginErrorReadLine();await Task.Run(()=>process.WaitForExit());if(!cancelRequested&&process.ExitCode!=0){failed=true;lastFailure="Setup could not finish. Open Settings to try again.";MessageBox.Show(this,(failureReason ?? "Game setup could not finish. Check ISO access and free disk space, then try again.")+"\n\nDetails: .local/logs/"+Path.GetFileName(log),"Setup incomplete",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);}}}
  }catch(Exception error){failed=true;Program.Diagnostic("Setup failed: "+error);MessageBox.Show(this,error.Message,"Setup incomplete",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);}}
 finally{busy=false;worker=null;RefreshState();if(closeWhenStopped)Close();}
 // After a successful build, a build in the current root is adopted in place. A build elsewhere is
 // activated and the launcher closes.
 if(!failed&&!cancelRequested&&!closeWhenStopped){try{if(InstallLocation.Same(target,Program.Root))InstallLocation.UseCurrentFolder();else{InstallLocation.Activate(target);Close();}}catch(Exception error){failed=true;lastFailure="Could not open your build folder. Open Settings to try again.";Program.Diagnostic("Build location activation failed: "+error);MessageBox.Show(this,error.Message,"Build folder",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);}RefreshState();}
}
 /// <summary>
 /// taskkill /T /F ends the whole process tree. If taskkill fails while the same setup is still
 /// running, the catch clears cancelRequested and closeWhenStopped, so the user can retry and the
 /// window stays open.
 /// </summary>
 async Task CancelSetup(){if(worker==null||!busy||cancelRequested)return;cancelRequested=true;setupStage="Stopping setup…";RefreshState();try{var process=worker;var start=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"taskkill.exe"),"/PID "+process.Id+" /T /F"){UseShellExecute=false,CreateNoWindow=true};using(var killer=Process.Start(start)){await Task.Run(()=>killer.WaitForExit());if(killer.ExitCode!=0 && ReferenceEquals(worker,process) && !process.HasExited)throw new InvalidOperationException("Windows could not stop setup.");}}catch(Exception error){Program.Diagnostic("Could not stop setup: "+error);cancelRequested=false;closeWhenStopped=false;RefreshState();}}
  /// <summary>
  /// Refuses while busy, running or not ready, or when preferences cannot be saved. A texture pack
  /// first runs texture_packs.py, which supplies game_root for the game arguments. If a close was
  /// requested meanwhile, the game is not started. Failures writing the launch receipt are only
  /// logged and do not stop the running game.
  /// </summary>
  [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability","CA2000:DisposeObjectsBeforeLosingScope",Justification="The game Process object is tracked until exit and disposed by ReleaseGame; Process.Start returns that owned non-null handle on success.")]
  async Task LaunchGame(){if(busy||GameRunning()||!Ready()||!SavePreferences())return;try{string gameRoot=null;if(Program.NativeUpdateRequired(Program.NativeDirectory))throw new InvalidOperationException("A game update is needed. Open Settings → Game and rebuild from your ISO to apply the latest fixes. Your saves will be kept.");if(preferences.Upscaler!="bilinear"&&!File.Exists(Path.Combine(Program.NativeDirectory,"renderer-capabilities.json")))throw new InvalidOperationException("This installation needs an update. Open Settings → Game and rebuild from your ISO.");if(!String.IsNullOrEmpty(preferences.TexturePack)){busy=true;setupStage="Preparing your textures…";RefreshState();var result=await LocalTools.Run("texture_packs.py",new[]{"prepare","--root",Program.Root,"--token",preferences.TexturePack});gameRoot=Convert.ToString(result["game_root"]);}if(closeWhenStopped)return;SaveStorage.Prepare(Program.Root,preferences);string runtimeLog=Path.Combine(Program.Local,"runtime");Directory.CreateDirectory(runtimeLog);runtimeLog=Path.Combine(runtimeLog,"boot-"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ")+".log");var start=new ProcessStartInfo(Path.Combine(Program.NativeDirectory,"enchantedarmsrecomp.exe"),Program.Join(Program.GameArguments(preferences,runtimeLog,gameRoot))){WorkingDirectory=Program.NativeDirectory,UseShellExecute=false,CreateNoWindow=true};var process=Process.Start(start);TrackGame(process);failed=false;lastFailure=null;RefreshState();Program.Diagnostic("Native game PID "+process.Id+", executable "+start.FileName);try{File.WriteAllText(Path.Combine(Program.Local,"runtime","latest-boot.txt"),runtimeLog);File.WriteAllText(Path.Combine(Program.Local,"last-launch.json"),Program.Json.Serialize(new{when=DateTime.UtcNow.ToString("o"),settings=preferences,shell=Program.Version,port=ReleaseInfo.NativeVersion}));}catch(IOException error){Program.Diagnostic("Could not write launch receipt: "+error.Message);}catch(UnauthorizedAccessException error){Program.Diagnostic("Could not write launch receipt: "+error.Message);}}catch(Exception error){failed=true;Program.Diagnostic("Could not start game: "+error);RefreshState();MessageBox.Show(this,error.Message,"Unable to start game",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);}finally{busy=false;RefreshState();if(closeWhenStopped)Close();}
 }
 /// <summary>
 /// While busy the close is cancelled and deferred, and the running task's finally block closes the
 /// window later. Preview and uninstall closes skip saving preferences.
 /// </summary>
 async void OnClosing(object sender, FormClosingEventArgs e){if(preview||uninstalling)return;if(busy){e.Cancel=true;closeWhenStopped=true;await CancelSetup();return;}SavePreferences();Program.Diagnostic("Launcher closing");}}
}
