/*
 * Reads an XML list of configuration file paths, rooted at FileList, into string properties.
 * LoadConfigFile parses the file, builds the object and records the path. It returns null, with
 * the error printed, if loading or any required entry fails. The constructor reads twelve required
 * entries first, then DeviceLog, Auxiliary and Custom00 as optional ones. Macro action is switched
 * on only when both the Auxiliary and Custom00 paths name existing files.
 */
using System;
using System.IO;
using System.Xml.Linq;
using StartUpSwitcher;

namespace StartUpSwitcher
{
    /// <summary>
    /// コンフィグファイル
    /// </summary>
    class ConfigFile
    {
        /// <summary>
        /// XML element names; each property below takes the text of the matching child of FileList,
        /// e.g. Interfaces comes from Network.
        /// </summary>
        private static string xmlConfigFileList = "FileList";
        private static string xmlCalibration = "Calibration";
        private static string xmlUnitSetting = "UnitSetting";
        private static string xmlCameraSetting = "CameraSetting";
        private static string xmlAileunSetting = "AileunSetting";
        private static string xmlInterlockSetting = "InterlockSetting";
        private static string xmlCameraCustom = "CameraCustom";
        private static string xmlCameraGroup = "CameraGroup";
        private static string xmlCameraLog = "CameraLog";
        private static string xmlDeviceLog = "DeviceLog";
        private static string xmlAileunLog = "AileunLog";
        private static string xmlNetwork = "Network";
        private static string xmlWebPort = "WebPort";
        private static string xmlSensitivity = "Sensitivity";
        private static string xmlAuxiliary = "Auxiliary";
        private static string xmlCustom00 = "Custom00";


        public string ConfigFilePath { get; private set; }
        public string Calibration { get; private set; }
        public string UnitSetting { get; private set; }
        public string CameraSetting { get; private set; }
        public string AileunSetting { get; private set; }
        public string InterlockSetting { get; private set; }
        public string CameraCustom { get; private set; }
        public string CameraGroup { get; private set; }
        public string CameraLog { get; private set; }
        public string DeviceLog { get; private set; }
        public string AileunLog { get; private set; }
        public string Interfaces { get; private set; }
        public string WebPort { get; private set; }
        public string Sensitivity { get; private set; }
        public string AuxDevice { get; private set; }
        public string C00Macro { get; private set; }
        /// <summary>
        /// True only when the optional block below read all three entries and both macro-related
        /// files exist.
        /// </summary>
        public bool isC00MacroAction { get; private set; }

        /// <summary>
        /// コンフィグファイルリストを読込み
        /// </summary>
        /// <param name="filePath">リストファイル</param>
        /// <returns></returns>
        public static ConfigFile LoadConfigFile(string filePath)
        {
            // Stays null if anything below throws, so callers must check the result before use.
            ConfigFile ccf = null;
            try
            {
                // Throws if the file is missing or not well-formed XML; a missing FileList root
                // gives null here, and the constructor then throws on its first access.
                XDocument doc = XDocument.Load(filePath);
                XElement file = doc.Element(xmlConfigFileList);
                ccf = new ConfigFile(file);
                // Set after construction because the constructor only receives the parsed element,
                // not the path.
                ccf.ConfigFilePath = filePath;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            return ccf;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="fileList">コンフィグファイルリストの構造</param>
        public ConfigFile(XElement fileList)
        {
            isC00MacroAction = false;
            // Entries are read in order and the first missing one throws, so the loader gives
            // null instead of a half-filled list.
            try
            {
                Calibration = fileList.Element(xmlCalibration).Value;
                UnitSetting = fileList.Element(xmlUnitSetting).Value;
                CameraSetting = fileList.Element(xmlCameraSetting).Value;
                AileunSetting = fileList.Element(xmlAileunSetting).Value;
                InterlockSetting = fileList.Element(xmlInterlockSetting).Value;
                CameraCustom = fileList.Element(xmlCameraCustom).Value;
                CameraGroup = fileList.Element(xmlCameraGroup).Value;
                CameraLog = fileList.Element(xmlCameraLog).Value;
                AileunLog = fileList.Element(xmlAileunLog).Value;
                Interfaces = fileList.Element(xmlNetwork).Value;
                WebPort = fileList.Element(xmlWebPort).Value;
                Sensitivity = fileList.Element(xmlSensitivity).Value;
            }
            catch (Exception)
            {
                throw;
            }
            // Optional entries: a missing element throws NullReferenceException here, which the
            // catch turns into disabled macro action. Entries read before the failure keep their
            // values; later ones stay null.
            try
            {
                DeviceLog = fileList.Element(xmlDeviceLog).Value;
                AuxDevice = fileList.Element(xmlAuxiliary).Value;
                C00Macro = fileList.Element(xmlCustom00).Value;
                // Both paths are checked on disk, relative ones against the current directory.
                if (File.Exists(AuxDevice) && File.Exists(C00Macro))
                {
                    isC00MacroAction = true;
                    // デバック用
                    Console.WriteLine("Read C00 MacroFile.");
                    Console.WriteLine("Enable Macro Action");
                }
                else
                {
                    Console.WriteLine("Not Found C00 MacroFile.");
                    // Thrown only to reach the catch below, so every failed case prints the same
                    // disable message and isC00MacroAction stays false.
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Disable Macro Action");
            }
        }
    }
}
