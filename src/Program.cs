/*
 * Serves as the launcher's entry point and holds the helpers the rest of the program shares. Main
 * first checks for a set of exact argument forms (an uninstall helper, timing fixtures, offscreen
 * PNG previews, a self test, a shortcut test), and each of these returns before normal startup.
 * Otherwise it sets up exception logging and derives one name per installation folder and desktop.
 * A named mutex then allows a single launcher per name, and a second start asks the running one to
 * activate through named events. Other helpers quote command lines, build game arguments, pick the
 * newest native graphics folder that has the executable, create a shell shortcut through
 * late-bound COM, and append to a size-capped log under .local/logs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace EnchantedArmsPC
{
    internal static class Program
    {
        internal const string Version = "0.5.8-preview";
        /// <summary>
        /// The trailing separator is trimmed so that paths joined from Root, and the instance name
        /// hashed from it, have one stable form.
        /// </summary>
        internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        internal static readonly string Local = Path.Combine(Root, ".local");
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Main assigns these handles only after it owns the instance mutex, and disposes them once
        /// Application.Run returns.
        /// </summary>
        internal static EventWaitHandle PlayRequest, ActivateRequest, RequestAcknowledged;
        private static readonly object DiagnosticLock = new object();
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(uint eventId, uint flags, string item, IntPtr other);
        [DllImport("user32.dll")]
        private static extern IntPtr GetProcessWindowStation();
        [DllImport("user32.dll")]
        private static extern IntPtr GetThreadDesktop(uint threadId);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder value, int length, out int needed);
        private static string UserObjectName(IntPtr handle)
        {
            // The buffer holds 512 characters, but the length argument is in bytes, so it is
            // Capacity * 2 for two-byte Unicode characters.
            StringBuilder value = new StringBuilder(512); int needed;
            // On a zero handle or a failed call, the name falls back to one that includes the
            // process id, so the instance name derived from it differs for every process.
            return handle == IntPtr.Zero || !GetUserObjectInformation(handle, 2, value, value.Capacity * 2, out needed)
                ? "unknown-process-" + Process.GetCurrentProcess().Id : value.ToString();
        }
        private static string DesktopContext()
        {
            return UserObjectName(GetProcessWindowStation()) + "\\" + UserObjectName(GetThreadDesktop(GetCurrentThreadId()));
        }
        internal static string InstanceName(string root, string desktop)
        {
            // Both parts are upper-cased before hashing, so "c:\games" and "C:\Games" give the
            // same name. The SHA-256 digest becomes 64 hex characters once BitConverter's dashes
            // are removed. The "Local\" prefix puts the object in the kernel namespace of the
            // current session.
            using (SHA256 hash = SHA256.Create()) return "Local\\EnchantedArmsPC." +
                BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant() + "|" + desktop.ToUpperInvariant()))).Replace("-", "");
        }
        internal static void Diagnostic(string message)
        {
            // A fixed lock keeps log appends from several threads atomic.
            lock (DiagnosticLock)
                try
                {string logs = Path.Combine(Local, "logs"); Directory.CreateDirectory(logs); string log = Path.Combine(logs, "launcher.log");
                    // The log is copied to ".previous" before it is emptied on the next line; with
                    // the order reversed, the old content would be lost. For example, a
                    // 2,097,153-byte log is copied, then truncated, then receives the new line.
                    if (File.Exists(log) && new FileInfo(log).Length > 2097152) File.Copy(log, log + ".previous", true);
                    if (File.Exists(log) && new FileInfo(log).Length > 2097152) File.WriteAllText(log, "");
                    // Each line holds a UTC round-trip timestamp, the process id and the message.
                    // The empty catch means a logging failure never reaches the caller; a failed
                    // copy also skips the truncate and the append.
                    File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " [" + Process.GetCurrentProcess().Id + "] " + message + Environment.NewLine);}catch{}
        }
        internal static string CurrentNativeDirectory { get { return Path.Combine(Root, "bin", "graphics-" + ReleaseInfo.NativeVersion); } }
        internal static bool NativeUpdateRequired(string nativeDirectory)
        {
            // Full paths are compared without case, so a relative or differently cased path to the
            // current folder still counts as current and returns false.
            return !string.Equals(Path.GetFullPath(nativeDirectory), Path.GetFullPath(CurrentNativeDirectory), StringComparison.OrdinalIgnoreCase);
        }
        internal static string NativeDirectory
        {
            get
            {
                // Folders are probed newest first, and the first one that holds the executable
                // wins, so an older build is used only when every newer one is missing it.
                string current = CurrentNativeDirectory;
                if (File.Exists(Path.Combine(current, "enchantedarmsrecomp.exe"))) return current;
                string previous036 = Path.Combine(Root, "bin", "graphics-0.3.6");
                if (File.Exists(Path.Combine(previous036, "enchantedarmsrecomp.exe"))) return previous036;
                string previous035 = Path.Combine(Root, "bin", "graphics-0.3.5");
                if (File.Exists(Path.Combine(previous035, "enchantedarmsrecomp.exe"))) return previous035;
                string previous034 = Path.Combine(Root, "bin", "graphics-0.3.4");
                if (File.Exists(Path.Combine(previous034, "enchantedarmsrecomp.exe"))) return previous034;
                string previous033 = Path.Combine(Root, "bin", "graphics-0.3.3");
                if (File.Exists(Path.Combine(previous033, "enchantedarmsrecomp.exe"))) return previous033;
                string previous032 = Path.Combine(Root, "bin", "graphics-0.3.2");
                if (File.Exists(Path.Combine(previous032, "enchantedarmsrecomp.exe"))) return previous032;
                string previous031 = Path.Combine(Root, "bin", "graphics-0.3.1");
                if (File.Exists(Path.Combine(previous031, "enchantedarmsrecomp.exe"))) return previous031;
                string previous = Path.Combine(Root, "bin", "graphics-0.3.0");
                if (File.Exists(Path.Combine(previous, "enchantedarmsrecomp.exe"))) return previous;
                string fallback = Path.Combine(Root, "bin", "graphics-0.2.0");
                // When no probed folder has the executable, the bare bin folder is returned
                // without checking it.
                return File.Exists(Path.Combine(fallback, "enchantedarmsrecomp.exe")) ? fallback : Path.Combine(Root, "bin");
            }
        }
        /// <summary>
        /// Backslashes before a quote are doubled and the quote is escaped, and trailing
        /// backslashes are doubled because the closing quote follows them. For example, a\"b
        /// becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        internal static string Quote(string argument) { return "\"" + Regex.Replace(Regex.Replace(argument, @"(\\*)""", @"$1$1\"""), @"(\\+)$", @"$1$1") + "\""; }
        internal static string Join(params string[] args) { return string.Join(" ", args.Select(Quote)); }
        internal static string[] GameArguments(Preferences p, string log, string gameRoot = null)
        {
            // This is true only when the probe in NativeDirectory resolved to the current build
            // rather than to a fallback folder.
            bool nativeCheats = string.Equals(Path.GetFullPath(NativeDirectory), Path.GetFullPath(CurrentNativeDirectory), StringComparison.OrdinalIgnoreCase);
            // Older native executables reject options they do not know, so the
            // newer options depend on the current native build being in use.
            return new[] { "--game_data_root=" + (gameRoot ?? Path.Combine(Local, "game")), "--user_data_root=" + SaveStorage.Selected(Root, p),
                "--cache_root=" + Path.Combine(Local, "runtime", "cache"), "--log_file=" + log, "--log_level=info", "--log_max_file_size_mb=16", "--log_max_files=3",
                "--no-ea_trace_input", "--mnk_mode" }.Concat(p.RendererArguments()).Concat(p.ControlArguments(nativeCheats))
                .Concat(p.CheatArguments(nativeCheats)).Concat(nativeCheats ? new[] { p.FrameTimeGraph ? "--ea_frame_graph" : "--no-ea_frame_graph" } : new string[0]).ToArray();
        }
        internal static void Shortcut(string directory, string installation = null)
        {
            // The installation argument lets the shortcut target a folder other than the running
            // copy.
            string executableRoot = installation ?? Root;
            Directory.CreateDirectory(directory);
            // WScript.Shell is created late-bound by ProgID, so its members are reached only
            // through InvokeMember.
            Type t = Type.GetTypeFromProgID("WScript.Shell"); object shell = Activator.CreateInstance(t);
            object shortcut = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell,
                new object[] { Path.Combine(directory, "EnchantedArmsPC.lnk") });
            try
            {
                // Each property is set by reflection on the COM object, and the IconLocation
                // suffix ",0" selects the icon at index 0 of the launcher executable.
                Type type = shortcut.GetType(); Action<string, object> set = (name, value) => type.InvokeMember(name, BindingFlags.SetProperty, null, shortcut, new object[] { value });
                set("TargetPath", Path.Combine(executableRoot, "EnchantedArmsLauncher.exe")); set("Arguments", "");
                set("WorkingDirectory", executableRoot); set("Description", "Open the EnchantedArmsPC launcher");
                set("IconLocation", Path.Combine(executableRoot, "EnchantedArmsLauncher.exe") + ",0");
                type.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                // The shell is notified about the saved .lnk path so that it picks up the new
                // file.
                SHChangeNotify(0x00002000, 0x5, Path.Combine(directory, "EnchantedArmsPC.lnk"), IntPtr.Zero);
            }
            finally { Marshal.FinalReleaseComObject(shortcut); Marshal.FinalReleaseComObject(shell); }
        }
        [STAThread]
        private static int Main(string[] args)
        {
            // Every special mode requires an exact argument count and runs before visual styles,
            // redirection or the single-instance check.
            if (args.Length == 2 && args[0] == "--uninstall-helper") return Uninstall.RunHelper(args[1]);
            if (args.Length == 2 && args[0] == "--uninstall-preview")
            {
                Application.EnableVisualStyles();
                using (var dialog = new UninstallDialog(@"D:\Games\EnchantedArmsPC"))
                {
                    // The dialog is shown far off screen, and DoEvents lets it finish layout and
                    // painting before DrawToBitmap captures it.
                    dialog.StartPosition = FormStartPosition.Manual; dialog.Location = new Point(-20000, -20000); dialog.Show(); Application.DoEvents();
                    using (var bitmap = new Bitmap(dialog.Width, dialog.Height)) { dialog.DrawToBitmap(bitmap, new Rectangle(0, 0, dialog.Width, dialog.Height)); bitmap.Save(args[1], System.Drawing.Imaging.ImageFormat.Png); }
                }
                return 0;
            }
            if (args.Length == 1 && args[0] == "--uninstall-wait-fixture") { Thread.Sleep(2000); return 0; }
            if (args.Length == 1 && args[0] == "--lifecycle-fixture") { Thread.Sleep(100); return 0; }
            if (args.Length == 2 && args[0] == "--launcher-preview")
            {
                Application.EnableVisualStyles();
                using (var launcher = new Launcher(true))
                {
                    launcher.StartPosition = FormStartPosition.Manual; launcher.Location = new Point(-20000, -20000); launcher.Show(); Application.DoEvents(); launcher.PerformLayout();
                    // Only the first child control is captured, so the PNG has that control's size
                    // rather than the whole window's.
                    Control page = launcher.Controls[0]; using (var bitmap = new Bitmap(page.Width, page.Height)) { page.DrawToBitmap(bitmap, new Rectangle(0, 0, page.Width, page.Height)); bitmap.Save(args[1], System.Drawing.Imaging.ImageFormat.Png); }
                    launcher.Close();
                }
                return 0;
            }
            if (args.Length == 1 && args[0] == "--launch-context")
            {
                Directory.CreateDirectory(Path.Combine(Local, "logs"));
                // Writes the desktop name, session id and interactive flag as JSON, which shows
                // the context this process was started in.
                File.WriteAllText(Path.Combine(Local, "logs", "launch-context.json"), Json.Serialize(new
                {
                    desktop = DesktopContext(), sessionId = Process.GetCurrentProcess().SessionId, interactive = Environment.UserInteractive
                }));
                return 0;
            }
            if ((args.Length == 2 && args[0] == "--graphics-preview") || (args.Length == 3 && args[0] == "--settings-preview"))
            {
                int page = 0;
                // A page number that is not an integer, or is outside the SettingsPage value
                // count, returns exit code 2. The two-argument graphics form keeps page 0.
                if (args.Length == 3 && (!int.TryParse(args[1], out page) ||
                    page < 0 || page >= Enum.GetValues(typeof(SettingsPage)).Length)) return 2;
                Application.EnableVisualStyles();
                using (var window = new SettingsWindow(new Preferences { Upscaler = "fsr", PostAA = "fxaa", Scale = 2, Anisotropy = 5,
                    Dither = true, TextureDetail = 1, FrameLimit = 60 }, false, false, (SettingsPage)page))
                {
                    window.StartPosition = FormStartPosition.Manual; window.Location = new Point(-20000, -20000); window.Show(); Application.DoEvents();
                    window.PerformLayout();
                    using (var bitmap = new Bitmap(window.Width, window.Height))
                    { window.DrawToBitmap(bitmap, new Rectangle(0, 0, window.Width, window.Height));
                        // The output path is the last argument in both argument forms.
                        bitmap.Save(args[args.Length - 1], System.Drawing.Imaging.ImageFormat.Png); }
                }
                return 0;
            }
            if (args.Length == 2 && args[0] == "--shortcut-test") { Shortcut(args[1]); return 0; }
            if (args.Length == 1 && args[0] == "--self-test") return LauncherSelfTests.Run();
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // If TryRedirect reports true, this process exits with 0 before any window or mutex is
            // created.
            if (InstallLocation.TryRedirect()) return 0;
            // UI-thread exceptions are logged and shown to the user; the handler on the next line
            // only logs.
            Application.ThreadException += (s, e) => { Diagnostic("UI exception: " + e.Exception); MessageBox.Show(e.Exception.Message + "\r\nDetails: .local/logs/launcher.log", "EnchantedArmsPC", MessageBoxButtons.OK, MessageBoxIcon.Error); };
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Diagnostic("Unhandled exception: " + e.ExceptionObject);
            string desktop = DesktopContext();
            // Keep launches for one installation independent per Windows desktop/
            // station.
            string instanceName = InstanceName(Root, desktop);
            // initiallyOwned is true, so the first process holds the mutex until this using block
            // ends. createdNew is false when another launcher with the same name already exists.
            bool createdNew; using (var instance = new Mutex(true, instanceName, out createdNew))
            {
                if (!createdNew)
                {
                    // Report missing events separately from an unanswered request.
                    try
                    {
                        using (var acknowledged = EventWaitHandle.OpenExisting(instanceName + ".Ack"))
                        using (var activate = EventWaitHandle.OpenExisting(instanceName + ".Activate"))
                        {
                            // Ack is reset before Activate is set, so a signal left over from an
                            // earlier request is not taken as this one's reply. The wait is 5000
                            // ms.
                            acknowledged.Reset(); activate.Set();
                            if (acknowledged.WaitOne(5000)) { Diagnostic("Existing launcher acknowledged Activate"); return 0; }
                        }
                    }
                    catch (WaitHandleCannotBeOpenedException error) { Diagnostic("Existing launcher request failed: " + error.Message); }
                    // This point is reached after a 5-second timeout or after the exception above,
                    // for example when the running process has created its mutex but not yet its
                    // events.
                    Diagnostic("Existing launcher did not acknowledge the request");
                    MessageBox.Show("The existing launcher is not responding. Close it and open EnchantedArmsLauncher.exe again. Your game and saves are unchanged.\r\nDetails: .local/logs/launcher.log", "EnchantedArmsPC", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1;
                }
                // The events are auto-reset, so each Set releases one waiter and clears itself.
                // Their names share the mutex name plus a suffix, which is how a second launcher
                // finds them.
                using (PlayRequest = new EventWaitHandle(false, EventResetMode.AutoReset, instanceName + ".Play"))
                using (ActivateRequest = new EventWaitHandle(false, EventResetMode.AutoReset, instanceName + ".Activate"))
                using (RequestAcknowledged = new EventWaitHandle(false, EventResetMode.AutoReset, instanceName + ".Ack"))
                {
                    Diagnostic("Launcher started " + Version + ", desktop=" + desktop + ", session=" + Process.GetCurrentProcess().SessionId);
                    // This blocks until the launcher window closes. The events stay open for its
                    // whole lifetime.
                    Application.Run(new Launcher(false));
                    Diagnostic("Launcher window closed; exiting");
                }
            }
            // End the process explicitly so no lingering UI thread keeps it alive.
            Environment.Exit(0); return 0;
        }
    }
}
