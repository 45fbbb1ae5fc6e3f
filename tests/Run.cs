using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Starts a program of the build under Mono and collects what it prints.
    /// </summary>
    internal static class Run
    {
        public static string Dir => AppDomain.CurrentDomain.BaseDirectory;

        public static (int code, string output) Program(string exe, string args, int timeoutMs = 30000, string workDir = null)
        {
            var p = Start(exe, args, workDir);
            var output = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                Stop(p);
                throw new TimeoutException(exe + " did not end");
            }
            return (p.ExitCode, output.Result);
        }

        public static Process Start(string exe, string args, string workDir = null)
        {
            // its own process group, so that the programs it starts can be stopped with it
            var info = new ProcessStartInfo("setsid", $"mono \"{Path.Combine(Dir, exe)}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                WorkingDirectory = workDir ?? Dir,
            };
            // SettingUnitConfig answers here instead of the broadcast address
            info.EnvironmentVariables["RESPONSE_ADDRESS"] = "127.0.0.1";
            return Process.Start(info);
        }

        /// <summary>Ends a program started here and every process it started.</summary>
        public static void Stop(Process program)
        {
            try { Process.Start("kill", $"-KILL -- -{program.Id}").WaitForExit(); } catch { }
            try { program.WaitForExit(5000); } catch { }
        }

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "unit-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir + Path.DirectorySeparatorChar;
        }
    }
}
