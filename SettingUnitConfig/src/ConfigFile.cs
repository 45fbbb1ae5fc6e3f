/*
 * Reads an XML list file whose FileList root holds one child element per entry, and keeps each
 * child's text as a string property. LoadConfigFile loads the document and hands the root to the
 * constructor, which fills all eleven properties in a fixed order. Any load or lookup failure ends
 * with the loader printing the exception and returning null, so a caller gets either a fully
 * filled object or null.
 */
using System;
using System.Xml.Linq;
using System.Xml.XPath;

namespace SettingUnitConfig
{
    /// <summary>
    /// 資源に存在する設定ファイル一覧
    /// </summary>
    class ConfigFile
    {
        /// <summary>
        /// 資源一覧ファイルから取得ファイル一覧情報を呼び出す
        /// </summary>
        /// <param name="filePath">資源一覧ファイルのファイルパス</param>
        /// <returns>取得ファイル名一覧</returns>
        public static ConfigFile LoadConfigFile(string filePath)
        {
            ConfigFile answer = null;
            try
            {
                // Element returns null when the root is not named FileList; the constructor then
                // throws on its first lookup, and the catch below returns null.
                var list = XDocument.Load(filePath).Element(xmlConfigFileList);
                answer = new ConfigFile(list);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            return answer;
        }

        /// <summary>
        /// These are the element names looked up in the list file; each property is read from the
        /// child of the same name, except Interfaces, which comes from Network.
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
        private static string xmlAileunLog = "AileunLog";
        private static string xmlNetwork = "Network";
        private static string xmlWebPort= "WebPort";

        public ConfigFile(XElement fileList)
        {
            try
            {
                // Each lookup throws NullReferenceException when its child is missing, so no
                // property after the missing entry is set.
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
            }
            catch(Exception)
            {
                // A missing entry makes the loader give null, not a half-filled list.
                throw;
            }
        }

        /// <summary>
        /// Setters are private, so values change only in the constructor.
        /// </summary>
        public string Calibration { get; private set; }
        public string UnitSetting { get; private set; }
        public string CameraSetting { get; private set; }
        public string AileunSetting { get; private set; }
        public string InterlockSetting { get; private set; }
        public string CameraCustom { get; private set; }
        public string CameraGroup { get; private set; }
        public string CameraLog { get; private set; }
        public string AileunLog { get; private set; }
        public string Interfaces { get; private set; }
        public string WebPort { get; private set; }
    }
}
