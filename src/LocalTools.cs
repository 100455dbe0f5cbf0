/*
 * Runs the Python scripts in Program.Root/tools with the portable interpreter under Program.Local.
 * Run waits for a script and parses its standard output as a JSON object, while ApplyUpdate starts
 * update_game.py without waiting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace EnchantedArmsPC
{
    internal static class LocalTools
    {
        internal static string Python { get { return Path.Combine(Program.Local, "python", "python.exe"); } }
        internal static Task<Dictionary<string, object>> Run(string script, params string[] arguments) { return Run(script, CancellationToken.None, arguments); }
        internal static async Task<Dictionary<string, object>> Run(string script, CancellationToken cancellation, params string[] arguments)
        {
            if (!File.Exists(Python)) throw new InvalidOperationException("Build your game first to prepare the portable update tools.");
            List<string> full = new List<string> { Path.Combine(Program.Root, "tools", script) };
            full.AddRange(arguments);
            var start = new ProcessStartInfo(Python, Program.Join(full.ToArray()));
            start.UseShellExecute = false; start.CreateNoWindow = true; start.WorkingDirectory = Program.Root;
            start.RedirectStandardOutput = true; start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            using (CancellationTokenRegistration cancel = cancellation.Register(() =>
            {
                // Cancelling kills the script if it is still running; exceptions from a process
                // that has already ended are ignored.
                try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
            }))
            {
                // Both streams are read while the process runs, so a script that fills one pipe
                // does not block waiting for a reader.
                Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
                await Task.Run(() => process.WaitForExit()); cancellation.ThrowIfCancellationRequested();
                string text = await output, details = await error;
                Dictionary<string, object> result = null;
                try { result = Program.Json.Deserialize<Dictionary<string, object>>(text); } catch (ArgumentException) { }
                // A script fails if it exits non-zero, prints no JSON object or returns an error
                // key; that error text is preferred, otherwise up to 500 characters of standard
                // error are shown.
                if (process.ExitCode != 0 || result == null || result.ContainsKey("error")) throw new InvalidOperationException(result != null && result.ContainsKey("error") ? Convert.ToString(result["error"]) : "The operation failed. " + (details.Length > 500 ? details.Substring(0, 500) : details));
                return result;
            }
        }
        internal static void ApplyUpdate(string stage, bool rollback)
        {
            // The script gets this process's id through --wait-pid, plus --restart; the stage
            // folder is passed only when applying, not on rollback.
            var args = new List<string> { Path.Combine(Program.Root, "tools", "update_game.py"), rollback ? "rollback" : "apply", "--root", Program.Root, "--wait-pid", Process.GetCurrentProcess().Id.ToString(), "--restart" };
            if (!rollback) { args.Add("--stage"); args.Add(stage); }
            Process.Start(new ProcessStartInfo(Python, Program.Join(args.ToArray())) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Program.Root });
        }
    }
}
