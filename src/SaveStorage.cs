/*
 * Chooses the folder that holds game saves, moves or copies existing progress into it, and records
 * the choice in a marker file under .local. Prepare is the entry point: Selected picks the path
 * from preferences or falls back to root/Saves, and Validate rejects unsuitable targets. It then
 * takes the current source from the marker, or on a first run from the legacy runtime user folder,
 * and either renames that folder whole or hands it to Copy. Copy checks every file for conflicts
 * before writing anything. The marker is rewritten only after the saves are in place, and
 * SaveStorageSelfTests exercises these paths in a temporary sandbox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace EnchantedArmsPC {
    static class SaveStorage {
        /// <summary>
        /// True when any of three traces exists: the default Saves folder, the legacy runtime user
        /// folder, or the marker file.
        /// </summary>
        internal static bool Exists(string root) { return Directory.Exists(Path.Combine(root,"Saves")) || Directory.Exists(Path.Combine(root,".local","runtime","user")) || File.Exists(Path.Combine(root,".local","save-location.json")); }
        internal static string Selected(string root,Preferences preferences) {
            // A non-blank preference wins; it is trimmed and made absolute, otherwise the default
            // Saves folder under root is used.
            if(!string.IsNullOrWhiteSpace(preferences.SaveLocation)) return Path.GetFullPath(preferences.SaveLocation.Trim());
            return Path.Combine(root,"Saves");
        }
        internal static string Validate(string root,string path) {
            // Blank or relative paths are refused before any normalisation, so "relative" fails
            // here, as the self test checks.
            if(string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path.Trim())) throw new InvalidOperationException("Choose a full folder path for your saves.");
            string selected=Uninstall.NormalizeRoot(path.Trim());
            InstallLocation.RegularPath(selected);
            // Rejects an existing file, the game root itself, a path related to root through
            // Uninstall.IsInside, and anything InstallLocation.ProjectFolder flags.
            if(File.Exists(selected) || InstallLocation.Same(selected,root) || Uninstall.IsInside(root,selected) || InstallLocation.ProjectFolder(selected)) throw new InvalidOperationException("Choose a dedicated save folder, such as the Saves folder inside your game folder.");
            // Each name is joined to root, and the target is refused if it equals one of these
            // folders or passes IsInside against it; the self test expects root/bin/saves and
            // root/.local/game to fail.
            string[] protectedFolders={".local",".git","bin","bootstrap","renderer","src","config","launcher","tools","scripts","generated","data","docs","licenses",".github"};
            foreach(string folder in protectedFolders) {
                string blocked=Path.Combine(root,folder);
                if(InstallLocation.Same(selected,blocked) || Uninstall.IsInside(selected,blocked)) throw new InvalidOperationException("Choose a save folder outside the game's tools and program files.");
            }
            return selected;
        }
        /// <summary>
        /// Base64 SHA-256 of the whole file, compared as strings to decide whether two files hold
        /// identical bytes.
        /// </summary>
        static string Hash(string path) {
            using(FileStream stream=File.OpenRead(path)) using(SHA256 hash=SHA256.Create()) return Convert.ToBase64String(hash.ComputeHash(stream));
        }
        /// <summary>
        /// Depth-first walk with an explicit stack that returns files only. Every entry goes
        /// through InstallLocation.RegularPath, which is why callers also invoke Files and discard
        /// the result, to run that check over a whole tree. A missing folder gives an empty list.
        /// </summary>
        static List<string> Files(string directory) {
            InstallLocation.RegularPath(directory);
            List<string> found=new List<string>();
            if(!Directory.Exists(directory)) return found;
            Stack<string> pending=new Stack<string>(); pending.Push(directory);
            while(pending.Count>0) {
                foreach(string entry in Directory.GetFileSystemEntries(pending.Pop())) {
                    InstallLocation.RegularPath(entry);
                    if(Directory.Exists(entry)) pending.Push(entry); else found.Add(entry);
                }
            }
            return found;
        }
        static void Copy(string source,string destination) {
            // Same folder: the tree is checked and the folder ensured, but nothing is copied, so
            // re-running Prepare with an unchanged choice is harmless.
            if(InstallLocation.Same(source,destination)) { Files(destination); Directory.CreateDirectory(destination); return; }
            // Nested source and destination are refused, so a copy never walks into its own
            // output.
            if(Uninstall.IsInside(source,destination) || Uninstall.IsInside(destination,source)) throw new InvalidOperationException("Choose a save folder outside your current save folder.");
            // The first pass checks the whole plan before any write. An existing identical file is
            // accepted, so a retry after an interrupted copy can finish.
            List<string> files=Files(source); Files(destination);
            foreach(string file in files) {
                // The part after the source prefix and its separator, e.g. source C:\A with file
                // C:\A\x\s.bin gives x\s.bin under destination.
                string target=Path.Combine(destination,file.Substring(source.Length+1));
                InstallLocation.RegularPath(target);
                if(Directory.Exists(target) || (File.Exists(target) && Hash(file)!=Hash(target))) throw new InvalidOperationException("That folder already contains different saved progress. Choose an empty save folder or keep your current location. Your saves have not been overwritten.");
                // Walks up from the target's folder to destination; an existing file at any level
                // would block CreateDirectory later.
                for(string parent=Path.GetDirectoryName(target); !InstallLocation.Same(parent,destination); parent=Path.GetDirectoryName(parent))
                    if(File.Exists(parent)) throw new InvalidOperationException("A file is blocking the chosen save folder. Choose another folder.");
            }
            Directory.CreateDirectory(destination);
            foreach(string file in files) {
                string target=Path.Combine(destination,file.Substring(source.Length+1));
                // Second pass re-hashes because the destination may have changed since the check;
                // identical files are skipped.
                if(File.Exists(target)) {
                    if(Hash(file)!=Hash(target)) throw new IOException("The destination saves changed while copying. Your originals are unchanged; choose another folder or retry after closing other game windows.");
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // A unique .partial name beside the target is copied without overwrite, verified
                // by hash, then renamed. The finally removes it on any failure, and after a
                // successful Move it no longer exists.
                string temporary=target+"."+Guid.NewGuid().ToString("N")+".partial";
                try {
                    File.Copy(file,temporary,false);
                    if(Hash(file)!=Hash(temporary)) throw new IOException("Could not verify copied saves. Your original saves are unchanged.");
                    // Keeps the original write time; the self test compares it after migration.
                    File.SetLastWriteTimeUtc(temporary,File.GetLastWriteTimeUtc(file));
                    File.Move(temporary,target);
                } finally { if(File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        /// <summary>
        /// The target is validated before the marker or source is touched, so a bad choice changes
        /// nothing.
        /// </summary>
        internal static string Prepare(string root,Preferences preferences) {
            string selected=Validate(root,Selected(root,preferences));
            string marker=Path.Combine(root,".local","save-location.json");
            InstallLocation.RegularPath(marker);
            string legacy=Path.Combine(root,".local","runtime","user");
            string source;
            // No marker means saves have never been placed.
            bool firstSelection=!File.Exists(marker);
            if(!firstSelection) {
                // The marker's "location" goes through Selected, so an empty value means
                // root/Saves and follows the game folder when it moves. The old location is
                // validated too and must exist, so a disconnected drive throws instead of starting
                // fresh saves.
                Dictionary<string,object> saved=Program.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(marker));
                source=Selected(root,new Preferences { SaveLocation=Convert.ToString(saved["location"]) });
                Validate(root,source);
                if(!Directory.Exists(source)) throw new IOException("Your current save folder is unavailable. Reconnect its drive before changing the save location.");
            } else source=Directory.Exists(legacy)?Uninstall.ResolveDirectory(legacy):Path.Combine(root,"Saves");
            InstallLocation.RegularPath(source);
            // A whole-folder rename is used only on first run, from the legacy folder to a default
            // Saves that does not yet exist; the legacy folder then disappears. Every other case
            // copies and leaves the source intact.
            bool movePortableFolder=firstSelection && InstallLocation.Same(source,legacy) && InstallLocation.Same(selected,Path.Combine(root,"Saves")) && !Directory.Exists(selected);
            if(movePortableFolder) { Files(source); Directory.Move(source,selected); }
            else Copy(source,selected);
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            // A blank preference stores an empty location rather than the absolute path, keeping
            // the default relative to wherever root is.
            string json=Program.Json.Serialize(new { location=string.IsNullOrWhiteSpace(preferences.SaveLocation)?"":selected });
            // Skipped when the content is unchanged. Otherwise it is written to a temporary file,
            // then swapped in with Replace or Move, so the marker is never half written.
            if(!File.Exists(marker) || File.ReadAllText(marker)!=json) {
                string temporary=marker+".partial";
                InstallLocation.RegularPath(temporary);
                File.WriteAllText(temporary,json);
                if(File.Exists(marker)) File.Replace(temporary,marker,null);
                else File.Move(temporary,marker);
            }
            return selected;
        }
    }
    static class SaveStorageSelfTests {
        static void Check(bool condition,string message) { if(!condition) throw new InvalidOperationException(message); }
        /// <summary>
        /// Passes only when the action throws InvalidOperationException or IOException; other
        /// exceptions propagate, and no exception is a failure.
        /// </summary>
        static void Rejected(Action action) { try { action(); } catch(InvalidOperationException) { return; } catch(IOException) { return; } throw new InvalidOperationException("Unsafe save change was accepted"); }
        internal static void Run() {
            // A unique temporary sandbox, removed in the outer finally.
            string sandbox=Path.Combine(Path.GetTempPath(),"ea-save-test-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sandbox); try {
                string root=Path.Combine(sandbox,"Game with spaces");
                string legacy=Path.Combine(root,".local","runtime","user");
                string relative=Path.Combine("B13EBABEBABEBABE","555307E6","00000001","save.bin");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(legacy,relative)));
                File.WriteAllText(Path.Combine(legacy,relative),"original progress");
                DateTime savedTime=new DateTime(2024,1,2,3,4,6,DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(Path.Combine(legacy,relative),savedTime);
                Preferences preferences=new Preferences();
                // First run with a blank preference: the legacy folder should be renamed into
                // root/Saves with content and time kept.
                string migrated=SaveStorage.Prepare(root,preferences);
                Check(File.ReadAllText(Path.Combine(migrated,relative))=="original progress" && !Directory.Exists(legacy) && File.GetLastWriteTimeUtc(Path.Combine(migrated,relative))==savedTime,"Legacy migration changed progress or timestamps");
                File.WriteAllText(Path.Combine(migrated,relative),"new progress");
                // The marker now exists, so source and target match and Copy returns early without
                // restoring old progress.
                SaveStorage.Prepare(root,preferences);
                Check(File.ReadAllText(Path.Combine(migrated,relative))=="new progress","Migration repeated");
                // Moving the whole game folder must keep saves, through the empty marker location.
                string moved=root+" moved"; Directory.Move(root,moved); root=moved;
                migrated=SaveStorage.Prepare(root,preferences);
                Check(File.ReadAllText(Path.Combine(migrated,relative))=="new progress","Portable folder lost saves");
                string custom=Path.Combine(sandbox,"My saved games");
                preferences.SaveLocation=custom;
                // A custom folder receives a copy while the previous saves stay.
                SaveStorage.Prepare(root,preferences);
                Check(File.ReadAllText(Path.Combine(custom,relative))=="new progress" && File.Exists(Path.Combine(migrated,relative)),"Custom location lost originals");
                File.WriteAllText(Path.Combine(custom,relative),"latest custom progress");
                SaveStorage.Prepare(root,preferences);
                Check(File.ReadAllText(Path.Combine(custom,relative))=="latest custom progress","Custom progress reset");
                string conflict=Path.Combine(sandbox,"Different saved progress");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(conflict,relative)));
                File.WriteAllText(Path.Combine(conflict,relative),"other player's progress");
                // The conflict folder holds different bytes at the same relative path. The first
                // pass must fail, so missing.txt is never copied and the marker text stays
                // unchanged.
                File.WriteAllText(Path.Combine(custom,"missing.txt"),"must not partially copy");
                preferences.SaveLocation=conflict;
                string configuration=Path.Combine(root,".local","save-location.json"), before=File.ReadAllText(configuration);
                Rejected(()=>SaveStorage.Prepare(root,preferences));
                Check(File.ReadAllText(Path.Combine(conflict,relative))=="other player's progress" && !File.Exists(Path.Combine(conflict,"missing.txt")) && File.ReadAllText(configuration)==before,"Conflict changed saves or active location");
                string next=Path.Combine(sandbox,"Next save folder");
                preferences.SaveLocation=next;
                SaveStorage.Prepare(root,preferences);
                Check(File.ReadAllText(Path.Combine(next,relative))=="latest custom progress","Relocation used stale saves");
                // Renaming the current folder makes the source missing; the replacement must not
                // be created.
                Directory.Move(next,next+" disconnected");
                preferences.SaveLocation=next+" replacement";
                Rejected(()=>SaveStorage.Prepare(root,preferences));
                Check(!Directory.Exists(preferences.SaveLocation),"Missing source created fresh saves");
                // Each path (root, a protected subfolder, .local, root's parent, a relative path)
                // must be rejected by Validate.
                foreach(string unsafePath in new[]{root,Path.Combine(root,"bin","saves"),Path.Combine(root,".local","game"),Path.GetDirectoryName(root),"relative"}) Rejected(()=>SaveStorage.Validate(root,unsafePath));
                // Preferences must round-trip through JSON, and GameArguments must pass the
                // location as --user_data_root.
                Preferences saved=Program.Json.Deserialize<Preferences>(Program.Json.Serialize(preferences));
                Check(saved.SaveLocation==preferences.SaveLocation,"Save location did not persist");
                Check(Program.GameArguments(preferences,"test.log",null).Contains("--user_data_root="+preferences.SaveLocation),"Game ignored chosen save location");
                // A download wrapper fixture whose files InstallLocation.Resolve is expected to
                // recognise, whether the wrapper itself or root is passed.
                string wrapped=Path.Combine(sandbox,"Downloaded kit","EnchantedArmsPC");
                Directory.CreateDirectory(Path.Combine(wrapped,"scripts"));
                File.WriteAllText(Path.Combine(wrapped,"release.json"),"{\"version\":\"0.5.6\"}");
                File.WriteAllText(Path.Combine(wrapped,"enchantedarmsrecomp_manifest.toml"),"name = \"enchantedarmsrecomp\"");
                File.WriteAllText(Path.Combine(wrapped,"scripts","setup.ps1"),"# fixture");
                Check(InstallLocation.Same(InstallLocation.Resolve(Path.GetDirectoryName(wrapped),wrapped),wrapped),"Selecting the source download wrapper did not resolve in place");
                Check(InstallLocation.Same(InstallLocation.Resolve(Path.GetDirectoryName(wrapped),root),wrapped),"Selecting another download wrapper did not find its project");
                // The runtime folder is linked to an outside folder with
                // UninstallSelfTests.Junction. The legacy progress must be copied while the
                // outside file remains, and a save location inside the linked folder must be
                // rejected.
                string linkedRoot=Path.Combine(sandbox,"Legacy linked runtime"), external=Path.Combine(sandbox,"External runtime");
                Directory.CreateDirectory(Path.Combine(linkedRoot,".local")); Directory.CreateDirectory(Path.Combine(external,"user"));
                File.WriteAllText(Path.Combine(external,"user","progress.bin"),"linked legacy progress");
                string linkedRuntime=Path.Combine(linkedRoot,".local","runtime"); UninstallSelfTests.Junction(linkedRuntime,external);
                try {
                    string safe=SaveStorage.Prepare(linkedRoot,new Preferences());
                    Check(File.ReadAllText(Path.Combine(safe,"progress.bin"))=="linked legacy progress" && File.ReadAllText(Path.Combine(external,"user","progress.bin"))=="linked legacy progress","Legacy linked saves were not safely copied");
                    Preferences linkedPreferences=new Preferences { SaveLocation=Path.Combine(linkedRuntime,"new-saves") };
                    Rejected(()=>SaveStorage.Prepare(linkedRoot,linkedPreferences));
                    Check(!Directory.Exists(Path.Combine(external,"new-saves")),"Save writes followed a junction");
                } finally { Directory.Delete(linkedRuntime); }
            } finally { Directory.Delete(sandbox,true); }
        }
    }
}
