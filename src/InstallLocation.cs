/*
 * Chooses and checks the folder where the game is built, either the launcher folder itself or a
 * separate folder, and points the launcher at it. Validate turns a user path into an accepted
 * folder, rejecting linked paths, folders overlapping the launcher and unrelated non-empty
 * folders. Activate writes installed-location.json under Program.Local with the target and this
 * launcher's source id, then starts the target's launcher; on later starts TryRedirect reads that
 * pointer and starts the target instead, or sets Unavailable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EnchantedArmsPC {
    internal static class InstallLocation {
        internal static string Unavailable;
        private static string Pointer { get { return Path.Combine(Program.Local, "installed-location.json"); } }
        internal static string Selected(Preferences preferences) {
            return !string.IsNullOrWhiteSpace(preferences.BuildLocation) ? Path.GetFullPath(preferences.BuildLocation.Trim()) : Program.Root;
        }
        private static Dictionary<string, object> Read(string path) { return Program.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); }
        internal static bool Same(string a, string b) {
            // Compares full paths case-insensitively after dropping trailing separators, so
            // C:\Games\ and c:\games match.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
        internal static void RegularPath(string path) {
            // Walks from the path up through each parent and throws if any existing one is a
            // reparse point, such as a symbolic link or junction; parts that do not exist yet are
            // skipped.
            for (string item = path; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
                if ((Directory.Exists(item) || File.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Choose a regular folder without linked or redirected parent folders.");
        }
        internal static bool ProjectFolder(string path) {
            try {
                RegularPath(path);
                foreach (string item in new[] { "release.json", "enchantedarmsrecomp_manifest.toml", "scripts/setup.ps1" }) RegularPath(Path.Combine(path, item));
                var release = Read(Path.Combine(path, "release.json"));
                // Requires a release.json version of three dot-separated numbers like 1.2.3,
                // scripts/setup.ps1 and a manifest naming enchantedarmsrecomp; any exception,
                // including a missing file or key, gives false.
                return Regex.IsMatch(Convert.ToString(release["version"]), @"^\d+\.\d+\.\d+$") && File.Exists(Path.Combine(path, "scripts/setup.ps1")) && File.ReadAllText(Path.Combine(path, "enchantedarmsrecomp_manifest.toml")).Contains("name = \"enchantedarmsrecomp\"");
            } catch (Exception) { return false; }
        }
        internal static string Resolve(string path, string source) {
            string result = Uninstall.NormalizeRoot(path);
            RegularPath(result);
            // A path naming the parent of source, where source is a project, resolves to source
            // itself.
            if (Same(result, Path.GetDirectoryName(source)) && ProjectFolder(source)) return source;
            // A folder that is not a project but has exactly one project child resolves to that
            // child; two or more throw, and none keeps the path.
            if (!ProjectFolder(result) && Directory.Exists(result)) {
                string found = null;
                foreach (string child in Directory.GetDirectories(result)) if (ProjectFolder(child)) {
                    if (found != null) throw new InvalidOperationException("This folder contains several copies. Choose the EnchantedArmsPC folder you want to use.");
                    found = child;
                }
                if (found != null) result = found;
            }
            return result;
        }
        internal static bool Owned(string source, string destination) {
            try {
                RegularPath(destination);
                string owner = Path.Combine(source, ".local", "installation-id.json"), build = Path.Combine(destination, ".local", "build-location-owner.json");
                RegularPath(owner); RegularPath(build);
                var sourceValue = Read(owner); var value = Read(build);
                // Owned when the destination's build-location-owner.json names the project and a
                // source_id equal to the id in source's installation-id.json.
                return Convert.ToString(value["project"]) == "EnchantedArmsPC" && Convert.ToString(value["source_id"]) == Convert.ToString(sourceValue["id"]);
            } catch (Exception) { return false; }
        }
        internal static string Validate(string path, bool building = false) {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path.Trim())) throw new InvalidOperationException("Choose a full folder path for your game.");
            string result = Resolve(path.Trim(), Program.Root);
            // Comparing the UTF-8 byte count with the character count rejects any non-ASCII
            // character when building, since only ASCII takes one byte each.
            if (building && Encoding.UTF8.GetByteCount(result) != result.Length) throw new InvalidOperationException("The current build tools need a folder path without accented or non-Latin characters. Choose a folder such as C:\\Games\\EnchantedArmsPC.");
            RegularPath(result);
            if (Same(result, Program.Root)) return result;
            if (Uninstall.IsInside(result, Program.Root) || Uninstall.IsInside(Program.Root, result)) throw new InvalidOperationException("Choose a separate folder outside the current launcher folder.");
            if (File.Exists(result)) throw new InvalidOperationException("The build location must be a folder.");
            // A non-empty folder not owned by this launcher is rejected if it holds an owner file
            // or is not a project; an empty or missing folder passes.
            if (Directory.Exists(result) && Directory.GetFileSystemEntries(result).Length != 0 && !Owned(Program.Root, result)) {
                if (File.Exists(Path.Combine(result, ".local", "build-location-owner.json")) || !ProjectFolder(result)) throw new InvalidOperationException("Choose this launcher’s folder, an existing EnchantedArmsPC project, or an empty game folder.");
            }
            return result;
        }
        private static bool Complete(string target, bool current) {
            var install = Read(Path.Combine(target, ".local", "installation.json"));
            string build = Convert.ToString(install["build"]);
            // With current set, the build in installation.json must equal
            // ReleaseInfo.NativeVersion; otherwise any version in the 1.2.3 form passes.
            if (!Regex.IsMatch(build, @"^\d+\.\d+\.\d+$") || (current && build != ReleaseInfo.NativeVersion)) return false;
            string files = Path.Combine(target, "bin", "graphics-" + build);
            return File.Exists(Path.Combine(target, "EnchantedArmsLauncher.exe")) && File.Exists(Path.Combine(target, ".local", "game", "default.xex")) && File.Exists(Path.Combine(files, "enchantedarmsrecomp.exe")) && File.Exists(Path.Combine(files, "rexruntimerd.dll")) && File.Exists(Path.Combine(files, "rexgpu-xenosrd.dll"));
        }
        private static void Open(string target) {
            Process.Start(new ProcessStartInfo(Path.Combine(target, "EnchantedArmsLauncher.exe")) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = target });
        }
        internal static void Activate(string target) {
            if (!Owned(Program.Root, target) || !Complete(target, true)) throw new InvalidOperationException("The new build is incomplete. Your previous installation is still available.");
            Uninstall.ValidateRoot(target, true);
            var source = Read(Path.Combine(Program.Local, "installation-id.json"));
            string temporary = Pointer + ".partial";
            // The pointer is written to a .partial file first and then swapped in whole rather
            // than written in place.
            File.WriteAllText(temporary, Program.Json.Serialize(new { root = target, source_id = Convert.ToString(source["id"]) }));
            if (File.Exists(Pointer)) File.Replace(temporary, Pointer, null); else File.Move(temporary, Pointer);
            Open(target);
            try {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcut = Path.Combine(desktop, "EnchantedArmsPC.lnk");
                // The desktop shortcut is retargeted only if it exists and points at this
                // launcher; an error there is logged without undoing the switch.
                if (File.Exists(shortcut) && Uninstall.ShortcutTargets(shortcut, Path.Combine(Program.Root, "EnchantedArmsLauncher.exe"))) Program.Shortcut(desktop, target);
            } catch (Exception error) { Program.Diagnostic("Could not update desktop shortcut: " + error.Message); }
        }
        internal static void UseCurrentFolder() {
            if (File.Exists(Pointer)) File.Delete(Pointer);
            Unavailable = null;
        }
        internal static bool TryRedirect() {
            if (!File.Exists(Pointer)) return false;
            try {
                var value = Read(Pointer);
                string target = Convert.ToString(value["root"]);
                if (Same(target, Program.Root)) return false;
                string source = Convert.ToString(Read(Path.Combine(Program.Local, "installation-id.json"))["id"]);
                // Unlike Activate, a complete build of any version is accepted, but the pointer's
                // source_id must match this launcher's installation id.
                if (Convert.ToString(value["source_id"]) != source || !Owned(Program.Root, target) || !Complete(target, false)) throw new InvalidOperationException("Build folder unavailable");
                Uninstall.ValidateRoot(target, true);
                Open(target);
                return true;
            } catch (Exception error) {
                Program.Diagnostic("Could not open build folder: " + error.Message);
                // Any failure leaves this launcher running here, with Unavailable set.
                Unavailable = "Your build folder is unavailable. Reconnect its drive or open Settings → Game.";
                return false;
            }
        }
    }
}
