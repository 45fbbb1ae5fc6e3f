/*
 * Drives GPIO pins through the sysfs files under a settable root, exporting a pin on first use.
 * Every path is built from the shared static systemRootPath, so SetSystemPath must run before the
 * other calls if the default "/" is not wanted. SetDirection, SetValue and GetValue each call Open
 * first, so callers need not export pins themselves.
 */
using System.IO;

namespace PiLib.Accessor
{
    /// <summary>
    /// GPIO方向
    /// </summary>
    public enum GpioDirection
    {
        In,
        Out
    }

    /// <summary>
    /// sysfs（{root}sys/class/gpio）経由のGPIOアクセス
    /// </summary>
    public static class PiGpioHelper
    {
        private static string systemRootPath = "/";
        private static readonly string modelFile = "/proc/device-tree/model";

        /// <summary>
        /// sysfsの基底フォルダを設定する（区切り文字で終わること）
        /// </summary>
        public static void SetSystemPath(string sysRoot)
        {
            systemRootPath = sysRoot;
        }

        private static string GpioPath(string name)
        {
            // With root "/" on Linux, GpioPath("export") gives /sys/class/gpio/export.
            return string.Format("{0}sys{1}class{1}gpio{1}{2}", systemRootPath, Path.DirectorySeparatorChar, name);
        }

        private static string PinPath(int pin, string name)
        {
            // Under the default root, PinPath(17, "value") gives /sys/class/gpio/gpio17/value.
            return GpioPath(string.Format("gpio{0}{1}{2}", pin, Path.DirectorySeparatorChar, name));
        }

        /// <summary>
        /// ピンをエクスポートする（済みなら何もしない）
        /// </summary>
        public static void Open(int pin)
        {
            // A pin counts as exported when its gpioN folder exists; otherwise its number is
            // written to the export file.
            if (!Directory.Exists(GpioPath("gpio" + pin)))
            {
                File.WriteAllText(GpioPath("export"), pin.ToString());
            }
        }

        /// <summary>
        /// ピンのエクスポートを解除する
        /// </summary>
        public static void Close(int pin)
        {
            File.WriteAllText(GpioPath("unexport"), pin.ToString());
        }

        public static void SetDirection(int pin, GpioDirection direction)
        {
            Open(pin);
            File.WriteAllText(PinPath(pin, "direction"), direction == GpioDirection.In ? "in" : "out");
        }

        public static void SetValue(int pin, int value)
        {
            Open(pin);
            File.WriteAllText(PinPath(pin, "value"), value.ToString());
        }

        /// <summary>
        /// valueファイルの1行目を読む
        /// </summary>
        public static int GetValue(int pin)
        {
            Open(pin);
            using (var reader = new StreamReader(PinPath(pin, "value")))
            {
                // The first line is trimmed and parsed, so "1" with a trailing newline reads as 1;
                // a non-numeric line throws FormatException.
                return int.Parse(reader.ReadLine().Trim());
            }
        }

        /// <summary>
        /// この機械がRaspberry Piか（設定した基底フォルダには依らない）
        /// </summary>
        public static bool IsRasberryPi()
        {
            try
            {
                return File.ReadAllText(modelFile).Contains("Raspberry Pi");
            }
            catch
            {
                return false;
            }
        }
    }
}
