/*
 * Loads the operation settings from an XML file, namely whether sensor macros run, the recovery
 * options and the retry count used when a device reports an exclusion-control error, and each
 * value keeps its default unless its element exists and parses.
 */
using System.Xml.Linq;

namespace CyteTra
{
    class Operation
    {
        private static string xmlOperationSetting = "OperationSetting";
        private static string xmlEnableSensor = "EnableSensor";
        private static string xmlEnableRecoveryAction = "EnableRecoveryAction";
        private static string xmlRecoveryTime = "RecoveryTime";
        private static string xmlRetryExclusionContorolError = "RetryExclusionContorolError";
        /// <summary>
        /// センサーの動作をするかどうか
        /// </summary>
        public bool isEnableSensor { get; private set; }
        /// <summary>
        /// 車差伝了時の動作をするかどうか
        /// </summary>
        public bool isEnableRecovery { get; private set; }
        /// <summary>
        /// 車差電時間[Sec]
        /// </summary>
        public int recoveryTime { get; private set; }
        /// <summary>
        /// Exclusion_controlエラー時のリトライ回数
        /// </summary>
        public int retryCount { get; private set; }
        /// <summary>
        /// Returns null if the file can't be loaded. A file without an OperationSetting root
        /// instead gives an Operation with every default, because the constructor catches each
        /// failed lookup on the null element.
        /// </summary>
        public static Operation LoadConfigFile(string filePath)
        {
            XDocument configFile;
            Operation Instance = null;

            try
            {
                configFile = XDocument.Load(filePath);

                XElement fileList = configFile.Element(xmlOperationSetting);
                Instance = new Operation(fileList);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.ToString());
            }

            return Instance;
        }

        /// <summary>
        /// Defaults are sensors on, recovery off, 60 s and 3 retries. Each lookup has its own try,
        /// so a missing or malformed element keeps only its own default; for example EnableSensor
        /// "yes" fails bool.Parse and leaves sensors on.
        /// </summary>
        public Operation(XElement fileList) : base()
        {
            isEnableSensor = true;
            isEnableRecovery = false;
            recoveryTime = 60;
            retryCount=3;    
            
            try
            {
                isEnableSensor = bool.Parse(fileList.Element(xmlEnableSensor).Value);
            }
            catch
            {
            }
            try
            {
                isEnableRecovery = bool.Parse(fileList.Element(xmlEnableRecoveryAction).Value);
            }
            catch
            {
            }
            try
            {
                recoveryTime = int.Parse(fileList.Element(xmlRecoveryTime).Value);
            }
            catch
            {
            }
            try
            {
                retryCount = int.Parse(fileList.Element(xmlRetryExclusionContorolError).Value);
            }
            catch
            {
            }
        }
    }
}
