/*
 * Settings dialog that edits a normalized copy of the player's Preferences, then closes with OK
 * only after the build and save folders pass validation and every control has been written back
 * into Settings. The constructor builds one panel and one navigation button per SettingsPage value
 * and wires their handlers. It then calls LoadValues to fill the controls, and SelectPage to show
 * the requested page. Apply, Build, the Updates page install and Uninstall each set their own
 * result flag, so the caller must read Settings together with those flags. SetupLog is a separate
 * lock-guarded UTF-8 log writer that stops writing after a byte limit or the first I/O error.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace EnchantedArmsPC {
internal sealed class SettingsWindow : Form {
 /// <summary>
 /// Results for the caller, meaningful only after DialogResult.OK. BuildRequested is set by the
 /// build button, UninstallRequested by uninstall, and UpdateStage with RollbackRequested by the
 /// Updates page's install event; plain Apply sets none of them.
 /// </summary>
 public Preferences Settings;   public bool BuildRequested;   public bool UninstallRequested;   public string UpdateStage;   public bool RollbackRequested;
 internal SettingsPage SelectedPage{get;private set;}
 /// <summary>
 /// True while the save path follows the build path as "&lt;build&gt;\Saves". ReadValues then
 /// stores it as an empty SaveLocation. It is set in LoadValues when SaveLocation is blank, by "Use
 /// default", and by the save picker when the picked folder equals "&lt;build&gt;\Saves".
 /// </summary>
 private bool defaultSaveLocation;
 private readonly TexturePacksPage texturePage;
 /// <summary>
 /// Set during LoadValues so the antialiasing handler does not raise the render scale while stored
 /// values are being applied.
 /// </summary>
 private bool loading;
 static ComboBox Choice(params string[] values){return Theme.Choice(325,values);}
 static CheckBox Check(string text){return new CheckBox{Text=text,AutoSize=true,ForeColor=Theme.Text,Margin=new Padding(0,9,0,9)};}
 /// <summary>
 /// Two-column grid with a 170-pixel caption column; the heading takes the first row across both
 /// columns.
 /// </summary>
 static TableLayoutPanel Page(string heading){TableLayoutPanel page=new TableLayoutPanel{ColumnCount=2,AutoSize=true,Dock=DockStyle.Top,Padding=new Padding(6,0,2,12),BackColor=Theme.Background};page.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170));page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));Full(page,Theme.Heading(heading));return page;}
 /// <summary>
 /// RowCount++ yields the old count, so r is the index of the row just added.
 /// </summary>
 static void Full(TableLayoutPanel page,Control control){int r=page.RowCount++;page.Controls.Add(control,0,r);page.SetColumnSpan(control,2);}
 /// <summary>
 /// The caption also becomes the control's AccessibleName.
 /// </summary>
 static void Row(TableLayoutPanel page,string caption,Control control){int r=page.RowCount++;Label label=Theme.Label(caption,165);label.Margin=new Padding(0,9,8,7);control.AccessibleName=caption;page.Controls.Add(label,0,r);page.Controls.Add(control,1,r);}
 static FlowLayoutPanel PathRow(TextBox path,Button browse){
    FlowLayoutPanel row=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,Margin=new Padding(0)};path.Margin=new Padding(0,12,10,0);row.Controls.Add(path);row.Controls.Add(browse);return row;
 }
 /// <summary>
 /// The reset link runs the supplied action and is disabled with the rest of the location controls
 /// while the game runs.
 /// </summary>
 static Control LocationHeading(string text, string resetText, Action reset, bool enabled){
    FlowLayoutPanel row=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=new Padding(0)};row.Controls.Add(Theme.Label(text,335));
    LinkLabel link=new LinkLabel{Text=resetText,AutoSize=true,LinkColor=Theme.Accent,ActiveLinkColor=Theme.Gold,Margin=new Padding(10,3,0,0),Enabled=enabled};
    link.LinkClicked+=delegate{reset();};row.Controls.Add(link);return row;
 }
 /// <summary>
 /// Runs only in default mode and leaves the save path alone while the build path is blank; for
 /// example, a build path of "D:\EA " gives "D:\EA\Saves".
 /// </summary>
 void UpdateDefaultSaveLocation(){ if(defaultSaveLocation&&!string.IsNullOrWhiteSpace(buildPath.Text))savePath.Text=Path.Combine(buildPath.Text.Trim(),"Saves"); }

 /// <summary>
 /// List order is part of the settings mapping. scale index is Scale-1, scaler and aa follow the
 /// token arrays in LoadValues and ReadValues, filtering index is Anisotropy+1 (so "Original" is -1
 /// and "Off" is 0), and size indexes map to widths 1280, 1920, 2560, 3840.
 /// </summary>
 readonly ComboBox scale=Choice("1× · Native","2×","3×","4×"),scaler=Choice("Original scaling","AMD FSR 1","AMD FidelityFX CAS"),aa=Choice("Original","FXAA","FXAA strong","Supersampling + FXAA"),
                   filtering=Choice("Original","Off","1×","2×","4×","8×","16×"),detail=Choice("Original","Crisp","Strong"),fps=Choice("30 FPS · Stable","60 FPS · Stable"),
                   display=Choice("Windowed","Borderless fullscreen"),size=Choice("1280 × 720","1920 × 1080","2560 × 1440","3840 × 2160");
 readonly TrackBar sharpness=new TrackBar{Minimum=0,Maximum=100,TickFrequency=20,Width=270,Height=38,BackColor=Theme.Background};
 readonly Label sharpnessValue=Theme.Label("80%",60);
 readonly CheckBox dither=Check("Reduce gradient banding"),aspect=Check("Preserve aspect ratio"),msaa=Check("Keep the game's native antialiasing"),frameGraph=Check("Show frame-time graph with the F6 counter");
 readonly TextBox isoPath=new TextBox{ReadOnly=true,Width=335,BackColor=Theme.Panel,ForeColor=Theme.Text,BorderStyle=BorderStyle.FixedSingle},
                  buildPath=new TextBox{Width=335,BackColor=Theme.Panel,ForeColor=Theme.Text,BorderStyle=BorderStyle.FixedSingle,AccessibleName="Build location",Name="BuildLocation"},
                  savePath=new TextBox{ReadOnly=true,Width=335,BackColor=Theme.Panel,ForeColor=Theme.Text,BorderStyle=BorderStyle.FixedSingle,AccessibleName="Save location",Name="SaveLocation"};
 /// <summary>
 /// Both arrays are indexed by SettingsPage value, and the constructor fills page indexes 0 to 6
 /// directly.
 /// </summary>
 readonly Panel[] pages=new Panel[Enum.GetValues(typeof(SettingsPage)).Length];readonly EtherButton[] navigation=new EtherButton[Enum.GetValues(typeof(SettingsPage)).Length];
 readonly ControlsPage controlsPage=new ControlsPage();
 readonly CheatsPage cheatsPage=new CheatsPage();
 public SettingsWindow(Preferences current,bool ready=false,bool running=false,SettingsPage initialTab=SettingsPage.Graphics)
 {
  Settings=current.Copy();Settings.Normalize();texturePage=new TexturePacksPage(running);
  Theme.Window(this);Text="EnchantedArmsPC · Settings";ClientSize=new Size(830,650);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;
  // Rows are the 85-pixel title block, the navigation and page area, and the 60-pixel button bar.
  TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=2,RowCount=3};
  root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,85));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,60));Controls.Add(root);
  FlowLayoutPanel titleBlock=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,FlowDirection=FlowDirection.TopDown,Padding=new Padding(4,0,0,0)};
  Label title=Theme.Heading("Settings");title.Margin=new Padding(0,0,0,0);titleBlock.Controls.Add(title);
  Label subtitle=Theme.Label("Changes apply the next time you play.",700);subtitle.Margin=new Padding(0,4,0,0);titleBlock.Controls.Add(subtitle);root.Controls.Add(titleBlock,0,0);root.SetColumnSpan(titleBlock,2);
  FlowLayoutPanel nav=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};root.Controls.Add(nav,0,1);
  Panel host=new Panel{Dock=DockStyle.Fill};root.Controls.Add(host,1,1);
  string[] names=Enum.GetNames(typeof(SettingsPage));
  for(int i=0;i<pages.Length;i++){
   // index is copied per iteration so each click handler keeps its own page number instead of
   // sharing the loop variable.
   int index=i;EtherButton tab=Theme.Button(names[i],138,false);navigation[i]=tab;nav.Controls.Add(tab);
   // All page panels fill the same host; SelectPage makes exactly one visible.
   pages[i]=new Panel{Dock=DockStyle.Fill,AutoScroll=true,Visible=false};host.Controls.Add(pages[i]);
   tab.Click+=delegate{SelectPage((SettingsPage)index);};
  }
  TableLayoutPanel pic=Page("Picture quality");pages[3].Controls.Add(controlsPage);pages[4].Controls.Add(texturePage);pages[5].Controls.Add(cheatsPage);
  UpdatesPage updates=new UpdatesPage(running);pages[6].Controls.Add(updates);
  // An install that fails location validation leaves the window open with the Game page shown.
  updates.InstallRequested+=delegate(string stage,bool rollback){
   if(!ReadAndValidateLocation())return;
   UpdateStage=stage;RollbackRequested=rollback;DialogResult=DialogResult.OK;Close();};
  pages[0].Controls.Add(pic);
  Row(pic,"Render resolution",scale);Row(pic,"Upscaling",scaler);Row(pic,"Antialiasing",aa);Row(pic,"Texture filtering",filtering);Row(pic,"Texture detail",detail);
  FlowLayoutPanel sharpnessRow=new FlowLayoutPanel{AutoSize=true,WrapContents=false};sharpnessRow.Controls.Add(sharpness);sharpnessRow.Controls.Add(sharpnessValue);
  Row(pic,"Sharpening",sharpnessRow);Full(pic,msaa);Full(pic,Theme.Label("Higher resolutions and supersampling give a sharper picture, but need more graphics power.",530));
  TableLayoutPanel disp=Page("Your display");pages[1].Controls.Add(disp);Row(disp,"Display mode",display);Row(disp,"Window size",size);Row(disp,"Frame rate",fps);Full(disp,aspect);Full(disp,dither);Full(disp,frameGraph);
  Label fpsNote=Theme.Label("Choose 30 FPS for the original presentation or 60 FPS for smoother motion.",530);fpsNote.ForeColor=Theme.Gold;Full(disp,fpsNote);
  Full(disp,Theme.Label("Borderless fullscreen uses your desktop resolution.",530));
  TableLayoutPanel game=Page("Your game");game.Padding=new Padding(6,0,2,0);pages[2].Controls.Add(game);Full(game,Theme.Label("Enchanted Arms · Xbox 360 disc image",480));
  EtherButton chooseIso=Theme.Button("Choose ISO…",150,false);Full(game,PathRow(isoPath,chooseIso));
  chooseIso.Click+=delegate{using(OpenFileDialog dialog=new OpenFileDialog{Filter="Xbox 360 disc image (*.iso)|*.iso",Title="Choose Enchanted Arms"})if(dialog.ShowDialog(this)==DialogResult.OK)isoPath.Text=dialog.FileName;};
  // Setting buildPath.Text here raises TextChanged, so a default save path follows the launcher
  // folder.
  Full(game,LocationHeading("Build location","Use launcher folder",delegate{buildPath.Text=Program.Root;},!running));EtherButton chooseBuild=Theme.Button("Choose folder…",160,false);chooseBuild.Enabled=buildPath.Enabled=!running;Full(game,PathRow(buildPath,chooseBuild));
  chooseBuild.Click+=delegate{using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="Use this launcher's folder to keep everything together, or choose an existing EnchantedArmsPC project or empty game folder.",ShowNewFolderButton=true,SelectedPath=Directory.Exists(buildPath.Text)?buildPath.Text:Program.Root})if(dialog.ShowDialog(this)==DialogResult.OK)buildPath.Text=dialog.SelectedPath;};
  buildPath.TextChanged+=delegate{UpdateDefaultSaveLocation();};
  Full(game,LocationHeading("Save location","Use default",delegate{defaultSaveLocation=true;UpdateDefaultSaveLocation();},!running));EtherButton chooseSave=Theme.Button("Choose folder…",160,false);chooseSave.Enabled=savePath.Enabled=!running;Full(game,PathRow(savePath,chooseSave));
  // Picking "<build>\Saves" switches back to default mode, so the location keeps following later
  // build-path changes.
  chooseSave.Click+=delegate{using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="Choose a folder for your Enchanted Arms saves. Existing progress will be copied here without overwriting different saves.",ShowNewFolderButton=true,SelectedPath=Directory.Exists(savePath.Text)?savePath.Text:Program.Root})if(dialog.ShowDialog(this)==DialogResult.OK){defaultSaveLocation=InstallLocation.Same(dialog.SelectedPath,Path.Combine(buildPath.Text,"Saves"));savePath.Text=dialog.SelectedPath;}};
  Full(game,Theme.Label("Keep the locations shown for one tidy game folder. Changing the save location copies your progress safely. Your ISO stays where it is.",480));
  // Building needs an existing ISO file and validation with building set to true before
  // BuildRequested is raised.
  EtherButton build=Theme.Button(ready?"Rebuild game":"Build game",170,true);build.Enabled=!running;Full(game,build);
  build.Click+=delegate {
    if(!File.Exists(isoPath.Text)){MessageBox.Show(this,"Choose an existing ISO first.","Choose your game",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
    if(!ReadAndValidateLocation(true))return;BuildRequested=true;DialogResult=DialogResult.OK;Close();};
  if(running)Full(game,Theme.Label("Close the game before rebuilding your installation.",480));
  FlowLayoutPanel extraGameButtons=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=new Padding(0,18,0,0)};Full(game,extraGameButtons);
  EtherButton shortcutButton=Theme.Button("Create desktop shortcut",230,false);extraGameButtons.Controls.Add(shortcutButton);
  Label shortcutStatus=Theme.Label("Open EnchantedArmsPC from your desktop.",480);Full(game,shortcutStatus);
  shortcutButton.Click+=delegate{
    try{Program.Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),null);shortcutStatus.Text="Desktop shortcut created.";}
    catch(Exception error){Program.Diagnostic("Shortcut failed: "+error);shortcutStatus.Text="Could not create the shortcut. Check desktop folder access.";}};
  EtherButton uninstall=Theme.Button("Uninstall EnchantedArmsPC…",260,false);uninstall.Enabled=!running;extraGameButtons.Controls.Add(uninstall);Full(game,Theme.Label("Uninstalling removes this game folder and the saves stored inside it. Saves in a separate location are kept. You will be asked to confirm.",480));
  uninstall.Click+=delegate{try{
  // A ValidateRoot failure is shown as a message; declining the confirmation returns and leaves
  // this window open.
  Uninstall.ValidateRoot(Program.Root,true);using(UninstallDialog d=new UninstallDialog(Program.Root))if(d.ShowDialog(this)!=DialogResult.OK)return;UninstallRequested=true;DialogResult=DialogResult.OK;Close();}catch(Exception error){MessageBox.Show(this,error.Message,"Cannot uninstall",MessageBoxButtons.OK,MessageBoxIcon.Information);}};
  FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(0,12,0,0)};root.Controls.Add(buttons,0,2);root.SetColumnSpan(buttons,2);
  EtherButton apply=Theme.Button("Apply",105,true),cancel=Theme.Button("Cancel",105,false);apply.Margin=cancel.Margin=new Padding(10,0,0,0);cancel.DialogResult=DialogResult.Cancel;
  buttons.Controls.Add(apply);buttons.Controls.Add(cancel);AcceptButton=apply;CancelButton=cancel;
  // Apply has no DialogResult of its own, so it is set only after validation succeeds; Enter
  // triggers this through AcceptButton.
  apply.Click+=delegate{if(!ReadAndValidateLocation())return;DialogResult=DialogResult.OK;Close();};
  sharpness.ValueChanged+=delegate{sharpnessValue.Text=sharpness.Value+"%";};
  // Sharpening applies only with an upscaler, i.e. any index above 0 ("Original scaling").
  scaler.SelectedIndexChanged+=delegate{sharpness.Enabled=scaler.SelectedIndex>0;sharpnessValue.Enabled=sharpness.Enabled;};
  // Window size is used only in windowed mode (index 0).
  display.SelectedIndexChanged+=delegate{size.Enabled=display.SelectedIndex==0;};
  // Choosing supersampling raises the render scale index to at least width/1280, capped at 3, and
  // never lowers it. For example 1920/1280 is 1 (2×), 2560/1280 is 2 (3×), and 3840 gives 3 (4×);
  // with no size selected, 1280 is assumed.
  aa.SelectedIndexChanged+=delegate{ if(!loading&&aa.SelectedIndex==3) scale.SelectedIndex=Math.Max(scale.SelectedIndex,Math.Min(3,new int[]{1280,1920,2560,3840}[Math.Max(0,size.SelectedIndex)]/1280));};
  // Values load after the handlers are attached so the enabled states match the loaded selections.
  LoadValues();SelectPage(initialTab);
 }
 internal void SelectPage(SettingsPage page){
  // Rejects values outside the pages array before touching any panel.
  int selected=(int)page;if(selected<0||selected>=pages.Length)throw new ArgumentOutOfRangeException("page");SelectedPage=page;
  // Invalidate repaints each navigation button so its Selected highlight updates immediately.
  for(int i=0;i<pages.Length;i++){pages[i].Visible=i==selected;navigation[i].Selected=i==selected;navigation[i].Invalidate();}
  pages[selected].BringToFront();ActiveControl=navigation[selected];
 }

 void LoadValues(){
  // Array.IndexOf gives -1 for an unlisted token, which leaves that combo box with no selection.
  loading=true;scale.SelectedIndex=Settings.Scale-1;scaler.SelectedIndex=Array.IndexOf(new string[]{"bilinear","fsr","cas"},Settings.Upscaler);
  aa.SelectedIndex=Array.IndexOf(new string[]{"none","fxaa","fxaa_extreme","ssaa"},Settings.PostAA);filtering.SelectedIndex=Settings.Anisotropy+1;
  detail.SelectedIndex=Settings.TextureDetail;fps.SelectedIndex=Array.IndexOf(Preferences.FrameLimits,Settings.FrameLimit);
  display.SelectedIndex=Settings.Fullscreen?1:0;size.SelectedIndex=Array.IndexOf(new int[]{1280,1920,2560,3840},Settings.Width);
  sharpness.Value=Settings.Sharpness;sharpnessValue.Text=sharpness.Value+"%";dither.Checked=Settings.Dither;
  aspect.Checked=Settings.KeepAspect;msaa.Checked=Settings.NativeMsaa;frameGraph.Checked=Settings.FrameTimeGraph;
  // buildPath.Text assignment raises TextChanged, but savePath is set explicitly afterward for
  // both modes; loading is cleared only after every page is filled.
  isoPath.Text=Settings.Iso;defaultSaveLocation=string.IsNullOrWhiteSpace(Settings.SaveLocation);buildPath.Text=InstallLocation.Selected(Settings);savePath.Text=defaultSaveLocation?Path.Combine(buildPath.Text,"Saves"):Settings.SaveLocation;controlsPage.LoadValues(Settings);cheatsPage.LoadValues(Settings);texturePage.LoadSelection(Settings.TexturePack);loading=false;
 }
 internal void ReadValues(){
  // Inverse of LoadValues: each selected index is mapped back through the same arrays.
  Settings.Scale=scale.SelectedIndex+1;Settings.Upscaler=new[]{"bilinear","fsr","cas"}[scaler.SelectedIndex];
  Settings.PostAA=new[]{"none","fxaa","fxaa_extreme","ssaa"}[aa.SelectedIndex];Settings.Anisotropy=filtering.SelectedIndex-1;
  Settings.TextureDetail=detail.SelectedIndex;Settings.FrameLimit=Preferences.FrameLimits[fps.SelectedIndex];Settings.Fullscreen=display.SelectedIndex==1;
  Settings.Width=new[]{1280,1920,2560,3840}[size.SelectedIndex];Settings.Sharpness=sharpness.Value;Settings.Dither=dither.Checked;
  Settings.KeepAspect=aspect.Checked;Settings.NativeMsaa=msaa.Checked;Settings.FrameTimeGraph=frameGraph.Checked;
  Settings.TexturePack=texturePage.SelectedToken;Settings.Iso=isoPath.Text;
  // A build folder equal to the launcher folder and a default save folder are both stored as empty
  // strings, so they keep following their defaults.
  Settings.BuildLocation=InstallLocation.Same(buildPath.Text,Program.Root)?"":buildPath.Text.Trim();Settings.SaveLocation=defaultSaveLocation?"":savePath.Text;
  // Normalize runs last, after the sub-pages have written their own fields.
  controlsPage.ReadValues(Settings);cheatsPage.ReadValues(Settings);Settings.Normalize();
 }
 bool ReadAndValidateLocation(bool building=false){
  // Validate's returned path is written back first, which may refresh a default save path before
  // SaveStorage checks it; ReadValues runs only if both checks pass.
  try{buildPath.Text=InstallLocation.Validate(buildPath.Text,building);SaveStorage.Validate(buildPath.Text,savePath.Text);ReadValues();return true;}
  catch(Exception error){SelectPage(SettingsPage.Game);MessageBox.Show(this,error.Message,"Choose a build folder",MessageBoxButtons.OK,MessageBoxIcon.Information);buildPath.Focus();return false;}
 }
}

/// <summary>
/// Line-oriented log with a byte budget; writes from several threads are serialized on sync.
/// </summary>
internal sealed class SetupLog:IDisposable{
 /// <summary>
 /// written counts accepted bytes; truncated and failed each stop all later writes once set.
 /// </summary>
 readonly StreamWriter writer;readonly int limit;int written;bool truncated,failed;readonly object sync=new object();
 internal SetupLog(string path,int limit=16777216){
  this.limit=limit;
  // FileMode.Create replaces any existing log, FileShare.ReadWrite lets others open it meanwhile,
  // and the encoding writes no byte-order mark.
  writer=new StreamWriter(new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.ReadWrite),new UTF8Encoding(false),65536);
 }
 internal void WriteLine(string line){
  lock(sync){
   if(failed||truncated)return;
   try{
    // Counts newline characters as bytes, which holds for the ASCII newline; "abc" with "\r\n"
    // costs 5.
    int bytes=Encoding.UTF8.GetByteCount(line)+Environment.NewLine.Length;
    // Comparing against the remaining budget avoids overflowing written + bytes. The notice itself
    // is not counted, so the file can end slightly past the limit.
    if(bytes>limit-written){
     writer.WriteLine("[Setup log limit reached; further compiler output omitted.]");
     truncated=true;
    } else {
     writer.WriteLine(line);
     written+=bytes;
    }
   } catch(IOException) {failed=true;} catch(UnauthorizedAccessException) {failed=true;}
 }}
 public void Dispose(){
  lock(sync){
   // Disposing flushes the 64 KB buffer; a flush failure is reported through Diagnostic rather
   // than thrown.
   try{writer.Dispose();}catch(IOException error){Program.Diagnostic("Could not flush setup log: "+error.Message);}
 }}
}
}
