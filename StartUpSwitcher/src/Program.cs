/*
 * Prints the version, or prints only the version and exits with 0 when the first argument is -v.
 * It then takes an optional root path from the second argument, raises the minimum worker threads
 * to 100, loads the config named by the first argument and blocks until StartUpApp.StartUpMain
 * finishes on a pool thread. Any exception in that block is printed and sets exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace StartUpSwitcher
{
    class Program
    {
        static int minThreadPool = 100;     // スレッドプールの最低スレット数を設定
        static string sysRootPath = Path.DirectorySeparatorChar.ToString();

        static async Task<int> InternalMainAsync(ConfigFile configFiles)
        {
            var app = new StartUpApp(sysRootPath);
            return await Task.Run( ()=> app.StartUpMain(configFiles) );
        }

        static void Main(string[] args)
        {
            try {
                var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);

                // With no arguments the missing config file is reported below.
                if (args.Length > 0 && args[0].Equals("-v")) {
                    Console.WriteLine(versionInfo.ProductVersion??"");
                    Environment.Exit( 0);
                }

                Console.WriteLine( "== " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + " Apication [" + versionInfo.ProductVersion + "] started ==");
            }
            finally{}

            try {
                // This runs before StartUpApp is built; with fewer than two arguments the index
                // exception is swallowed and the root stays the bare separator.
                sysRootPath = args[1];  // for speecific test
            }
            catch {}

            try {

                // スレット数を設定する
                ThreadPool.GetMinThreads(out int _, out int worker);
                // Only the worker minimum changes; the completion-port minimum read above is
                // passed back unchanged.
                ThreadPool.SetMinThreads(minThreadPool, worker);
                ThreadPool.GetMinThreads(out int workerThreads, out int completionPortThreads);
                Console.WriteLine($"Set Worker:{workerThreads} Completion:{completionPortThreads}");

                var config = ConfigFile.LoadConfigFile(args[0]);
                InternalMainAsync(config).Wait();

                Console.WriteLine("MainEnd.");
            }
            catch (Exception e) {
                Console.WriteLine(e.ToString());
                Environment.ExitCode = 1;
            }
        }
    }
}
