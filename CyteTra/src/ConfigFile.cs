using System;
using System.Xml.Linq;

namespace CyteTra
{
    /// <summary>
    /// ファイルパスリストファイル
    /// </summary>
    class ConfigFile
    {
        /// <summary>
        /// These are the element names looked up under the FileList root. The Interfaces property
        /// is read from the "Network" element, not from one named "Interfaces".
        /// </summary>
        private static string xmlConfigFileList = "FileList";
        private static string xmlOperationSetting = "OperationSetting";
        private static string xmlDeviceSetting = "DeviceSetting";
        private static string xmlSensorSetting = "SensorSetting";
        private static string xmlDeviceLog = "DeviceLog";
        private static string xmlSensorsLog = "SensorsLog";
        private static string xmlNetwork = "Network";
        private static string xmlWebPort = "WebPort";
        #region ファイルパスリスト取得メソッド

        /// <summary>
        /// ファイルパスリストファイル読込メソッド
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <returns>読込結果（失敗時はnull）</returns>
        public static ConfigFile LoadConfigFile(string filePath)
        {
            // Stays null when the file cannot be read or parsed, and null is what the caller gets
            // in that case.
            ConfigFile config = null;

            try
            {
                XDocument doc = XDocument.Load(filePath);
                // If there is no FileList root, this is null. The constructor then throws on the
                // first lookup, and null is returned.
                XElement elements = doc.Element(xmlConfigFileList);
                config = new ConfigFile(elements);
                config.ConfigFilePath = filePath;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            return config;
        }
        #endregion

        #region プロパティ

        /// <summary>
        /// ファイルパスリストファイルのファイルパス
        /// </summary>
        public string ConfigFilePath
        {
            get;
            private set;
        }
        /// <summary>
        /// 動作設定ファイルのファイルパス
        /// </summary>
        public string OperationSetting
        {
            get;
            private set;
        }
        /// <summary>
        /// デバイス設定ファイルのファイルパス
        /// </summary>
        public string DeviceSetting
        {
            get;
            private set;
        }
        public string SensorSetting
        {
            get;
            private set;
        }
        /// <summary>
        /// デバイスログファイルのファイルパス
        /// </summary>
        public string DeviceLog
        {
            get;
            private set;
        }

        /// <summary>
        /// センサーログファイルのファイルパス
        /// </summary>
        public string SensorsLog
        {
            get;
            private set;
        }
        /// <summary>
        /// ネットワーク設定ファイルのファイルパス
        /// </summary>
        public string Interfaces
        {
            get;
            private set;
        }
        /// <summary>
        /// Webポート設定ファイルのファイルパス
        /// </summary>
        public string WebPort
        {
            get;
            private set;
        }
        #endregion

        /// <summary>
        /// コンストラクタ
        /// ファイルパスリストファイルを取得する
        /// </summary>
        /// <param name="fileList">ファイルパスリストファイル</param>
        public ConfigFile(XElement fileList)
        {
            // The elements are read in this order. A missing element throws, so the loader gives
            // null instead of a half-filled list.
            try
            {
                this.OperationSetting = fileList.Element(xmlOperationSetting).Value;

                this.DeviceSetting = fileList.Element(xmlDeviceSetting).Value;
                this.SensorSetting = fileList.Element(xmlSensorSetting).Value;



                this.DeviceLog = fileList.Element(xmlDeviceLog).Value;
                this.SensorsLog = fileList.Element(xmlSensorsLog).Value;

                // The Interfaces property takes its value from the "Network" element.
                this.Interfaces = fileList.Element(xmlNetwork).Value;
                this.WebPort = fileList.Element(xmlWebPort).Value;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }


}
