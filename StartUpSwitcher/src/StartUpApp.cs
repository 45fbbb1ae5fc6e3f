/*
 * Boots the unit and picks which mode to run. The constructor opens the I2C bus or falls back to
 * emulation, creates the display first so errors can be shown, checks the product certificate,
 * then builds the joystick and key matrix. StartUpMain reads the key matrix once and compares it
 * with fixed patterns, or takes a FACTORY file on a USB stick, to choose a mode, then blocks in
 * that mode's Start. ExecCommand runs the external commands the modes need.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using PiLib.Accessor;

namespace StartUpSwitcher
{
    internal class StartUpApp
    {
        private readonly string i2cFilename = "/dev/i2c-1";
        /// <summary>
        /// Relative to each USB mount checked by isFactoryFileExists.
        /// </summary>
        private readonly string factoryFile = $"choystick{Path.DirectorySeparatorChar}FACTORY";

        private I2CDeviceAccessor deviceAccessor;
        private ACM1602NI_drv dispDrv;
        private Joystick adDevice;
        private KeyMatrix keyMap;
        private ProductInfo product;
        private bool FactoryFileFound = false;

        private const string LIBCRYPT = "libcrypt.so.1";
        [DllImport(LIBCRYPT)] private static extern string crypt(string phrase, string setting);

        /// <summary>
        /// Key matrix patterns of 20 entries each; SequenceEqual needs the read matrix to match one
        /// in length and order exactly.
        /// </summary>
        private static readonly List<int> factoryCheckMode = new List<int>() { 1, 1, 0, 1, 0, 1, 1, 1, 1, 1, 0, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        private static readonly List<int> initializeMode = new List<int>() { 0, 1, 1, 1, 1, 1, 0, 1, 0, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        private static readonly List<int> calibrationMode = new List<int>() { 0, 1, 1, 1, 1, 0, 1, 1, 0, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        private static readonly List<int> passwordResetMode = new List<int>() { 1, 1, 0, 1, 1, 0, 1, 1, 1, 1, 0, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        private static readonly List<int> adCheckMode = new List<int>() { 0, 0, 0, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        /// <summary>
        /// Static so other classes can read the system root through RootDir; each StartUpApp
        /// constructor overwrites it.
        /// </summary>
        private static string rootDir = null;

        public static string RootDir => rootDir;

        public delegate void EventMatrixDelegate(int events, int[] value);

        public StartUpApp(string sysRoot)
        {
            PiMode piMode = PiMode.Emulator;
            rootDir = sysRoot;

            try
            {
                // If i2c-1 opens, the unit drives the bus (Drive_I2C). On failure it falls back to Emulator
                // with a null accessor passed on to the display and joystick.
                deviceAccessor = I2CDeviceAccessor.Open(i2cFilename);

                piMode = PiMode.Drive_I2C;
            }
            catch
            {
                piMode = PiMode.Emulator;
                deviceAccessor = null;

                PiGpioHelper.SetSystemPath(sysRoot);
                Certification.SetSystemPath(sysRoot);
            }

            // Checked once here, so a stick inserted later does not change the mode chosen.
            FactoryFileFound = isFactoryFileExists(sysRoot);

            // Created before the certificate check so a failure can be reported on the display.
            dispDrv = new ACM1602NI_drv(piMode, ref deviceAccessor);

            // 証明書チェック
            try
            {
                product = ProductInfo.CreateProductInfo();
            }
            catch (Exception)
            {
                // 読み込み失敗、認証ファイルエラー表示
                var dispdt = new DisplayText("aa", 0, "ﾆﾝｼｮｳﾌｧｲﾙｴﾗｰ    ", "                ", "");
                dispDrv.DrawDisplay(dispdt);
                dispDrv.RedrawDisplay();

                var authCode = "";
                // Polls once a second with no time limit, so startup stays here until a non-empty
                // certify command is available.
                while (true)
                {
                    authCode = ProductInfo.getCertifyCommand();
                    if (authCode.Length != 0)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(1000);
                }

                // 再起動表示
                dispdt = new DisplayText("aa", 0, "ｻｲｷﾄﾞｳ          ", "                ", "");
                dispDrv.DrawDisplay(dispdt);
                dispDrv.RedrawDisplay();

                // 認証情報でコマンド実行
                ProductInfo.execCreateCertificationFile(authCode, false);
            }

            // Built after the certificate step with the same accessor, which is null in emulator
            // mode.
            adDevice = new Joystick(ref deviceAccessor);

            keyMap = new KeyMatrix();
        }

        private bool isFactoryFileExists(string sysRoot)
        {
            bool result = false;

            // Checks usb0 to usb7 and stops at the first hit; sysRoot is joined without a
            // separator, so with sysRoot "/" the first path is /media/usb0/choystick/FACTORY.
            for (int index = 0; index <= 7; index++)
            {
                if (File.Exists($"{sysRoot}media{Path.DirectorySeparatorChar}usb{index}{Path.DirectorySeparatorChar}{factoryFile}"))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Conditions are tried in order and the first match wins, so a FACTORY file forces
        /// MaintenanceMode whatever keys are held. The initializeMode pattern starts the
        /// factory-setting action and passwordResetMode starts ModeInitUser.
        /// </summary>
        public int StartUpMain(ConfigFile configFileName)
        {
            IMode startMode;
            var mode = keyMap.GetKeyMatrix();
            if (FactoryFileFound || mode.SequenceEqual(factoryCheckMode))
            {
                startMode = new MaintenanceMode(configFileName, ref keyMap, ref dispDrv, ref adDevice);
                Console.WriteLine("MaintenanceMode");
            }
            else if (mode.SequenceEqual(initializeMode))
            {
                startMode = new SpecialMode(configFileName, ref keyMap, ref dispDrv, ref adDevice, ref product, SpecialMode.ActionMode.ModeFactorySetting);
                Console.WriteLine("FactorySettingMode");
            }
            else if (mode.SequenceEqual(calibrationMode))
            {
                startMode = new SpecialMode(configFileName, ref keyMap, ref dispDrv, ref adDevice, ref product, SpecialMode.ActionMode.ModeCalibration);
                Console.WriteLine("CalibrationMode");
            }
            else if (mode.SequenceEqual(passwordResetMode))
            {
                startMode = new SpecialMode(configFileName, ref keyMap, ref dispDrv, ref adDevice, ref product, SpecialMode.ActionMode.ModeInitUser);
                Console.WriteLine("InitUserMode");
            }
            else if (mode.SequenceEqual(adCheckMode))
            {
                // AdCheckMode gets no config file, so calibration is loaded into the joystick here
                // before it starts.
                adDevice.LoadCalibration(configFileName.Calibration);

                startMode = new AdCheckMode(ref keyMap, ref dispDrv, ref adDevice);
                Console.WriteLine("AdCheckMode");
            }
            else
            {
                startMode = new NormalMode(configFileName, ref keyMap, ref dispDrv, ref adDevice, ref product);
                Console.WriteLine("NormalMode");
            }

            startMode.Start();

            // Always 0 once Start returns.
            return 0;
        }

        /// <summary>
        /// Starts cmd with arg directly (UseShellExecute off), waits at most ten seconds, then
        /// releases the process handle whether or not it exited; the exit code is never read.
        /// </summary>
        public static void ExecCommand(string cmd, string arg)
        {
            var p = new Process();
            p.StartInfo.FileName = cmd;
            p.StartInfo.Arguments = arg;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.Start();
            // The output is drained, so a command with much output never blocks on a full pipe,
            // and the stream is closed once the output ends.
            var output = p.StandardOutput;
            output.ReadToEndAsync().ContinueWith(reading => output.Dispose());
            p.WaitForExit(10000);
            p.Dispose();
        }
    }
}
