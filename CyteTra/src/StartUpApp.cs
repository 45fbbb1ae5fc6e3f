/*
 * Prepares the device at startup and then hands control to the normal operating mode. The
 * constructor tries to open the I2C bus; if that fails it points the GPIO and certification
 * helpers at sysRoot. It then records whether a factory marker file is on a USB drive and checks
 * the unit certification. On a failed check it waits for a USB drive with a certification script,
 * runs the script and exits. Finally it samples a push button to decide on a factory reset.
 * StartUpMain, called after construction, starts NormalMode with the accessor, which is null on
 * the fallback path.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PiLib.Accessor;

namespace CyteTra
{
    class StartUpApp
    {
        private PiLib.Accessor.I2CDeviceAccessor deviceAccessor = null;

        private bool FactoryFileFound = false;

        /// <summary>
        /// Output pin that blinks while the initialization button is held.
        /// </summary>
        public static readonly int errorLedPortNo = 19;

        private const string LIBCRYPT = "libcrypt.so.1";

        [DllImport(LIBCRYPT, EntryPoint = "crypt")]
        private static extern string crypt(string phrase, string setting);

        private readonly string i2cFilename = "/dev/i2c-1";
        /// <summary>
        /// Relative path, for example "ASCC100/FACTORY" on Linux, appended to each USB mount
        /// directory.
        /// </summary>
        private readonly string factoryFile = string.Format("ASCC100{0}FACTORY", Path.DirectorySeparatorChar);

        public delegate void EventMatrixDelegate(int events, int[] value);

        public StartUpApp(String sysRoot)
        {
            // An exception from the pin 26 setup also reaches the catch, which then replaces the
            // opened accessor with null.
            try
            {
                // AS-（CC）100 純正品
                deviceAccessor = PiLib.Accessor.I2CDeviceAccessor.Open(i2cFilename);

                int initializePortNo = 26;
                PiGpioHelper.SetDirection(initializePortNo, GpioDirection.Out);
                PiGpioHelper.SetValue(initializePortNo, 0);
            }
            catch
            {
                // CC 純正品 / PC搭載品
                deviceAccessor = null;
                // Paths are built as sysRoot followed by "media", so sysRoot must end with a
                // separator; "/" gives "/media/usb0/".
                PiGpioHelper.SetSystemPath(sysRoot);
                Certification.SetSystemPath(sysRoot);
            }

            //開発用フォルダがUSBデバイスに存在するか確認する。
            FactoryFileFound = isFactoryFileExists(sysRoot);

            // 認証のチェック
            string certificationPath = string.Format("ASCC100{0}certification.sh", Path.DirectorySeparatorChar);
            try
            {
                // Any exception from the check is handled the same way as a false result.
                if (Certification.isCertificationUnitSHA512("ASCC100_1") == false)
                {
                    throw new Exception("Certification Error");
                }
                Console.WriteLine("Pass Certification");
            }
            catch (Exception)
            {
                Console.WriteLine("Certification Error");
                string mediaPath = "";
                bool found = false;
                // Polls usb0 to usb7 once a second with no limit, so startup blocks until a drive
                // with the script appears.
                while (found == false)
                {
                    for (int num = 0; num <= 7; num++)
                    {
                        // With sysRoot "/" and num 2 this gives "/media/usb2/", and the script
                        // path becomes "/media/usb2/ASCC100/certification.sh".
                        mediaPath = string.Format("{0}media{1}usb{2}{3}", sysRoot, Path.DirectorySeparatorChar, num, Path.DirectorySeparatorChar);
                        if (File.Exists(mediaPath + certificationPath) == true)
                        {
                            found = true;
                            break;
                        }
                    }
                    Thread.Sleep(1000);
                }
                // The mount directory is passed to the script as its argument, and the process
                // exits with code 1 after ExecCommand returns.
                _ = ExecCommand("/bin/sh", mediaPath + certificationPath + " " + mediaPath);
                Environment.Exit(1);
            }

            //CCの起動時モードを確認する
            checkInitializationButton();
        }

        /// <summary>
        /// Returns true at the first of usb0 to usb7 that holds the factory file.
        /// </summary>
        private bool isFactoryFileExists(String sysRoot)
        {
            bool ret = false;
            for (int num = 0; num <= 7; num++)
            {
                string factoryPath = string.Format("{0}media{1}usb{2}{3}{4}", sysRoot, Path.DirectorySeparatorChar, num, Path.DirectorySeparatorChar, factoryFile);
                if (File.Exists(factoryPath) == true)
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        private void checkInitializationButton()
        {
            PiGpioHelper.SetDirection(errorLedPortNo, GpioDirection.Out);
            const int pushButtonPortNo = 9;
            PiGpioHelper.SetDirection(pushButtonPortNo, GpioDirection.In);
            // A reading of 0 at startup starts the hold check.
            if (PiGpioHelper.GetValue(pushButtonPortNo) == 0)
            {
                int count = 0;
                bool flag = false;
                // Each pass toggles the LED and sleeps 500 ms, so 60 passes cap the wait at 30
                // seconds.
                int waitMsecToggleLed = 500;
                int waitTimeoutCount;
                //タイムアウトの時間 500*60 = 30秒
                waitTimeoutCount = 60;
                do
                {
                    count++;
                    if (flag == true)
                    {
                        PiGpioHelper.SetValue(errorLedPortNo, 0);
                        flag = false;
                    }
                    else
                    {
                        PiGpioHelper.SetValue(errorLedPortNo, 1);
                        flag = true;
                    }
                    Thread.Sleep(waitMsecToggleLed);
                    if (count >= waitTimeoutCount)
                    {
                        Console.WriteLine("InitializeBtn over 30sec");
                        break;
                    }
                }
                while (PiGpioHelper.GetValue(pushButtonPortNo) == 0);

                PiGpioHelper.SetValue(errorLedPortNo, 0);
                // A release before the cap triggers the factory reset; a hold of the full 60
                // passes only logs and startup continues.
                if (count < waitTimeoutCount)
                {
                    // For example, a release after 7 passes prints "3.5sec": 7 / 2 = 3 and 7 % 2 *
                    // 5 = 5.
                    Console.WriteLine($"InitializeBtn for {count / 2}.{count % 2 * 5}sec");
                    ExecCommand("/bin/sh", "/opt/piLab/cmd/factorySetting.sh");
                    ExecCommand("/usr/bin/touch", "/opt/piLab/reboot.txt");
                    Environment.Exit(0);
                }
            }
        }

        public int StartUpMain( ConfigFile configFileName)
        {
            // deviceAccessor is passed by ref and may be null on the fallback path.
            IMode mode = new NormalMode(configFileName, ref deviceAccessor);

            Console.WriteLine("NormalMode");
            mode.Start();

            return 0;
        }
        /// <summary>
        /// On hardware that is not a Raspberry Pi the command is not run and an empty string is
        /// returned.
        /// </summary>
        public static string ExecCommand(string cmd, string args)
        {
            string output = "";
            if (PiGpioHelper.IsRasberryPi() == true)
            {
                Process process = new Process();
                process.StartInfo.FileName = cmd;
                process.StartInfo.Arguments = args;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                // Read while waiting, so a command with much output never blocks on a full pipe.
                var reading = process.StandardOutput.ReadToEndAsync();
                // Only standard output is captured; standard error is not redirected.
                process.WaitForExit(10 * 1000);
                output = reading.Result;
                process.StandardOutput.Dispose();
                process.Dispose();
            }
            return output;
        }



    }
}
