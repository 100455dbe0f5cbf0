/*
 * Builds throwaway installations under the temp folder and drives the real Uninstall,
 * InstallLocation, UninstallDialog and Program helpers against them. Run returns 0 when every
 * check passes, or logs the first failure and returns 29. It first confirms that system and user
 * folders are refused as roots, that a folder missing its markers or a changed identity blocks
 * deletion, and that the dialog defaults to Cancel. It then fills an installation with junctions,
 * a cycle, a hardlink, a read-only file and an over-long path, deletes it and confirms outside
 * data survived. CleanupHelperTest then runs the PowerShell cleanup script on its own copy of the
 * executable, and both cleanups re-verify their target before deleting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
namespace EnchantedArmsPC {
// Exercises the production ownership checks, filesystem traversal, and
// cancel-first dialog wiring inside disposable fixtures.
internal static class UninstallSelfTests {
 [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
 static extern bool CreateDirectoryW(string path, IntPtr security);

 [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
 static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security,
   uint creation, uint flags, IntPtr template);

 [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
 static extern bool DeviceIoControl(SafeFileHandle handle, uint code, byte[] input, int inputLength,
   IntPtr output, int outputLength, out uint returned, IntPtr overlapped);

 [DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
 static extern bool CreateHardLinkW(string path, string existing, IntPtr security);

 /// <summary>
 /// A failed condition surfaces as InvalidOperationException, the same type Rejected treats as a
 /// refusal, so a Check that fails inside an operation passed to Rejected also counts as rejected.
 /// </summary>
 static void Check(bool condition, string message) {
  if (!condition) {
   throw new InvalidOperationException(message);
  }
 }

 /// <summary>
 /// Succeeds only when the operation throws InvalidOperationException. If the operation returns
 /// normally, the unsafe request went through and the test fails. Any other exception type
 /// propagates to Run's catch.
 /// </summary>
 static void Rejected(Action operation) {
  try {
   operation();
  } catch (InvalidOperationException) {
   return;
  }
  throw new InvalidOperationException("Unsafe uninstall was accepted");
 }

 /// <summary>
 /// Returns the created directory; the tests expect ValidateRoot to accept such a folder while
 /// refusing the missing-markers directory, which has none of these files.
 /// </summary>
 static string Fixture(string parent, string name) {
  // A synthetic launcher and markers make a complete installation.
  string path = Path.Combine(parent, name);
  Directory.CreateDirectory(path);
  File.WriteAllText(Path.Combine(path, "EnchantedArmsLauncher.exe"), "synthetic launcher");
  File.WriteAllText(Path.Combine(path, "release.json"), "{\"version\":\"0.0.0\"}");
  File.WriteAllText(Path.Combine(path, "enchantedarmsrecomp_manifest.toml"),
    "[project]\nname = \"enchantedarmsrecomp\"");
  return path;
 }

 // Creates a real directory junction for deterministic reparse-point cleanup.
 internal static void Junction(string link, string target) {
  // The link must already exist as an empty directory before the reparse data is attached to it.
  Directory.CreateDirectory(link);
  byte[] printName = Encoding.Unicode.GetBytes(target);
  // The displayed name is distinct from the substitute target.
  byte[] substitute = Encoding.Unicode.GetBytes("\\??\\" + target);
  byte[] data;
  using (var stream = new MemoryStream()) {
   using (var writer = new BinaryWriter(stream)) {
    // REPARSE_DATA_BUFFER with the mount-point tag and UTF-16 path offsets.
    writer.Write(0xA0000003);
    // The length counts everything after the eight-byte header: four ushort offset and length
    // fields (8 bytes), both strings, and their two-byte null terminators (4 bytes), hence 12 plus
    // the string lengths. For a target C:\x the print name is 8 bytes and the substitute 16,
    // giving 36.
    writer.Write((ushort)(12 + substitute.Length + printName.Length));
    writer.Write((ushort)0);
    writer.Write((ushort)0);
    writer.Write((ushort)substitute.Length);
    // The print name starts after the substitute and its null terminator, so its offset is
    // substitute.Length + 2, which is 18 in the C:\x example.
    writer.Write((ushort)(substitute.Length + 2));
    writer.Write((ushort)printName.Length);
    writer.Write(substitute);
    writer.Write((ushort)0);
    writer.Write(printName);
    writer.Write((ushort)0);
    data = stream.ToArray();
   }
  }
  // The reparse buffer is set on a handle to the link directory itself. The error code only
  // explains the message when the handle is invalid or the control call fails.
  using (SafeFileHandle handle = CreateFileW(Uninstall.Extended(link), 0x40000000, 0U,
      IntPtr.Zero, 3U, 0x2200000U, IntPtr.Zero)) {
   uint returned;
   Check(!handle.IsInvalid && DeviceIoControl(handle, 0x900A4U, data, data.Length,
     IntPtr.Zero, 0, out returned, IntPtr.Zero),
    "Could not create synthetic junction: " + Marshal.GetLastWin32Error());
  }
 }

 static void CleanupHelperTest() {
  // The random token names the folder and is passed to the script, and the finally block insists
  // on exactly this name before deleting anything.
  string token = Guid.NewGuid().ToString("N");
  string temp = Path.Combine(Path.GetTempPath(), "EnchantedArmsPC-uninstall-" + token);
  Directory.CreateDirectory(temp);
  try {
   string repository = Program.Root;
   // Walks up at most five parents from Program.Root until one holds the manifest, so the scripts
   // folder can be found beside it.
   for (int levels = 0; levels < 5
       && !File.Exists(Path.Combine(repository, "enchantedarmsrecomp_manifest.toml")); levels++) {
    repository = Path.GetDirectoryName(repository);
   }
   // The script works on copies in the temp folder, so the running executable and the repository
   // script are never the cleanup target.
   File.Copy(Application.ExecutablePath, Path.Combine(temp, "EnchantedArmsUninstall.exe"));
   File.Copy(Path.Combine(repository, "scripts", "uninstall-cleanup.ps1"),
     Path.Combine(temp, "cleanup.ps1"));
   File.WriteAllText(Path.Combine(temp, "request.json"), "synthetic cleanup request");
   // The waiter is a second copy of this executable started with the fixture flag. Its process id
   // and UTC start ticks go to the script as -TaskWaitPid and -TaskStartTicks.
   using (Process waiter = Process.Start(new ProcessStartInfo(
       Path.Combine(temp, "EnchantedArmsUninstall.exe"), "--uninstall-wait-fixture") {
      UseShellExecute = false,
      CreateNoWindow = true
     })) {
    string parameters = Program.Join("-NoProfile", "-NonInteractive", "-ExecutionPolicy",
     "Bypass", "-File", Path.Combine(temp, "cleanup.ps1"), "-TaskCleanupRoot", temp,
     "-TaskToken", token, "-TaskWaitPid", waiter.Id.ToString(),
     "-TaskStartTicks", waiter.StartTime.ToUniversalTime().Ticks.ToString());
    using (Process cleanup = Process.Start(new ProcessStartInfo(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
         "WindowsPowerShell", "v1.0", "powershell.exe"), parameters) {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardError = true
     })) {
     // Standard error is drained before waiting, so a full redirected pipe cannot stall the child;
     // the script must then exit within 15 seconds with code 0.
     string error = cleanup.StandardError.ReadToEnd();
     Check(cleanup.WaitForExit(15000) && cleanup.ExitCode == 0,
      "Temporary helper cleanup failed: " + error);
    }
    waiter.WaitForExit();
   }
   Check(!Directory.Exists(temp), "Temporary helper files remain");
  } finally {
   // This cleanup also runs after a failure, but only for a path inside the temp folder whose last
   // segment is the generated name; otherwise Check throws and nothing is deleted.
   string full = Path.GetFullPath(temp);
   Check(Uninstall.IsInside(full, Path.GetTempPath().TrimEnd('\\', '/'))
     && Path.GetFileName(full) == "EnchantedArmsPC-uninstall-" + token,
    "Unsafe helper fixture cleanup target");
   if (Directory.Exists(temp)) {
    Uninstall.DeleteInstallation(temp, Uninstall.ValidateRoot(temp, false), false);
   }
  }
 }

 /// <summary>
 /// Returns 0 when every check passes, or 29 after logging an exception through Program.Diagnostic.
 /// The finally block can still throw if the cleanup target looks wrong.
 /// </summary>
 internal static int Run() {
  string temporary = Path.Combine(Path.GetTempPath(),
   "ea-uninstall-test-" + Guid.NewGuid().ToString("N"));
  // Random disposable root: repeated runs cannot observe earlier fixtures.
  Directory.CreateDirectory(temporary);
  try {
   // Every later fixture lives under this root, so this guard bounds what the final delete can
   // reach.
   Check(Uninstall.IsInside(temporary, Path.GetTempPath().TrimEnd('\\', '/')),
    "Test scope escaped temporary storage");
   // Roots, profile, Desktop, Documents, and temporary storage are never ownership.
   foreach (string root in new [] {Path.GetPathRoot(temporary),
     Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
     Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
     Environment.GetFolderPath(Environment.SpecialFolder.Personal),
     Path.GetTempPath()}) {
    // Blank entries, such as a special folder the system does not define, are skipped rather than
    // counted as a failed rejection.
    if (!string.IsNullOrEmpty(root)) {
     Rejected(() => Uninstall.NormalizeRoot(root));
    }
   }
   string missing = Path.Combine(temporary, "missing-markers");
   Directory.CreateDirectory(missing);
   // A folder without the launcher and marker files must not validate as an installation.
   Rejected(() => Uninstall.ValidateRoot(missing, true));
   string installation = Fixture(temporary, "installation");
   // Changing the identity after validation aborts cleanup.
   string identity = Uninstall.ValidateRoot(installation, true);
   Rejected(() => Uninstall.DeleteInstallation(installation, identity + "changed", true));
   // The marker must still be present, proving the rejected call deleted nothing before refusing.
   Check(File.Exists(Path.Combine(installation, "release.json")),
    "Identity rejection changed files");
   // A plain string-prefix test would treat installation-other as inside installation; IsInside
   // must not.
   Check(!Uninstall.IsInside(installation + "-other\\file", installation),
    "Sibling prefix accepted");
   // Escape and Enter resolve to Cancel; the markers survived above.
   using (UninstallDialog dialog = new UninstallDialog(installation)) {
    // Both properties must reference the same button object, so the check compares references
    // rather than captions.
    Check(ReferenceEquals(dialog.AcceptButton, dialog.CancelButton),
     "Enter must cancel uninstall by default");
    Check(dialog.CancelButton.DialogResult == DialogResult.Cancel,
     "Escape must cancel uninstall");
   }
   // The external folder stands for user data outside the installation, and its file content is
   // compared after deletion.
   string external = Path.Combine(temporary, "external");
   Directory.CreateDirectory(external);
   string externalFile = Path.Combine(external, "keep.iso");
   File.WriteAllText(externalFile, "external original ISO sentinel");
   string linked = Fixture(temporary, "linked-build");
   string source = Fixture(temporary, "location-source");
   Directory.CreateDirectory(Path.Combine(source, ".local"));
   File.WriteAllText(Path.Combine(source, ".local", "installation-id.json"),
    "{\"id\":\"fixture-identity\"}");
   // The owner record names the source's identity, so following the .local junction from the
   // linked build reaches a matching record; Owned must still refuse it.
   File.WriteAllText(Path.Combine(external, "build-location-owner.json"),
    "{\"project\":\"EnchantedArmsPC\",\"source_id\":\"fixture-identity\"}");
   Junction(Path.Combine(linked, ".local"), external);
   Check(!InstallLocation.Owned(source, linked),
    "Linked build metadata must not authorize a destination");
   // These links give deletion a path out to external data and a loop back into the installation
   // itself; the external file is checked afterwards to show neither was followed.
   Junction(Path.Combine(installation, "linked-game"), external);
   Junction(Path.Combine(installation, "cycle"), installation);
   string linkedRoot = Path.Combine(temporary, "linked-installation");
   // A root that is itself a junction is refused even though its target is a valid installation.
   Junction(linkedRoot, installation);
   Rejected(() => Uninstall.ValidateRoot(linkedRoot, true));
   // A hardlink to external data and a read-only save must both be handled.
   Check(CreateHardLinkW(Path.Combine(installation, "shared-file.dat"), externalFile,
    IntPtr.Zero), "Could not create hardlink fixture");
   string save = Path.Combine(installation, "save.dat");
   File.WriteAllText(save, "synthetic save");
   File.SetAttributes(save, FileAttributes.ReadOnly);
   // Seven 45-character levels add 322 characters to the path, past the classic 260-character
   // limit, so creation goes through Uninstall.Extended.
   string deepPath = installation;
   for (int depth = 0; depth < 7; depth++) {
    deepPath = deepPath + "\\" + new string('d', 45);
    Check(CreateDirectoryW(Uninstall.Extended(deepPath), IntPtr.Zero),
     "Could not create deep fixture");
   }
   // Creates the deepest file through the same extended form; the using block closes the handle
   // before deletion starts.
   using (SafeFileHandle held = CreateFileW(Uninstall.Extended(deepPath + "\\cache.dat"),
     0x40000000, 0x7U, IntPtr.Zero, 2U, 0x80U, IntPtr.Zero)) {
    Check(!held.IsInvalid, "Could not create deep file");
   }
   // Deletes with every fixture in place; afterwards the folder must be gone and the hardlinked
   // content unchanged.
   Uninstall.DeleteInstallation(installation, identity, true);
   Check(!Directory.Exists(installation), "Installation folder remains");
   Check(File.ReadAllText(externalFile) == "external original ISO sentinel",
    "External data was changed");
   // Only a shortcut pointing at this installation's launcher is recognized. Shortcuts need the
   // WScript.Shell object, which only Windows has.
   if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
   string shortcuts = Path.Combine(temporary, "shortcuts");
   // Writes the real shortcut into the fixture folder. ShortcutTargets must then match it only
   // against this installation's launcher path.
   Program.Shortcut(shortcuts, null);
   string shortcut = Path.Combine(shortcuts, "EnchantedArmsPC.lnk");
   Check(Uninstall.ShortcutTargets(shortcut, Path.Combine(Program.Root,
     "EnchantedArmsLauncher.exe")), "Own shortcut not recognized");
   Check(!Uninstall.ShortcutTargets(shortcut, Path.Combine(external,
     "EnchantedArmsLauncher.exe")), "Other installation shortcut matched");
   }
   CleanupHelperTest();
   return 0;
  } catch (Exception exception) {
   Program.Diagnostic("Uninstall safety fixture failed: " + exception);
   return 29;
  } finally {
   // An unexpected path throws instead of deleting, and that exception replaces Run's return
   // value.
   string full = Path.GetFullPath(temporary);
   if (!Uninstall.IsInside(full, Path.GetTempPath().TrimEnd('\\', '/'))
       || !Path.GetFileName(full).StartsWith("ea-uninstall-test-", StringComparison.Ordinal)) {
    throw new InvalidOperationException("Unsafe test cleanup target");
   }
   if (Directory.Exists(temporary)) {
    Uninstall.DeleteInstallation(temporary, Uninstall.ValidateRoot(temporary, false), false);
   }
  }
 }
}
}
