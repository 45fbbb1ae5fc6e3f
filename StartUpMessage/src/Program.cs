/*
 * Passes the first argument, if any, to StartUpMessage as a config path and waits for it to draw
 * the display.
 */
using System;
using System.Threading.Tasks;

namespace StartUpMessage {

	internal class Program {
		private static async Task<int> InternalMainAsync(string configFileName) {
			var startUpMessage = new StartUpMessage();
			return startUpMessage.StartUpMain(configFileName);
		}

		private static void Main(string[] args) {
			// Without an argument the path stays empty, so the default lines are shown.
			var configfile = "";
			try {
				configfile = args[0];
			} catch { };
			try {
				InternalMainAsync(configfile).Wait();
				Console.WriteLine("StartUp...");
			}
			catch (Exception) {
			}
		}
	}
}
