/*
 * Starts one python3 process running stubs/devices.py with one argument for each requested port,
 * and blocks until the script prints a line starting with "listening". The output handler queues
 * every other line of the script's stdout in the shared lines queue. Take later removes the lines
 * prefixed with a given port and puts the rest back. Paths reduces those entries to their second
 * space-separated field. Dispose kills the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Runs stubs/devices.py on free ports and records the requests it prints.
    /// </summary>
    public sealed class Devices : IDisposable
    {
        /// <summary>
        /// Null when no options are given, because the constructor returns before starting the
        /// script; the null-conditional calls in Dispose cope with that.
        /// </summary>
        private readonly Process process;
        /// <summary>
        /// Filled from the process's output thread and drained by Take on the test thread.
        /// </summary>
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        public static string Stubs
        {
            get
            {
                // Walks up from the test binaries' folder until one holds a "stubs" folder; past
                // the file system root Parent is null and the next FullName throws
                // NullReferenceException.
                var dir = new DirectoryInfo(Run.Dir);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                {
                    dir = dir.Parent;
                }
                return Path.Combine(dir.FullName, "stubs");
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose an unused loopback port, which is read back and then
            // released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <param name="options">one entry a port: "" or options such as ":body=status=1"</param>
        public Devices(params string[] options)
        {
            // One port per option, in order, so Ports[i] pairs with options[i].
            Ports = options.Select(_ => FreePort()).ToArray();
            if (Ports.Length == 0)
            {
                return;
            }
            // Example: ports 40001 and 40002 with options "" and ":closed" give "40001"
            // "40002:closed"; inner double quotes are backslash-escaped so JSON bodies stay inside
            // one argument.
            var args = string.Join(" ", Ports.Select((port, i) => $"\"{port}{options[i].Replace("\"", "\\\"")}\""));
            // -u keeps python's stdout unbuffered, so request lines arrive as soon as they are
            // printed.
            process = Process.Start(new ProcessStartInfo("python3", $"-u \"{Path.Combine(Stubs, "devices.py")}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            var ready = new ManualResetEventSlim();
            process.OutputDataReceived += (s, e) =>
            {
                // Null Data marks the end of the output stream.
                if (e.Data == null) return;
                if (e.Data.StartsWith("listening")) ready.Set();
                else lines.Enqueue(e.Data);
            };
            process.BeginOutputReadLine();
            if (!ready.Wait(10000)) throw new TimeoutException("devices.py did not start");
        }

        public int[] Ports { get; }

        /// <summary>"METHOD PATH BODY" of each request to the port since the last call.</summary>
        public List<string> Take(int port, int waitMs = 300)
        {
            // Sleeps first so requests just sent have time to appear in the output.
            Thread.Sleep(waitMs);
            var taken = new List<string>();
            var rest = new List<string>();
            while (lines.TryDequeue(out var line))
            {
                // Example: for port 40001 the line "40001 GET /a " becomes "GET /a"; the trailing
                // space in the prefix keeps port 4000 from matching it.
                if (line.StartsWith(port + " ")) taken.Add(line.Substring(port.ToString().Length + 1).TrimEnd());
                else rest.Add(line);
            }
            // Lines for other ports are requeued for a later Take, behind any lines that arrived
            // during the drain.
            rest.ForEach(lines.Enqueue);
            return taken;
        }

        /// <summary>The paths of the GET requests to the port since the last call.</summary>
        public List<string> Paths(int port, int waitMs = 300)
        {
            return Take(port, waitMs).Select(l => l.Split(' ')[1]).ToList();
        }

        public void Dispose()
        {
            // Kill can throw if the process has already ended; that exception is swallowed.
            try { process?.Kill(); } catch { }
            process?.Dispose();
        }
    }
}
