using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// One program of the unit running as its user starts it: on a copy of its config/ folder whose
    /// device ports point at devices.py, over a fake root laid out by sysroot.py.
    /// </summary>
    public sealed class Unit : IDisposable
    {
        public readonly string Root;
        public readonly string Config;
        public readonly Devices Devices;
        private readonly Dictionary<int, int> ports = new Dictionary<int, int>();
        private readonly Process keypad;
        private Process program;
        private readonly List<string> output = new List<string>();
        private int cursor;

        /// <param name="folder">the program's folder, e.g. StartUpSwitcher</param>
        /// <param name="configPorts">the config's device ports, each served by devices.py ("PORT:options")</param>
        public Unit(string folder, bool withKeypad, params string[] configPorts)
        {
            Root = Run.TempDir();
            Config = Run.TempDir();
            var source = Path.Combine(Path.GetDirectoryName(Devices.Stubs), folder, "config");
            // "PORT:closed" points the config's port at a free port that nothing serves
            var served = configPorts.Where(p => !p.EndsWith(":closed")).ToArray();
            Devices = new Devices(served.Select(p => p.Contains(":") ? p.Substring(p.IndexOf(':')) : "").ToArray());
            for (int i = 0; i < served.Length; i++)
            {
                ports[int.Parse(served[i].Split(':')[0])] = Devices.Ports[i];
            }
            foreach (var closed in configPorts.Except(served))
            {
                ports[int.Parse(closed.Split(':')[0])] = Devices.FreePort();
            }
            foreach (var file in Directory.GetFiles(source))
            {
                // one pass, so that a new port number is never replaced again
                var text = System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(file), @"\b\d{4}\b",
                    m => ports.TryGetValue(int.Parse(m.Value), out int port) ? port.ToString() : m.Value);
                File.WriteAllText(Path.Combine(Config, Path.GetFileName(file)), text);
            }
            var sysroot = $"-u \"{Path.Combine(Devices.Stubs, "sysroot.py")}\" \"{Root}\"";
            if (withKeypad)
            {
                keypad = Process.Start(new ProcessStartInfo("python3", sysroot + " --keypad") { UseShellExecute = false, RedirectStandardOutput = true });
                if (keypad.StandardOutput.ReadLine() != "keypad ready") throw new InvalidOperationException("keypad did not start");
            }
            else
            {
                Process.Start(new ProcessStartInfo("python3", sysroot) { UseShellExecute = false }).WaitForExit();
            }
        }

        /// <summary>The devices.py port that stands for a port written in the config.</summary>
        public int Port(int configPort) => ports[configPort];

        /// <param name="ownCopy">run a copy of the build, for programs that write beside themselves</param>
        public void Start(string exe, string fileList = "FileList.xml", bool ownCopy = false)
        {
            if (ownCopy)
            {
                ProgramDir = Run.TempDir();
                foreach (var file in Directory.GetFiles(Run.Dir))
                {
                    File.Copy(file, Path.Combine(ProgramDir, Path.GetFileName(file)));
                }
                exe = Path.Combine(ProgramDir, exe);
            }
            program = Run.Start(exe, $"{fileList} \"{Root}\"", Config);
            program.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            program.BeginOutputReadLine();
        }

        public string ProgramDir { get; private set; }

        public bool Exited(int timeoutMs) => program.WaitForExit(timeoutMs);

        public int ExitCode => program.ExitCode;

        /// <summary>Waits for a printed line holding text, after the last one waited for.</summary>
        public string WaitFor(string text, int timeoutMs = 15000) => WaitFor(line => line.Contains(text), text, timeoutMs);

        public string WaitForMatch(string pattern) => WaitFor(line => System.Text.RegularExpressions.Regex.IsMatch(line, pattern), pattern, 15000);

        private string WaitFor(Func<string, bool> wanted, string text, int timeoutMs)
        {
            var end = Environment.TickCount + timeoutMs;
            while (Environment.TickCount < end)
            {
                lock (output)
                {
                    for (; cursor < output.Count; cursor++)
                    {
                        if (wanted(output[cursor]))
                        {
                            return output[cursor++];
                        }
                    }
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException($"no line with \"{text}\" in:\n" + Printed);
        }

        /// <summary>Lines printed after the last one waited for.</summary>
        public List<string> Since(int settleMs = 0)
        {
            Thread.Sleep(settleMs);
            lock (output) return output.Skip(cursor).ToList();
        }

        public string Printed
        {
            get { lock (output) return string.Join("\n", output); }
        }

        /// <summary>Holds the keys of the key matrix for a while, then lets them go.</summary>
        public void Press(int holdMs, params int[] keys)
        {
            File.WriteAllText(Root + "keys", string.Join(" ", keys));
            Thread.Sleep(holdMs);
            File.WriteAllText(Root + "keys", "");
            Thread.Sleep(200);
        }

        public void Keys(params int[] keys)
        {
            foreach (var key in keys)
            {
                Press(250, key);
            }
        }

        public void Hold(params int[] keys) => File.WriteAllText(Root + "keys", string.Join(" ", keys));

        public string Gpio(int pin) => Path.Combine(Root, "sys", "class", "gpio", "gpio" + pin, "value");

        /// <summary>Writes a pin's value file in one step, so that a scan never reads it empty.</summary>
        public void SetGpio(int pin, string value)
        {
            File.WriteAllText(Gpio(pin) + ".new", value);
            File.Replace(Gpio(pin) + ".new", Gpio(pin), null);
        }

        /// <summary>Sends one request to the program's local command port and returns the answer.</summary>
        public static string Send(string request, int port = 24692)
        {
            var end = Environment.TickCount + 10000;
            while (true)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                    {
                        client.ReceiveTimeout = 10000;
                        var stream = client.GetStream();
                        var data = Encoding.UTF8.GetBytes(request);
                        stream.Write(data, 0, data.Length);
                        client.Client.Shutdown(SocketShutdown.Send);
                        var reader = new StreamReader(stream);
                        return reader.ReadToEnd();
                    }
                }
                catch (SocketException) when (Environment.TickCount < end)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>A client that connects to the command port and resets the connection at once.</summary>
        public static void Drop(int port = 24692)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                client.LingerState = new LingerOption(true, 0);
            }
        }

        public void Dispose()
        {
            if (program != null)
            {
                Run.Stop(program);
            }
            try { keypad?.Kill(); keypad?.WaitForExit(5000); } catch { }
            Devices.Dispose();
            foreach (var dir in new[] { Root, Config, ProgramDir }.Where(d => d != null))
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
