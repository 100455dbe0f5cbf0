using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EnchantedArmsPC {
    internal sealed class ControlsPage : UserControl {
        private static CheckBox Check(string text) { return new CheckBox { Text = text, AutoSize = true, ForeColor = Theme.Text }; }
        private static NumericUpDown Number(int min, int max) { return new NumericUpDown { Minimum = min, Maximum = max, Width = 90, BackColor = Theme.Panel, ForeColor = Theme.Text }; }

        private readonly System.Windows.Forms.TextBox[] keys = new System.Windows.Forms.TextBox[Preferences.ControlNames.Length];
        private readonly ComboBox[] pads = new ComboBox[14];

        private readonly NumericUpDown left = Number(0, 40);
        private readonly NumericUpDown right = Number(0, 40);
        private readonly NumericUpDown response = Number(25, 200);
        private readonly NumericUpDown mouseSpeed = Number(1, 1000);
        private readonly CheckBox invert = Check("Invert camera Y");
        private readonly CheckBox mouse = Check("Mouse camera · F2 releases/captures mouse");
        private readonly CheckBox swap = Check("Swap controller triggers");
        private bool changing;
        public ControlsPage() {
            AutoSize = true; Dock = DockStyle.Top; BackColor = Theme.Background;
            TableLayoutPanel grid = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 3, Padding = new Padding(6, 0, 2, 12) };
            Controls.Add(grid);
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            grid.Controls.Add(Theme.Heading("Your controls"), 0, grid.RowCount++); grid.SetColumnSpan(grid.Controls[grid.Controls.Count - 1], 3);
            Action<string, Control, Control> row = (name, a, b) => { int r = grid.RowCount++; grid.Controls.Add(Theme.Label(name, 135), 0, r); grid.Controls.Add(a, 1, r); if (b != null) grid.Controls.Add(b, 2, r); };
            row("Button", Theme.Label("Keyboard", 165), Theme.Label("Controller", 150));
            for (int i = 0; i < keys.Length; i++) {
                int index = i;
                keys[i] = new System.Windows.Forms.TextBox { Width = 165, BackColor = Theme.Panel, ForeColor = Theme.Text, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle };
                // Without this, arrow, Tab and similar keys would move focus instead of reaching
                // KeyDown, so they could not be bound.
                keys[i].PreviewKeyDown += (s, e) => { e.IsInputKey = true; };
                keys[i].KeyDown += (s, e) => {
                    // KeyName returns null for keys it cannot name, and those presses are ignored.
                    e.SuppressKeyPress = true; string key = KeyName(e.KeyCode); if (key == null) return;
                    if (e.KeyCode == Keys.Delete) key = "";
                    else key = (e.Control ? "Ctrl+" : "") + (e.Alt ? "Alt+" : "") + (e.Shift ? "Shift+" : "") + key;
                    // A combination that ValidBinding rejects leaves the field as it was.
                    if (Preferences.ValidBinding(key)) keys[index].Text = key;
                };
                if (i < 14) {
                    pads[i] = Theme.Choice(150, Preferences.ControlNames.Take(14).ToArray());
                    pads[i].SelectedIndexChanged += (s, e) => {
                        if (changing) return;
                        int selected = pads[index].SelectedIndex;
                        // Look for another controller box that already holds the value just
                        // chosen.
                        int other = Array.FindIndex(pads, c => !ReferenceEquals(c, pads[index]) && c.SelectedIndex == selected);
                        if (other < 0) return;
                        // If the 14 choices were distinct before this change, the only free value
                        // is the one this box just left, so the two boxes swap. The guard stops
                        // the programmatic change from running this handler again.
                        int free = Enumerable.Range(0, 14).First(n => !pads.Any(c => c.SelectedIndex == n));
                        changing = true; pads[other].SelectedIndex = free; changing = false;
                    };
                }
                row(Preferences.ControlNames[i], keys[i], i < 14 ? pads[i] : null);
            }
            row("Left dead zone %", left, null); row("Right dead zone %", right, null); row("Camera response %", response, null); row("Mouse sensitivity %", mouseSpeed, null);
            foreach (CheckBox box in new[] { invert, mouse, swap }) { int r = grid.RowCount++; grid.Controls.Add(box, 0, r); grid.SetColumnSpan(box, 3); }
            int note = grid.RowCount++; Label hint = Theme.Label("Click a keyboard field and press a key combination. Delete clears it. F2/F6/F8 stay reserved. Controller remaps swap assignments automatically. Camera response changes stick input within the game's limits.", 465);
            grid.Controls.Add(hint, 0, note); grid.SetColumnSpan(hint, 3);
            // This only fills the fields with defaults. Nothing is stored until ReadValues copies
            // them into a Preferences.
            EtherButton reset = Theme.Button("Reset controls", 180, false); int rr = grid.RowCount++; grid.Controls.Add(reset, 0, rr); grid.SetColumnSpan(reset, 3); reset.Click += (s, e) => LoadValues(new Preferences());
        }

        private static string KeyName(Keys key) {
            int code = (int)key;
            // Virtual-key codes 65–90 are A–Z and 48–57 are 0–9, so the code itself is the
            // character.
            if ((code >= 65 && code <= 90) || (code >= 48 && code <= 57)) return ((char)code).ToString();
            // 112–135 are F1–F24, so 112 gives "F1".
            if (code >= 112 && code <= 135) return "F" + (code - 111);
            if (code >= 96 && code <= 105) return "Numpad" + (code - 96);
            switch (key) {
                case Keys.Back: return "Backspace"; case Keys.Return: return "Return"; case Keys.Prior: return "PageUp"; case Keys.Next: return "PageDown";
                case Keys.OemSemicolon: return "Semicolon"; case Keys.OemQuotes: return "Quote"; case Keys.Oemcomma: return "Comma"; case Keys.OemPeriod: return "Period";
                case Keys.OemQuestion: return "Slash"; case Keys.OemPipe: return "Backslash"; case Keys.OemMinus: return "Minus"; case Keys.Oemplus: return "Plus";
                case Keys.OemOpenBrackets: return "LBracket"; case Keys.OemCloseBrackets: return "RBracket"; case Keys.Oemtilde: return "Backtick";
            }
            // Any other key is named by its enum name, but only if ValidBinding accepts that name.
            // Otherwise null means the key is ignored.
            string name = key.ToString(); return Preferences.ValidBinding(name) ? name : null;
        }

        internal void LoadValues(Preferences p) {
            // The guard stays set while the boxes are filled one at a time, so temporary
            // duplicates are not swapped away.
            p.NormalizeControls(); changing = true;
            for (int i = 0; i < keys.Length; i++) keys[i].Text = p.Keys[i];
            for (int i = 0; i < 14; i++) pads[i].SelectedIndex = p.PadButtons[i];
            changing = false;
            left.Value = p.LeftDeadzone; right.Value = p.RightDeadzone; response.Value = p.CameraResponse; mouseSpeed.Value = p.MouseSensitivity;
            invert.Checked = p.InvertCameraY; mouse.Checked = p.MouseCamera; swap.Checked = p.SwapTriggers;
        }
        internal void ReadValues(Preferences p) {
            p.Keys = keys.Select(c => c.Text).ToArray(); p.PadButtons = pads.Select(c => c.SelectedIndex).ToArray();
            p.LeftDeadzone = (int)left.Value; p.RightDeadzone = (int)right.Value; p.CameraResponse = (int)response.Value; p.MouseSensitivity = (int)mouseSpeed.Value;
            p.InvertCameraY = invert.Checked; p.MouseCamera = mouse.Checked; p.SwapTriggers = swap.Checked; p.NormalizeControls();
        }
    }

    internal static class InstallLocation {
        internal static string Unavailable;
        /// <summary>
        /// If this file exists, it records the separate build folder that the launcher redirects
        /// to.
        /// </summary>
        private static string Pointer { get { return Path.Combine(Program.Local, "installed-location.json"); } }
        internal static string Selected(Preferences preferences) {
            return !string.IsNullOrWhiteSpace(preferences.BuildLocation) ? Path.GetFullPath(preferences.BuildLocation.Trim()) : Program.Root;
        }
        private static Dictionary<string, object> Read(string path) { return Program.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); }
        internal static bool Same(string a, string b) {
            // Comparison ignores case and trailing separators, so "C:\Games\" equals "c:\games".
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
        internal static void RegularPath(string path) {
            // Walks from the path up to its root. Parts that do not exist are skipped, and any
            // existing link or junction rejects the whole path.
            for (string item = path; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
                if ((Directory.Exists(item) || File.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Choose a regular folder without linked or redirected parent folders.");
        }
        internal static bool ProjectFolder(string path) {
            try {
                RegularPath(path);
                foreach (string item in new[] { "release.json", "enchantedarmsrecomp_manifest.toml", "scripts/setup.ps1" }) RegularPath(Path.Combine(path, item));
                var release = Read(Path.Combine(path, "release.json"));
                // Any read, parse or missing-key failure counts as "not a project". The version
                // must be three dotted numbers, such as 1.2.3.
                return Regex.IsMatch(Convert.ToString(release["version"]), @"^\d+\.\d+\.\d+$") && File.Exists(Path.Combine(path, "scripts/setup.ps1")) && File.ReadAllText(Path.Combine(path, "enchantedarmsrecomp_manifest.toml")).Contains("name = \"enchantedarmsrecomp\"");
            } catch (Exception) { return false; }
        }
        internal static string Resolve(string path, string source) {
            string result = Uninstall.NormalizeRoot(path);
            RegularPath(result);
            // Choosing the parent of the source folder picks the source folder itself, when it is
            // a project.
            if (Same(result, Path.GetDirectoryName(source)) && ProjectFolder(source)) return source;
            // A folder that is not a project is searched one level deep. Exactly one project child
            // is used, two or more throw, and none keeps the folder as chosen.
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
                // Ownership means the destination's owner file names this project and carries the
                // source folder's installation id. Any failure returns false.
                return Convert.ToString(value["project"]) == "EnchantedArmsPC" && Convert.ToString(value["source_id"]) == Convert.ToString(sourceValue["id"]);
            } catch (Exception) { return false; }
        }
        internal static string Validate(string path, bool building = false) {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path.Trim())) throw new InvalidOperationException("Choose a full folder path for your game.");
            string result = Resolve(path.Trim(), Program.Root);
            // UTF-8 needs more than one byte for any non-ASCII character, so a byte count that
            // differs from the length means the path is not plain ASCII.
            if (building && Encoding.UTF8.GetByteCount(result) != result.Length) throw new InvalidOperationException("The current build tools need a folder path without accented or non-Latin characters. Choose a folder such as C:\\Games\\EnchantedArmsPC.");
            RegularPath(result);
            // The launcher's own folder is accepted before the nesting check below.
            if (Same(result, Program.Root)) return result;
            if (Uninstall.IsInside(result, Program.Root) || Uninstall.IsInside(Program.Root, result)) throw new InvalidOperationException("Choose a separate folder outside the current launcher folder.");
            if (File.Exists(result)) throw new InvalidOperationException("The build location must be a folder.");
            if (Directory.Exists(result) && Directory.GetFileSystemEntries(result).Length != 0 && !Owned(Program.Root, result)) {
                // A non-empty folder owned by another source is refused. Otherwise it is accepted
                // only when it is already a project.
                if (File.Exists(Path.Combine(result, ".local", "build-location-owner.json")) || !ProjectFolder(result)) throw new InvalidOperationException("Choose this launcher’s folder, an existing EnchantedArmsPC project, or an empty game folder.");
            }
            return result;
        }
        private static bool Complete(string target, bool current) {
            var install = Read(Path.Combine(target, ".local", "installation.json"));
            string build = Convert.ToString(install["build"]);
            // The new build must be exactly 0.3.7. An existing redirect accepts any x.y.z build.
            if (!Regex.IsMatch(build, @"^\d+\.\d+\.\d+$") || (current && build != "0.3.7")) return false;
            // Runtime files sit under bin/graphics-<build>, for example bin/graphics-0.3.7.
            string files = Path.Combine(target, "bin", "graphics-" + build);
            return File.Exists(Path.Combine(target, "EnchantedArmsLauncher.exe")) && File.Exists(Path.Combine(target, ".local", "game", "default.xex")) && File.Exists(Path.Combine(files, "enchantedarmsrecomp.exe")) && File.Exists(Path.Combine(files, "rexruntimerd.dll")) && File.Exists(Path.Combine(files, "rexgpu-xenosrd.dll"));
        }
        private static void Open(string target) {
            Process.Start(new ProcessStartInfo(Path.Combine(target, "EnchantedArmsLauncher.exe")) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = target });
        }
        internal static void Activate(string target) {
            // These checks run before the pointer is touched, so a failed build leaves the
            // previous pointer in place.
            if (!Owned(Program.Root, target) || !Complete(target, true)) throw new InvalidOperationException("The new build is incomplete. Your previous installation is still available.");
            Uninstall.ValidateRoot(target, true);
            var source = Read(Path.Combine(Program.Local, "installation-id.json"));
            // Writing to a .partial file first keeps the pointer from ever being half-written.
            // File.Replace needs an existing target, so the first write uses Move instead.
            string temporary = Pointer + ".partial";
            File.WriteAllText(temporary, Program.Json.Serialize(new { root = target, source_id = Convert.ToString(source["id"]) }));
            if (File.Exists(Pointer)) File.Replace(temporary, Pointer, null); else File.Move(temporary, Pointer);
            Open(target);
            try {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcut = Path.Combine(desktop, "EnchantedArmsPC.lnk");
                // Only a desktop shortcut that points at this launcher is moved. A failure here is
                // only logged, because the game has already been opened.
                if (File.Exists(shortcut) && Uninstall.ShortcutTargets(shortcut, Path.Combine(Program.Root, "EnchantedArmsLauncher.exe"))) Program.Shortcut(desktop, target);
            } catch (Exception error) { Program.Diagnostic("Could not update desktop shortcut: " + error.Message); }
        }
        internal static void UseCurrentFolder() {
            // Without the pointer, TryRedirect returns false and this folder is used.
            if (File.Exists(Pointer)) File.Delete(Pointer);
            Unavailable = null;
        }
        internal static bool TryRedirect() {
            if (!File.Exists(Pointer)) return false;
            try {
                var value = Read(Pointer);
                string target = Convert.ToString(value["root"]);
                // A pointer naming this launcher's own folder means there is no redirect.
                if (Same(target, Program.Root)) return false;
                string source = Convert.ToString(Read(Path.Combine(Program.Local, "installation-id.json"))["id"]);
                // A source_id that does not match this installation's id means the pointer belongs
                // to another installation.
                if (Convert.ToString(value["source_id"]) != source || !Owned(Program.Root, target) || !Complete(target, false)) throw new InvalidOperationException("Build folder unavailable");
                Uninstall.ValidateRoot(target, true);
                Open(target);
                return true;
            } catch (Exception error) {
                Program.Diagnostic("Could not open build folder: " + error.Message);
                Unavailable = "Your build folder is unavailable. Reconnect its drive or open Settings → Game.";
                return false;
            }
        }
    }
}
