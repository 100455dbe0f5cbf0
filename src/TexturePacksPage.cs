using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
namespace EnchantedArmsPC {

// Lists the installed texture packs, adds new ones through tools/texture_packs.py and picks the one
// the game plays with.
internal sealed class TexturePacksPage : UserControl {
 // Tokens of the packs in the choice, in list order after "Original textures".
 readonly List<string> tokens=new List<string>();
 readonly ComboBox choice=Theme.Choice(325,"Original textures");
 readonly Label status=Theme.Label("Texture packs replace the game's textures while you play.",460);
 /// <summary>
 /// While the game is running, the choice and the add button start disabled and the status asks
 /// the user to close it.
 /// </summary>
 public TexturePacksPage(bool running) {
  AutoSize=true; Dock=DockStyle.Top; BackColor=Theme.Background;
  var layout=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top,
   FlowDirection=FlowDirection.TopDown,WrapContents=false,
   Padding=new Padding(6,0,2,12)}; Controls.Add(layout);
  layout.Controls.Add(Theme.Heading("Texture packs"));
  layout.Controls.Add(choice);
  var add=Theme.Button("Add texture pack…",250,false);
  layout.Controls.Add(add); layout.Controls.Add(status);
  layout.Controls.Add(Theme.Label("A texture pack is a folder laid out like the game's extracted data. "+
   "It is copied into your game folder, so the original folder can be removed afterwards.",460));
  List();
  choice.Enabled=add.Enabled=!running;
  // Closing the page cancels an import that is still running.
  var cancellation=new CancellationTokenSource();
  Disposed+=delegate{cancellation.Cancel();};
  add.Click+=async delegate {
   string source;
   using(var dialog=new FolderBrowserDialog{Description="Choose the folder of a texture pack.",ShowNewFolderButton=false}) {
    if(dialog.ShowDialog(this)!=DialogResult.OK) return;
    source=dialog.SelectedPath;
   }
   choice.Enabled=add.Enabled=false;
   try {
    status.Text="Adding the texture pack…";
    var result=await LocalTools.Run("texture_packs.py",cancellation.Token,
     "import","--root",Program.Root,"--source",source);
    string token=Convert.ToString(result["token"]);
    List(); choice.SelectedIndex=tokens.IndexOf(token)+1;
    status.Text="Texture pack added. Apply to play with it.";
   } catch(Exception error) {
    if(!IsDisposed) status.Text=error.Message;
   } finally {
    if(!IsDisposed) choice.Enabled=add.Enabled=true;
   }
  };
  if(running) status.Text="Close the game before changing texture packs.";
 }
 /// <summary>
 /// Fills the choice with the packs in .local/texture-packs, each shown by its name without the
 /// hash. The selection falls back to "Original textures".
 /// </summary>
 void List() {
  tokens.Clear(); choice.Items.Clear(); choice.Items.Add("Original textures");
  string packs=Path.Combine(Program.Local,"texture-packs");
  if(Directory.Exists(packs)) foreach(string folder in Directory.GetDirectories(packs)) {
   // Only a folder named in the token form that Preferences keeps is a pack.
   var named=new Preferences{TexturePack=Path.GetFileName(folder)}; named.NormalizeExperience();
   string token=named.TexturePack; if(token.Length==0) continue;
   tokens.Add(token); choice.Items.Add(token.Substring(0,token.Length-17));
  }
  choice.SelectedIndex=0;
 }
 internal void LoadSelection(string token) {
  int index=tokens.IndexOf(token??"");
  choice.SelectedIndex=index+1;
  if(!string.IsNullOrEmpty(token)&&index<0) status.Text="Your texture pack is no longer installed. The original textures are used.";
 }
 internal string SelectedToken { get { return choice.SelectedIndex>0?tokens[choice.SelectedIndex-1]:""; } }
}

}
