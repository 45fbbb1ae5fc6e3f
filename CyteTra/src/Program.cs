/*
 * Program entry point. It prints the product version and exits on "-v", takes the config file path
 * from the first argument and an optional root path from the second, raises the thread pool's
 * minimum worker count, then blocks while StartUpApp runs on a pool thread.
 */
using PiLib.Accessor;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
namespace CyteTra
{
    class Program
    {
        private static int minThreadPool = 150;
        private static string sysRootPath = Path.DirectorySeparatorChar.ToString();
        static async Task<int> InternalMainAsync(ConfigFile configFiles)
        {
            var mainApp = new StartUpApp(sysRootPath);

            return await Task.Run(() => mainApp.StartUpMain(configFiles));
        }

        static void Main(string[] args)
        {
            try
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                // With no arguments the missing config file is reported below.
                if (args.Length > 0 && args[0].Equals("-v"))
                {
                    System.Console.WriteLine(fileVersionInfo.ProductVersion ?? "");
                    // Exits with code 0 before the startup banner is printed.
                    Environment.Exit(0);
                }
                System.Console.WriteLine("== " + Assembly.GetExecutingAssembly().GetName().Name + " Apication [" + fileVersionInfo.ProductVersion + "] started ==");
            }
            finally
            {
            }
            // 基底フォルダパス
            try
            {
                // With fewer than two arguments this throws IndexOutOfRangeException, which is
                // printed, and sysRootPath keeps the directory separator as its default root.
                sysRootPath = args[1]; // /かc:\
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e);
            }

            try
            {
                ThreadPool.GetMinThreads(out int workerThreads, out int completionPortThreads);
                // Only the worker minimum is raised, to 150, and the completion-port minimum is
                // passed back unchanged. A higher minimum lets the pool start threads at once for
                // macro tasks that block in Thread.Sleep, instead of adding them gradually.
                ThreadPool.SetMinThreads(minThreadPool, completionPortThreads);
                ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
                // Reads the minimums back so the printed values are the ones actually in effect.
                Console.WriteLine($"Set Worker:{workerThreads} Completion:{completionPortThreads}");

                // メインプロセス
                ConfigFile configFiles = ConfigFile.LoadConfigFile(args[0]);
                // Blocks until StartUpMain returns. An exception from here on is printed and ends
                // the process with exit code 1.
                InternalMainAsync(configFiles).Wait();
                
                Console.WriteLine("MainEnd.");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                Environment.ExitCode = 1;
            }
        }
    }
}
