/*
 * Shows two text lines through ACM1602NI_drv: the constructor falls back to emulator mode when the
 * I2C bus cannot be opened, StartUpMain takes the lines from the file if it exists, and DrawDisp
 * fits each line to 16 characters.
 */
using System;
using PiLib.Accessor;

namespace StartUpMessage {
	#region class

	internal class StartUpMessage {
		//constructor
		public StartUpMessage() {
			i2cFilename = "/dev/i2c-1";
			lines = new string[2] {"ｷﾄﾞｳﾁｭｳ         ", "                "};
			var mode = PiMode.Emulator;
			try {
				// If the bus cannot be opened the driver runs in Emulator mode with a null accessor.
				deviceAccessor = I2CDeviceAccessor.Open(i2cFilename);
				mode = PiMode.Drive_I2C;
			} catch {
				mode = PiMode.Emulator;
				deviceAccessor = null;
			}
			dispDrv = new ACM1602NI_drv(mode, ref deviceAccessor);
		}

		//private
		private readonly string i2cFilename;
		private ACM1602NI_drv dispDrv;
		private I2CDeviceAccessor deviceAccessor;
		private string[] lines;

		private void DrawDisp() {
			var line0 = "";
			try {
				// Pads to 16 characters and then cuts to 16: "abc" gains 13 spaces and a
				// 20-character line drops 4. A missing line, as in a one-line file, throws here
				// and becomes blanks.
				line0 = string.Format("{0,-16}", lines[0]).Substring(0,16);
			} catch {
				line0 = "                ";
			}
			var line1 = "";
			try {
				line1 = string.Format("{0,-16}", lines[1]).Substring(0,16);
			} catch {
				line1 = "                ";
			}
			var displayText = new DisplayText("aa", 0, line0, line1, "");
			dispDrv.DrawDisplay(displayText);
			dispDrv.RedrawDisplay();
		}

		public int StartUpMain(string configfile) {
			//read lines
			if (System.IO.File.Exists(configfile)) {
				var text = System.IO.File.ReadAllText(configfile);
				// Splits on any newline style, so an empty file gives a single empty line.
				lines = text.Split(new string[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.None);
			}
			//Draw display
			DrawDisp();
			return 0;
		}


	}
	#endregion
}
