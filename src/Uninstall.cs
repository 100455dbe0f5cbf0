/*
 * Removes an installation folder in two stages. Start runs inside the launcher: it validates the
 * folder, records a volume-and-file-index identity and a hash of the launcher, and copies the
 * executable and a cleanup script into a temp folder named by a random token. It then writes
 * request.json there and starts the copy with --uninstall-helper. RunHelper runs in that copy and
 * checks the request, its own location and its hash. It then waits for the launcher to exit,
 * rechecks processes and the installed launcher, deletes the tree through DeleteInstallation and
 * RemoveEntry, removes matching shortcuts, and finally starts PowerShell on the cleanup script.
 * Reparse points met during deletion are deleted as entries rather than entered.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
namespace EnchantedArmsPC {
 internal static class Uninstall {
  /// <summary>
  /// Layout of BY_HANDLE_FILE_INFORMATION; Volume with IndexHigh and IndexLow identifies a folder
  /// independently of its path, and Snapshot builds its identity string from them.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct FileInfo {
   public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
   public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
  }
  /// <summary>
  /// Layout of WIN32_FIND_DATAW; Name holds a bare entry name, which RemoveEntry appends to the
  /// current path.
  /// </summary>
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct FindData {
   public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation,Access,Write;
   public uint SizeHigh,SizeLow,Reserved0,Reserved1;
   [MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)] public string Name;
   [MarshalAs(UnmanagedType.ByValTStr,SizeConst=14)] public string AlternateName;
  }
  /// <summary>
  /// Win32 attribute bits for directory and reparse point; 0xffffffff is what GetFileAttributesW
  /// returns on failure.
  /// </summary>
  const uint DirectoryAttribute=0x10, ReparseAttribute=0x400, InvalidAttributes=0xffffffff;
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern
   SafeFileHandle CreateFileW(string path,uint access,uint share,IntPtr security,
    uint creation,uint flags,IntPtr template);
  [DllImport("kernel32.dll",SetLastError=true)] static extern
   bool GetFileInformationByHandle(SafeFileHandle handle,out FileInfo info);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern
   uint GetFinalPathNameByHandleW(SafeFileHandle handle,StringBuilder path,uint size,uint flags);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern
   uint GetFileAttributesW(string path);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern
   bool SetFileAttributesW(string path,uint attributes);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern
   bool DeleteFileW(string path);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern
   bool RemoveDirectoryW(string path);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern
   IntPtr FindFirstFileW(string path,out FindData data);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern
   bool FindNextFileW(IntPtr handle,out FindData data);
  [DllImport("kernel32.dll")] static extern bool FindClose(IntPtr handle);
  /// <summary>
  /// Adds the long-path prefix so paths beyond MAX_PATH work. For example, C:\Games\EA becomes
  /// \\?\C:\Games\EA, \\srv\share\EA becomes \\?\UNC\srv\share\EA, and an already prefixed path is
  /// returned unchanged. It needs a full path, because the prefix turns off normalization.
  /// </summary>
  internal static string Extended(string path){
   return path.StartsWith(@"\\?\",StringComparison.Ordinal)?path:
    path.StartsWith(@"\\",StringComparison.Ordinal)?@"\\?\UNC\"+path.Substring(2):@"\\?\"+path;
  }
  internal static string NormalizeRoot(string root){
   // Trimming trailing separators gives one form, so the equality checks below and the
   // root-plus-separator test in IsInside match. For example, C:\Games\EA\ becomes C:\Games\EA.
   var full=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
   // Rejects both a bare drive like C:\ and a share root, where the full path equals its own root,
   // and the root /, which trims to nothing.
   if(full.Length==0||Path.GetDirectoryName(full)==null||
      string.Equals(full,Path.GetPathRoot(full).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))
    throw new InvalidOperationException("A drive or share root cannot be uninstalled.");
   // Only equality is tested, so Documents itself is refused while a folder inside Documents is
   // allowed.
   foreach(Environment.SpecialFolder e in Enum.GetValues(typeof(Environment.SpecialFolder))){
    string p=Environment.GetFolderPath(e);
    if(!string.IsNullOrEmpty(p)&&string.Equals(full,p.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))
     throw new InvalidOperationException("Move this installation into its own folder before uninstalling. A shared Windows/user folder cannot be deleted.");
   }
   // Downloads has no SpecialFolder value, so it is built from the profile path.
   var downloads=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads");
   if(string.Equals(full,downloads,StringComparison.OrdinalIgnoreCase))
    throw new InvalidOperationException("The Downloads folder cannot be deleted. Move the installation into its own folder first.");
   if(string.Equals(full,Path.GetTempPath().TrimEnd('\\','/'),StringComparison.OrdinalIgnoreCase))
    throw new InvalidOperationException("The shared temporary folder cannot be uninstalled.");
   return full;
  }
  internal static string ResolveDirectory(string path){
   // 0x80 asks only for reading attributes, 7 shares read, write and delete, and 3 opens an
   // existing entry. 0x02000000 (backup semantics) is needed for a directory handle. Without the
   // open-reparse flag, links are followed, so the result is the target's real path.
   using(var h=CreateFileW(Extended(path),0x80,7,IntPtr.Zero,3,0x02000000,IntPtr.Zero)){
    if(h.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(),
     "Cannot read old save folder");
    // 32768 characters covers the longest extended path. A return at or above the capacity is the
    // size the call needed, so it is treated as failure.
    var b=new StringBuilder(32768);uint n=GetFinalPathNameByHandleW(h,b,(uint)b.Capacity,0);
    if(n==0||n>=b.Capacity) throw new Win32Exception(Marshal.GetLastWin32Error(),
     "Cannot locate old saves");
    // Strips the prefix the call adds: \\?\UNC\srv\share becomes \\srv\share, and \\?\C:\x becomes
    // C:\x.
    var x=b.ToString();return x.StartsWith(@"\\?\UNC\",StringComparison.OrdinalIgnoreCase)?@"\\"+x.Substring(8):x.Substring(4);
   }
  }
  /// <summary>
  /// Differs from ResolveDirectory by the added 0x00200000, which opens a reparse point itself
  /// instead of its target, so the attributes expose links. It returns the hex volume serial and
  /// 64-bit file index, for example 0000ABCD:000100000000002A.
  /// </summary>
  static string Snapshot(string path,out string final,out uint attributes){
   using(var h=CreateFileW(Extended(path),0x80,7,IntPtr.Zero,3,0x02200000,IntPtr.Zero)){
    if(h.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot inspect "+path);
    FileInfo info;
    if(!GetFileInformationByHandle(h,out info))
     throw new Win32Exception(Marshal.GetLastWin32Error());
    var b=new StringBuilder(32768);uint n=GetFinalPathNameByHandleW(h,b,(uint)b.Capacity,0);
    if(n==0||n>=b.Capacity) throw new Win32Exception(Marshal.GetLastWin32Error(),
     "Cannot resolve installation path");
    // final keeps the \\?\ prefix, which is why callers compare it with Extended(root).
    final=b.ToString().TrimEnd('\\');attributes=info.Attributes;
    return info.Volume.ToString("X8")+":"+info.IndexHigh.ToString("X8")+info.IndexLow.ToString("X8");
   }
  }
  internal static string ValidateRoot(string root,bool requireMarkers=true){
   root=NormalizeRoot(root);string final;uint attributes;
   var expected=Snapshot(root,out final,out attributes);
   // A root reached through a linked parent resolves to a different final path and is refused, as
   // is a root that is itself a link.
   if((attributes&DirectoryAttribute)==0||(attributes&ReparseAttribute)!=0||
      !string.Equals(Extended(root),final,StringComparison.OrdinalIgnoreCase))
    throw new InvalidOperationException("Uninstall requires a real installation folder, without redirected parent folders.");
   // With requireMarkers false, any real non-root folder passes; otherwise all three marker files
   // must identify the installation.
   if(requireMarkers&&(!File.Exists(Path.Combine(root,"EnchantedArmsLauncher.exe"))||
      !File.Exists(Path.Combine(root,"release.json"))||
      !File.ReadAllText(Path.Combine(root,"enchantedarmsrecomp_manifest.toml"))
       .Contains("name = \"enchantedarmsrecomp\"")))
    throw new InvalidOperationException("This folder is not an EnchantedArmsPC installation.");
   // DeleteInstallation compares this identity later to detect a different folder being put at the
   // same path after confirmation.
   return expected;
  }
  /// <summary>
  /// Lowercase hex SHA-256 of the file contents, 64 characters, compared as a string in RunHelper.
  /// </summary>
  static string Hash(string path){
   using(var s=File.OpenRead(path))using(var sha=SHA256.Create())
    return BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();
  }
  /// <summary>
  /// Appending the separator stops sibling matches: C:\Games\EA2\x is not inside C:\Games\EA. The
  /// root itself is not inside, so callers test equality separately.
  /// </summary>
  internal static bool IsInside(string path,string root){
   return path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
  }
  /// <summary>
  /// A game or launcher process, other than ignorePid, whose executable lies under root blocks the
  /// uninstall. A process whose module Windows cannot read also blocks it, while an
  /// ArgumentException skips that process.
  /// </summary>
  internal static void CheckProcesses(string root,int ignorePid){
   foreach(var name in new[]{"enchantedarmsrecomp","EnchantedArmsLauncher"}){
    foreach(var process in Process.GetProcessesByName(name)){using(process){
     if(process.Id==ignorePid) continue;
     try{if(IsInside(process.MainModule.FileName,root))
      throw new InvalidOperationException(
       "Close all game and launcher windows for this installation, then try uninstalling again.");}
     catch(Win32Exception){throw new InvalidOperationException(
      "Close any other Enchanted Arms windows before uninstalling; Windows could not inspect a running process.");}
     catch(ArgumentException){}
    }}
   }
  }
  internal static void Start(){
   // Every check runs before anything is copied, so a refused root leaves no temp folder behind.
   var root=NormalizeRoot(Program.Root);var identity=ValidateRoot(root);CheckProcesses(root,Process.GetCurrentProcess().Id);
   // RunHelper rebuilds this folder path from the token to confirm it runs from exactly this
   // folder.
   var token=Guid.NewGuid().ToString("N");
   var copy=Path.Combine(Path.GetTempPath(),"EnchantedArmsPC-uninstall-"+token);
   Directory.CreateDirectory(copy);
   var helper=Path.Combine(copy,"EnchantedArmsUninstall.exe");
   // The helper runs from a copy, so the installed launcher executable can be deleted while the
   // helper runs.
   File.Copy(Application.ExecutablePath,helper);
   File.Copy(Path.Combine(root,"scripts","uninstall-cleanup.ps1"),Path.Combine(copy,"cleanup.ps1"));
   // LauncherHash is taken from the running executable, which the helper copy must still match.
   // The PID and start ticks let the helper wait for this exact process.
   var request=new UninstallRequest{Root=root,Identity=identity,Token=token,
    LauncherHash=Hash(Application.ExecutablePath),ParentPid=Process.GetCurrentProcess().Id,
    ParentStartTicks=Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks};
   var receipt=Path.Combine(copy,"request.json");
   File.WriteAllText(receipt,Program.Json.Serialize(request));
   var start=new ProcessStartInfo(helper,Program.Join(new[]{
    "--uninstall-helper",receipt}));start.UseShellExecute=false;
   // The helper deletes nothing until this process exits, and it gives up after 60 seconds.
   start.CreateNoWindow=true;start.WorkingDirectory=copy;Process.Start(start);
  }
  static void WaitForParent(UninstallRequest request){
   // GetProcessById throws ArgumentException when no such process exists, so a launcher that has
   // already exited counts as closed.
   try{using(var p=Process.GetProcessById(request.ParentPid)){
    // Comparing start times guards against the saved process ID having been reused by another
    // process. A start time is worked out from the clock at each reading, so two readings of one
    // process can differ by some milliseconds.
    if(Math.Abs(p.StartTime.ToUniversalTime().Ticks-request.ParentStartTicks)>=TimeSpan.TicksPerSecond)
     throw new InvalidOperationException("The launcher process changed. Open the launcher and try uninstalling again.");
    // Mono cannot wait for a process that it did not start, so the exit is polled.
    if(!SpinWait.SpinUntil(()=>p.HasExited,60000))
     throw new InvalidOperationException("The launcher did not close. No files were deleted.");
   }}catch(ArgumentException){}
  }
  /// <summary>
  /// Tries up to 10 times, 100 ms apart, to outlast files held open briefly. The last error is read
  /// right after each failed call. Error 2 or 3 means the entry is already gone and counts as
  /// success.
  /// </summary>
  static void Retry(Func<bool> operation,string path){
   int last=0;for(int i=0;i<10;++i){if(operation())return;last=Marshal.GetLastWin32Error();
    if(last==2||last==3)return;Thread.Sleep(100);}
   throw new Win32Exception(last,"Could not remove "+path+". Close programs using this folder and retry.");
  }
  /// <summary>
  /// Deletes path and, for a real directory, everything under it depth first, each step confined to
  /// root.
  /// </summary>
  static void RemoveEntry(string path,string root){
   // Lexical containment is checked before any file system call is made for this path.
   if(!string.Equals(path,root,StringComparison.OrdinalIgnoreCase)&&!IsInside(path,root))
    throw new InvalidOperationException("Deletion escaped the confirmed installation folder.");
   // GetFileAttributesW reports a link's own attributes, so a link is recognized here without
   // being followed.
   uint attributes=GetFileAttributesW(Extended(path));
   if(attributes==InvalidAttributes){int e=Marshal.GetLastWin32Error();
    if(e==2||e==3)return;throw new Win32Exception(e);}
   bool directory=(attributes&DirectoryAttribute)!=0;
   // A symlink or junction is removed as an entry and never listed, so the contents of its target
   // stay untouched.
   if((attributes&ReparseAttribute)!=0){
    Retry(()=>directory?RemoveDirectoryW(Extended(path)):DeleteFileW(Extended(path)),path);
    return;
   }
   // A second check through a handle: the resolved path must still lie under root, and the reparse
   // bit is read again to catch an entry replaced by a link after the first read.
   string final;uint postAttributes;Snapshot(path,out final,out postAttributes);
   if(!string.Equals(final,Extended(root),StringComparison.OrdinalIgnoreCase)&&!IsInside(final,Extended(root)))
    throw new InvalidOperationException("Resolved deletion path escaped the installation.");
   if((postAttributes&ReparseAttribute)!=0)
    throw new InvalidOperationException("A folder link changed during uninstall. Retry after closing other programs.");
   if(directory){
    // Lists path\*. A handle of -1 is a failed search, and error 2 there means nothing was found,
    // which counts as an empty folder.
    FindData data;IntPtr h=FindFirstFileW(Extended(path+@"\*"),out data);
    if(h==new IntPtr(-1)){int e=Marshal.GetLastWin32Error();if(e!=2)throw new Win32Exception(e);}
    else try{do{if(data.Name=="."||data.Name=="..")continue;
     // A name containing a separator could make the built child path leave this folder.
     if(data.Name.IndexOfAny(new[]{'\\','/'})>=0) throw new InvalidOperationException("Unsafe directory entry");
     // The marker files are skipped during the walk and deleted after everything else, so an
     // interrupted uninstall still passes ValidateRoot's marker check and can be retried.
     if(path==root&&new[]{"EnchantedArmsLauncher.exe","release.json",
       "enchantedarmsrecomp_manifest.toml"}.Contains(data.Name,StringComparer.OrdinalIgnoreCase))continue;
     RemoveEntry(path+Path.DirectorySeparatorChar+data.Name,root);
    }while(FindNextFileW(h,out data));int e=Marshal.GetLastWin32Error();if(e!=18)throw new Win32Exception(e);}
    finally{FindClose(h);}
    if(path==root)foreach(var name in new[]{"EnchantedArmsLauncher.exe","release.json","enchantedarmsrecomp_manifest.toml"})
     RemoveEntry(path+Path.DirectorySeparatorChar+name,root);
   }
   // Bit 1 is read-only, which makes the delete calls fail, so it is cleared first.
   if((attributes&1)!=0&&!SetFileAttributesW(Extended(path),attributes&~1u))
    throw new Win32Exception(Marshal.GetLastWin32Error());
   // Directories are removed only after their children, since RemoveDirectoryW needs an empty
   // folder.
   Retry(()=>directory?RemoveDirectoryW(Extended(path)):DeleteFileW(Extended(path)),path);
  }
  /// <summary>
  /// The identity is recomputed from the path now, and a mismatch stops the uninstall before
  /// anything is removed.
  /// </summary>
  internal static void DeleteInstallation(string root,string expectedIdentity,bool requireMarkers=true){
   root=NormalizeRoot(root);if(ValidateRoot(root,requireMarkers)!=expectedIdentity)
    throw new InvalidOperationException("The installation folder changed after confirmation. No files were deleted.");
   // root serves as both the entry and the boundary, so the installation folder itself is removed
   // last.
   RemoveEntry(root,root);
  }
  /// <summary>
  /// Reads a .lnk file through the WScript.Shell COM object and compares its full target path with
  /// target, ignoring case. The COM objects are released in finally even when a call throws.
  /// </summary>
  internal static bool ShortcutTargets(string shortcut,string target){
   object shell=null,link=null;
   try{var type=Type.GetTypeFromProgID("WScript.Shell");shell=Activator.CreateInstance(type);
    link=type.InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,
     shell,new object[]{shortcut});
    var value=Convert.ToString(link.GetType().InvokeMember("TargetPath",System.Reflection.BindingFlags.GetProperty,null,link,null));
    return !string.IsNullOrEmpty(value)&&string.Equals(Path.GetFullPath(value),Path.GetFullPath(target),StringComparison.OrdinalIgnoreCase);
   }
   finally{if(link!=null)Marshal.FinalReleaseComObject(link);
    if(shell!=null)Marshal.FinalReleaseComObject(shell);}
  }
  /// <summary>
  /// Only EnchantedArmsPC.lnk in the user and all-users desktop and Start Menu program folders is
  /// deleted, and only when it points at this root's launcher.
  /// </summary>
  static void RemoveShortcuts(string root){
   foreach(var special in new[]{Environment.SpecialFolder.DesktopDirectory,
     Environment.SpecialFolder.CommonDesktopDirectory,Environment.SpecialFolder.Programs,
     Environment.SpecialFolder.CommonPrograms}){
    string f=Environment.GetFolderPath(special);if(string.IsNullOrEmpty(f))continue;
    var shortcut=Path.Combine(f,"EnchantedArmsPC.lnk");
    if(File.Exists(shortcut)&&ShortcutTargets(shortcut,Path.Combine(root,"EnchantedArmsLauncher.exe")))File.Delete(shortcut);
   }
  }
  /// <summary>
  /// Runs inside the copied helper. It returns 0 on success; on any failure it shows the message
  /// and returns 1.
  /// </summary>
  internal static int RunHelper(string receipt){
   var copy=Path.GetDirectoryName(Application.ExecutablePath);UninstallRequest request=null;
   try{
    // The request must be request.json sitting beside the helper executable.
    if(!string.Equals(Path.GetFullPath(receipt),Path.Combine(copy,"request.json"),StringComparison.OrdinalIgnoreCase))
     throw new InvalidOperationException("Invalid uninstall request location");
    request=Program.Json.Deserialize<UninstallRequest>(File.ReadAllText(receipt));
    // The token must be 32 hex digits, the temp folder named from it must be the helper's own
    // folder, and the helper must have the expected file name.
    Guid token;if(!Guid.TryParseExact(request.Token,"N",out token)||
      !string.Equals(copy,Path.Combine(Path.GetTempPath(),
      "EnchantedArmsPC-uninstall-"+request.Token),StringComparison.OrdinalIgnoreCase)||
      !string.Equals(Path.GetFileName(Application.ExecutablePath),
       "EnchantedArmsUninstall.exe",StringComparison.OrdinalIgnoreCase))
     throw new InvalidOperationException("Invalid uninstall helper folder");
    // The helper copy must still match the launcher hash recorded when the uninstall was
    // requested.
    if(Hash(Application.ExecutablePath)!=request.LauncherHash)
     throw new InvalidOperationException("Uninstall helper changed");
    // The launcher must exit first, because CheckProcesses below ignores only this helper, and a
    // launcher still running from root would block the uninstall.
    WaitForParent(request);
    var root=NormalizeRoot(request.Root);
    CheckProcesses(root,Process.GetCurrentProcess().Id);
    // Links the folder being deleted to the exact launcher that requested the uninstall.
    if(Hash(Path.Combine(root,"EnchantedArmsLauncher.exe"))!=request.LauncherHash)
     throw new InvalidOperationException("The installed launcher changed after confirmation. No files were deleted.");
    DeleteInstallation(root,request.Identity);
    // Shortcuts are removed only after deletion succeeds, because an exception jumps past this
    // line.
    RemoveShortcuts(root);return 0;
   }catch(Exception error){
    MessageBox.Show(error.Message+"\r\n\r\nIf files remain, close programs using the installation and retry. External linked folders are never followed.",
     "Uninstall could not finish",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;
   }finally{
    // Cleanup starts after success or failure, but only once a request was read and this folder
    // matches its token. The script gets the folder, the token, and this helper's PID and start
    // ticks, and any failure to start it is ignored.
    if(request!=null&&string.Equals(copy,Path.Combine(Path.GetTempPath(),
      "EnchantedArmsPC-uninstall-"+request.Token),StringComparison.OrdinalIgnoreCase))
     try{var cleanup=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(
       Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe"),
       Program.Join(new[]{"-NoProfile","-NonInteractive","-ExecutionPolicy","Bypass",
        "-File",Path.Combine(copy,"cleanup.ps1"),"-TaskCleanupRoot",copy,
        "-TaskToken",request.Token,"-TaskWaitPid",
        Process.GetCurrentProcess().Id.ToString(),"-TaskStartTicks",
        Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks.ToString()}));
      cleanup.UseShellExecute=false;cleanup.CreateNoWindow=true;
      cleanup.WorkingDirectory=Path.GetTempPath();Process.Start(cleanup);}catch(Exception){}
   }
  }
 }
}
