using System;
using System.Threading.Tasks;

namespace StartUpMessage {

	internal class Program {
		private static async Task<int> InternalMainAsync(string configFileName) {
			var stupmsg = new StartUpMessage();
			return stupmsg.StartUpMain(configFileName);
		}

		private static void Main(string[] args) {
			var configfile = "";
			try {
				// With no argument the index throws and the empty name is kept, so the default
				// lines are shown.
				configfile = args[0];
			} catch { };
			try {
				// Blocks until drawing finishes; any failure is swallowed so boot continues.
				var result = InternalMainAsync(configfile).Result;
				Console.WriteLine("StartUp...");
			}
			catch (Exception) {
			}
		}
	}
}
