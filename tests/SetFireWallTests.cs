/*
 * Checks the install and uninstall actions of SetFireWall through a stub cmd.exe placed first on
 * PATH, whose lines the tests read from the file named by CMD_LOG. Install runs in a separate
 * installutil host given its own environment. Uninstall is called in process, so PATH and CMD_LOG
 * are set for the test process and restored afterwards. Each logged command is compared only from
 * " dir=" on, so the rule names are not fixed by the test.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The installer host runs cmd.exe with netsh; stubs/cmd.exe stands in for it through PATH.</summary>
    public class SetFireWallTests
    {
        /// <summary>
        /// Keeps each logged line from " dir=" on; a line without it makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        static string[] Logged(string log) => File.ReadAllLines(log).Select(l => l.Substring(l.IndexOf(" dir="))).ToArray();

        [Fact]
        public void InstallUtilAddsBothRules()
        {
            var dir = Run.TempDir();
            // A fresh folder holding only the dll, so files installutil writes next to the
            // assembly stay there.
            File.Copy(Path.Combine(Run.Dir, "SetFireWall.dll"), dir + "SetFireWall.dll");
            var info = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe SetFireWall.dll") { UseShellExecute = false, WorkingDirectory = dir };
            // The stubs folder goes first on PATH, so cmd.exe resolves to the stub.
            info.EnvironmentVariables["PATH"] = Devices.Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["CMD_LOG"] = dir + "cmd.log";
            using (var host = Process.Start(info))
            {
                Assert.True(host.WaitForExit(60000));
            }
            // "/c" runs straight into "netsh" in each logged command line.
            Assert.All(File.ReadAllLines(dir + "cmd.log"), line => Assert.StartsWith("/cnetsh advfirewall firewall add rule name=", line));
            // An outbound rule for remote UDP port 50128 and an inbound rule for local UDP port
            // 50129, in that order.
            Assert.Equal(new[] { " dir=out protocol=udp remoteport=50128 action=allow", " dir=in protocol=udp localport=50129 action=allow" }, Logged(dir + "cmd.log"));
        }

        [Fact]
        public void UninstallDeletesBothRules()
        {
            var log = Run.TempDir() + "cmd.log";
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Devices.Stubs + ":" + path);
            Environment.SetEnvironmentVariable("CMD_LOG", log);
            try
            {
                // Called directly with an empty saved-state table.
                new SetFireWall.setFireWall().Uninstall(new Hashtable());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("CMD_LOG", null);
            }
            Assert.All(File.ReadAllLines(log), line => Assert.StartsWith("/cnetsh advfirewall firewall delete rule name=", line));
            // The delete commands name the same directions and ports, without an action.
            Assert.Equal(new[] { " dir=out protocol=udp remoteport=50128", " dir=in protocol=udp localport=50129" }, Logged(log));
        }
    }
}
