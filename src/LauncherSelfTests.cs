/*
 * Runs the launcher's built-in checks and returns 0 when every check passes, or else the distinct
 * nonzero code of the first check that fails. Run calls CheckSettings first. CheckSettings covers
 * Preferences normalization, JSON round trips, renderer and control argument building, and how
 * SettingsWindow reads values back. Run then checks SetupLog size capping, game-process tracking
 * by an off-screen Launcher, and assembly version agreement, and finishes with the uninstall,
 * save-storage and cheats tests. The checks run in order, and the first failure returns at once.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace EnchantedArmsPC
{
    internal static class LauncherSelfTests
    {
        /// <summary>
        /// The codes show which check failed, not how far the run got: 23 sits inside the first
        /// loop, and the 30s come later in the method.
        /// </summary>
        static int CheckSettings()
        {
            Preferences p = new Preferences{ Scale = 2, Anisotropy = 4 };
            string[] a = Program.GameArguments(p, "test.log", null);
            if (!a.Contains("--draw_resolution_scale_x=2") || !a.Contains("--draw_resolution_scale_y=2") || !a.Contains("--anisotropic_override=4") || !a.Contains("--no-ea_trace_input")) return 1;
            // The trailing backslash must be doubled so it does not escape the closing quote:
            // C:\test folder\ becomes "C:\test folder\\".
            if (Program.Quote("C:\\test folder\\") != "\"C:\\test folder\\\\\"") return 2;
            // The JSON leaves out most fields, so after Normalize they must hold defaults, with
            // Upscaler becoming bilinear.
            Preferences load = Program.Json.Deserialize<Preferences>("{\"Scale\":2,\"Anisotropy\":4,\"Width\":2560,\"Height\":1440}");
            load.Normalize();
            if (load.Scale != 2 || load.Anisotropy != 4 || load.Upscaler != "bilinear" || load.Width != 2560) return 3;
            var old = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                // French culture writes decimals with a comma. The checks below require
                // period-formatted values whatever the thread culture is: Sharpness 80 must give
                // 0.4 for FSR and 0.8 for CAS.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
                load.Upscaler = "fsr"; load.Sharpness = 80;
                if (!load.RendererArguments().Contains("--present_fsr_sharpness_reduction=0.4")) return 4;
                load.Upscaler = "cas";
                if (!load.RendererArguments().Contains("--present_cas_additional_sharpness=0.8")) return 5;
            }
            finally { Thread.CurrentThread.CurrentCulture = old; }
            // JSON serialization must round-trip any selected upscaler.
            Preferences loaded = Program.Json.Deserialize<Preferences>(Program.Json.Serialize(load));
            if (loaded.Upscaler != "cas" || loaded.Sharpness != 80) return 6;
            // Malformed persisted values must never produce unsupported renderer options.
            Preferences bad = new Preferences { Scale = 99, Sharpness = -4, Anisotropy = 42, Upscaler = "unknown", PostAA = "unknown", Width = -1 };
            bad.Normalize();
            // Each out-of-range value is pulled back into range: Scale 99 to 4, Sharpness -4 to 0,
            // Anisotropy 42 to 5, Width -1 to 1920, and unknown names to their defaults.
            if (bad.Scale != 4 || bad.Sharpness != 0 || bad.Anisotropy != 5 || bad.Upscaler != "bilinear" || bad.PostAA != "none" || bad.Width != 1920) return 7;
            // The JSON for load never set these fields, so they must still be 30 and 0.
            if (load.FrameLimit != 30 || load.TextureDetail != 0) return 8;
            foreach (int limit in Preferences.FrameLimits)
            {
                Preferences fast = new Preferences { FrameLimit = limit, TextureDetail = 1 };
                // This check does not depend on limit and repeats on every pass. The current
                // native directory must need no update, while each listed older graphics-0.3.x
                // directory must need one.
                if (Program.NativeUpdateRequired(Program.CurrentNativeDirectory) ||
                    !Program.NativeUpdateRequired(Path.Combine(Program.Root, "bin", "graphics-0.3.6")) ||
                    !Program.NativeUpdateRequired(Path.Combine(Program.Root, "bin", "graphics-0.3.5")) ||
                    !Program.NativeUpdateRequired(Path.Combine(Program.Root, "bin", "graphics-0.3.4")) ||
                    !Program.NativeUpdateRequired(Path.Combine(Program.Root, "bin", "graphics-0.3.2"))) return 23;
                string[] fastArgs = fast.RendererArguments();
                // Texture detail 1 must give a LOD bias of -0.5. VSync is off and the refresh rate
                // is 60 whatever the limit is.
                if (!fastArgs.Contains("--ea_fps_limit=" + limit) || !fastArgs.Contains("--ea_texture_lod_bias=-0.5") || !fastArgs.Contains("--no-vsync") || !fastArgs.Contains("--video_mode_refresh_rate=60")) return 9;
                Preferences fastLoaded = Program.Json.Deserialize<Preferences>(Program.Json.Serialize(fast));
                if (fastLoaded.FrameLimit != limit || fastLoaded.TextureDetail != 1) return 10;
            }
            bad.FrameLimit = 999; bad.TextureDetail = 9; bad.Normalize();
            // An unknown limit of 999 falls back to 30, and detail 9 is clamped to the highest
            // level, 2.
            if (bad.FrameLimit != 30 || bad.TextureDetail != 2) return 11;
            if (!Preferences.FrameLimits.SequenceEqual(new[] { 30, 60 })) return 30;
            foreach (int candidate in new[] { 0, -1, 30, 60, 90, 120, 144, 165, 180, 240, 360, 999 })
            {
                Preferences normalized = new Preferences { FrameLimit = candidate };
                normalized.Normalize();
                // Only 0, 30 and 999 map to 30. Every other candidate, including -1 and rates
                // above 60, maps to 60.
                int expected = candidate == 0 || candidate == 30 || candidate == 999 ? 30 : 60;
                if (normalized.FrameLimit != expected) return 31;
            }
            if (load.RenderPath != "auto" || load.ResolveReadback != "none" || !load.AsyncShaders) return 12;
            // Covers all twelve pairings of render path and readback mode, each with async shader
            // compilation turned off.
            foreach (string path in new[] { "auto", "rov", "rtv" })
                foreach (string readback in new[] { "none", "fast", "some", "full" })
                {
                    Preferences rendering = new Preferences { RenderPath = path, ResolveReadback = readback, AsyncShaders = false };
                    string[] renderingArguments = rendering.RendererArguments();
                    // For auto, the render-target option is emitted with an empty value rather
                    // than left out.
                    if (!renderingArguments.Contains("--render_target_path_d3d12=" + (path == "auto" ? "" : path)) || !renderingArguments.Contains("--readback_resolve=" + readback) || !renderingArguments.Contains("--no-async_shader_compilation")) return 13;
                    Preferences renderingLoaded = Program.Json.Deserialize<Preferences>(Program.Json.Serialize(rendering));
                    if (renderingLoaded.RenderPath != path || renderingLoaded.ResolveReadback != readback || renderingLoaded.AsyncShaders) return 14;
                    // The window loads the preferences into its controls, and ReadValues copies
                    // them back into Settings. This proves each pairing survives the page.
                    using (SettingsWindow settings = new SettingsWindow(renderingLoaded, false, false, SettingsPage.Graphics))
                    {
                        settings.ReadValues();
                        if (settings.Settings.RenderPath != path || settings.Settings.ResolveReadback != readback || settings.Settings.AsyncShaders) return 15;
                    }
                }
            bad.RenderPath = "invalid"; bad.ResolveReadback = "invalid"; bad.Normalize();
            if (bad.RenderPath != "auto" || bad.ResolveReadback != "none") return 16;
            // The instance name must change with the window station or the game path, but must
            // ignore letter case in both.
            if (Program.InstanceName("C:\\game", "WinSta0\\Default") == Program.InstanceName("C:\\game", "WinSta0\\Build") ||
                Program.InstanceName("C:\\game", "WinSta0\\Default") != Program.InstanceName("c:\\GAME", "winsta0\\default") ||
                Program.InstanceName("C:\\game", "WinSta0\\Default") == Program.InstanceName("C:\\other", "WinSta0\\Default")) return 17;
            Preferences controls = new Preferences
            {
                LeftDeadzone = 15, RightDeadzone = 20, CameraResponse = 125,
                MouseSensitivity = 150, InvertCameraY = true,
                MouseCamera = true, SwapTriggers = true, FrameTimeGraph = true,
                ShaderWorkers = 3
            };
            // Setting entries 0 and 1 to 1 and 0 swaps the first two pad buttons. The expected map
            // keeps all fourteen other entries unchanged.
            controls.PadButtons[0] = 1; controls.PadButtons[1] = 0; controls.Keys[0] = "Ctrl+G";
            string[] controlArgs = controls.ControlArguments(true);
            // With the flag true, the first key is emitted as keybind_b and RightDeadzone 20
            // becomes 0.2.
            if (!controlArgs.Contains("--keybind_b=Ctrl+G") || !controlArgs.Contains("--ea_pad_map=1,0,2,3,4,5,6,7,8,9,10,11,12,13") || !controlArgs.Contains("--ea_right_deadzone=0.2") || !controlArgs.Contains("--ea_swap_triggers")) return 24;
            // With the flag false, no --ea_ option may appear, and the first key is emitted as
            // keybind_a instead.
            if (controls.ControlArguments(false).Any(argument => argument.StartsWith("--ea_")) || !controls.ControlArguments(false).Contains("--keybind_a=Ctrl+G")) return 25;
            // F2, F6, F8 and a modifier with an unknown key must all be rejected as bindings.
            if (Preferences.ValidBinding("F2") || Preferences.ValidBinding("F6") || Preferences.ValidBinding("F8") ||
                Preferences.ValidBinding("Ctrl+invalid")) return 26;
            controls.Normalize();
            using (SettingsWindow settings = new SettingsWindow(controls, false, false, SettingsPage.Graphics))
            {
                settings.ReadValues();
                // Comparing serialized JSON checks every persisted field at once, so any control
                // that changes a value on read-back fails here.
                if (Program.Json.Serialize(controls) != Program.Json.Serialize(settings.Settings)) return 27;
            }
            foreach (int width in new[] { 1280, 1920, 2560, 3840 })
            {
                Preferences supersample = new Preferences { Width = width, PostAA = "ssaa" };
                string[] args = supersample.RendererArguments();
                // Supersampling must pick a scale whose 1280-pixel multiple exceeds the width, and
                // must switch the post effect to FXAA. For 3840, a scale of 3 gives exactly 3840,
                // which is not enough, so 4 is required.
                if (supersample.Scale * 1280 <= width || !args.Contains("--swap_post_effect=fxaa")) return 28;
            }
            foreach (int frameLimit in Preferences.FrameLimits)
            {
                // The build path contains a space and a non-ASCII letter, and every option is away
                // from its default, to test a full round trip through the window.
                Preferences complete = new Preferences
                {
                    Iso = "test.iso", BuildLocation = Path.Combine(Path.GetTempPath(), "Enchanted Arms ü"),
                    Jobs = 5, Scale = 3, Anisotropy = 5, Upscaler = "cas", PostAA = "fxaa_extreme",
                    TextureDetail = 2, Sharpness = 42, FrameLimit = frameLimit, Width = 2560,
                    Fullscreen = false, KeepAspect = false, NativeMsaa = false, Dither = true,
                    RenderPath = "rov", ResolveReadback = "full", AsyncShaders = false
                };
                complete.Normalize();
                using (SettingsWindow settings = new SettingsWindow(complete, false, false, SettingsPage.Graphics))
                {
                    settings.ReadValues();
                    if (Program.Json.Serialize(settings.Settings) != Program.Json.Serialize(complete)) return 18;
                }
            }
            foreach (int limit in Preferences.FrameLimits)
                foreach (string stored in new[] { "{}", "{\"AllowTearing\":true}", "{\"AllowTearing\":false}" })
                {
                    // Whether AllowTearing is missing, true or false in stored JSON, it must have
                    // no effect.
                    Preferences display = Program.Json.Deserialize<Preferences>(stored); display.FrameLimit = limit;
                    using (SettingsWindow settings = new SettingsWindow(display, false, false, SettingsPage.Display))
                    {
                        // The Display page must not offer a VSync control, saved JSON must drop
                        // AllowTearing, and arguments must always turn tearing off with vsync
                        // disabled.
                        if (settings.Controls.Find("VSync", true).Length != 0) return 32;
                        settings.ReadValues();
                        string serialized = Program.Json.Serialize(settings.Settings);
                        if (serialized.Contains("AllowTearing")) return 33;
                        Preferences reloaded = Program.Json.Deserialize<Preferences>(serialized);
                        string[] args = reloaded.RendererArguments();
                        if (!args.Contains("--no-d3d12_allow_variable_refresh_rate_and_tearing") ||
                            args.Contains("--d3d12_allow_variable_refresh_rate_and_tearing") ||
                            !args.Contains("--ea_fps_limit=" + limit) || !args.Contains("--no-vsync")) return 34;
                    }
                }
            string[] pageNames = Enum.GetNames(typeof(SettingsPage));
            // The page order is fixed, presumably because code relies on the enum's declaration
            // order.
            if (!pageNames.SequenceEqual(new[] { "Graphics", "Display", "Game", "Controls", "Textures", "Cheats", "Updates" })) return 35;
            // With the third constructor flag set, both location boxes must be disabled and fixed
            // to Root and Root\Saves.
            using (SettingsWindow settings = new SettingsWindow(new Preferences(), false, true, SettingsPage.Game))
            {
                TextBox build = settings.Controls.Find("BuildLocation", true).Single() as TextBox;
                if (build == null || build.Enabled || !InstallLocation.Same(build.Text, Program.Root)) return 37;
                TextBox save = settings.Controls.Find("SaveLocation", true).Single() as TextBox;
                if (save == null || save.Enabled || !InstallLocation.Same(save.Text, Path.Combine(Program.Root, "Saves"))) return 39;
            }
            // An empty path, a relative path, the drive root and a folder nested inside Root must
            // each be rejected. Any exception type counts as a rejection.
            foreach (string invalid in new[] { "", "relative/path", Path.GetPathRoot(Program.Root), Path.Combine(Program.Root, "nested") })
            {
                bool rejected = false;
                try { InstallLocation.Validate(invalid, false); }
                catch (Exception) { rejected = true; }
                if (!rejected) return 38;
            }
            // Every page must be selectable straight from the constructor.
            foreach (SettingsPage page in Enum.GetValues(typeof(SettingsPage)))
                using (SettingsWindow settings = new SettingsWindow(new Preferences(), false, false, page))
                    if (settings.SelectedPage != page) return 36;
            return 0;
        }

        internal static int Run()
        {
            // Settings failures are returned before any file or process work begins.
            int settingsResult = CheckSettings();
            if (settingsResult != 0) return settingsResult;
            // The GUID in N format gives 32 hex digits without hyphens, so parallel runs never
            // share a log file.
            string logFixture = Path.Combine(Path.GetTempPath(), "ea-log-test-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                // With a limit of 16, the 1000-character line overflows the log. The file must
                // keep the first line, add a limit-reached notice, drop everything after it, and
                // stay under 200 characters.
                using (SetupLog log = new SetupLog(logFixture, 16))
                {
                    log.WriteLine("first");
                    log.WriteLine(new string('x', 1000));
                    log.WriteLine("must-not-appear");
                }
                string text = File.ReadAllText(logFixture);
                if (!text.StartsWith("first") || !text.Contains("limit reached") ||
                    text.Contains("must-not-appear") || text.Length > 200) return 19;
            }
            finally { if (File.Exists(logFixture)) File.Delete(logFixture); }
            using (Launcher window = new Launcher(true))
            {
                window.StartPosition = FormStartPosition.Manual;
                // Placed far off screen, the window can be shown and run its message loop without
                // becoming visible.
                window.Location = new Point(-20000, -20000);
                window.Show();
                Application.DoEvents();
                // Starts this same executable with the lifecycle fixture argument to get a real
                // child process to track.
                ProcessStartInfo start = new ProcessStartInfo(Application.ExecutablePath, "--lifecycle-fixture") { UseShellExecute = false, CreateNoWindow = true };
                window.TrackGame(Process.Start(start));
                // Tracking must rely on exit notification rather than falling back to polling.
                if (window.UsesProcessPolling) return 20;
                Stopwatch wait = Stopwatch.StartNew();
                // DoEvents pumps messages so the exit notification can clear the tracked game. The
                // loop waits at most five seconds before failing with code 21.
                while (window.HasTrackedGame && wait.ElapsedMilliseconds < 5000)
                {
                    Application.DoEvents(); Thread.Sleep(10);
                }
                if (window.HasTrackedGame) return 21;
                window.Close();
            }
            // The first three parts of the assembly version must match ReleaseInfo.Version.
            if (typeof(Program).Assembly.GetName().Version.ToString(3) != ReleaseInfo.Version) return 22;
            // A nonzero uninstall result is passed through unchanged.
            int uninstall = UninstallSelfTests.Run();
            if (uninstall != 0) return uninstall;
            // The return values of these two runs are not checked here.
            SaveStorageSelfTests.Run();
            CheatsSelfTests.Run();
            return 0;
        }
    }
}
