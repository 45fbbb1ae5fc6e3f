/*
 * Keeps a newest-first list of connection errors and moves it to and from an XML file rooted at
 * LogList. CreateLogList reads every Log element into an entry and returns an empty list when the
 * file cannot be read. AddLogList puts a new error at the head, merging a repeat of the head entry
 * and trimming the list to 100. SaveLogFile rewrites the whole file from the list. It attaches to
 * each entry a message built from its error number and the given unit name.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml;
using StartUpSwitcher;
using System.IO;
using CameraController;

namespace StartUpSwitcher
{
    /// <summary>
    /// 接続ログの読込み・書出し
    /// </summary>
    class ConnectionLog
    {
        private static string xmlLogList = "LogList";
        public static string xmlLog = "Log";
        private static string xmlUnitNo = "Unit";
        private static string xmlErrorNo = "ErrorNo";
        private static string xmlDate = "Date";
        private static string xmlMessage = "Message";


        /// <summary>
        /// Upper bound on entries kept in memory by AddLogList and written by SaveLogFile.
        /// </summary>
        private static readonly int MaxLogSize = 100;
        /// <summary>
        /// Error numbers AddLogList drops without recording.
        /// </summary>
        private static readonly int[] noRecodeError = { (int)ConnectionException.ErrorType.UnnecessaryCommand };

        public string UnitNo { get; private set; }
        public int ErrorNo { get; private set; }
        /// <summary>
        /// Settable so AddLogList can refresh the time of a repeated head entry instead of adding a
        /// duplicate.
        /// </summary>
        public DateTime OccurrenceTime { get; set; }

        /// <summary>
        /// ログファイルからログリストを作成、ログがない場合はNewを返す
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static List<ConnectionLog> CreateLogList(string filePath)
        {
            // Returned even on failure, holding whatever entries were parsed before the error.
            List<ConnectionLog> logList = new List<ConnectionLog>();
            try
            {
                // FileShare.ReadWrite lets the file be read while another stream has it open for
                // writing. The stream is closed once the document is read.
                XDocument doc;
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    doc = XDocument.Load(fs);
                }
                XElement file = doc.Element(xmlLogList);
                foreach (XElement log in file.Elements(xmlLog))
                {
                    ConnectionLog logLine = new ConnectionLog(log);
                    logList.Add(logLine);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            return logList;
        }

        // エラーログのログリストへの追加
        public static void AddLogList(ref List<ConnectionLog> log, int unit, int errorNo)
        {
            try
            {
                // Checked first so a dropped error never refreshes the head entry's time.
                foreach (int rec in noRecodeError)
                {
                    if (rec == errorNo)
                    {
                        return;
                    }
                }
                // Only the head entry is compared, so a repeat merges only when nothing else was
                // logged in between. Example: the head is unit "3", error 2; adding (3, 2) updates
                // its time, while (3, 1) or (4, 2) inserts a new head. On an empty list log[0]
                // throws, and the catch below inserts the entry.
                if (log[0].UnitNo == unit.ToString() && log[0].ErrorNo == errorNo)
                {
                    log[0].OccurrenceTime = DateTime.Now;
                }
                else
                {
                    log.Insert(0, new ConnectionLog(unit, errorNo, DateTime.Now));
                }
                // Drops the oldest tail; e.g. 101 entries gives RemoveRange(100, 1), leaving 100.
                if (log.Count > MaxLogSize)
                {
                    log.RemoveRange(MaxLogSize, log.Count - MaxLogSize);
                }
            }
            catch (Exception)
            {
                // Reached e.g. when the list is empty; the entry is added without the duplicate
                // check or the trim.
                log.Insert(0, new ConnectionLog(unit, errorNo, DateTime.Now));
            }
        }


        /// <summary>
        /// エラーメッセージの取得
        /// </summary>
        /// <returns></returns>
        private string GetErrorMessage(string unitName)
        {
            // Numbers without a case, such as 0, 7 or 10 to 199, give an empty message.
            string errorMessage = "";
            if (ErrorNo == 1)
            {
                errorMessage = unitName + "接続タイムアウト";
            }
            else if (ErrorNo == 2)
            {
                errorMessage = unitName + "接続失敗";
            }
            else if (ErrorNo == 3)
            {
                errorMessage = "DNSサーバー未設定";
            }
            else if (ErrorNo == 4)
            {
                errorMessage = "DNS名前解決失敗";
            }
            else if (ErrorNo == 5)
            {
                errorMessage = "DNSその他エラー";
            }
            else if (ErrorNo == 6)
            {
                errorMessage = unitName + "未登録";
            }
            else if (ErrorNo == 8)
            {
                errorMessage = unitName + "表示切り替え失敗";
            }
            else if (ErrorNo == 9)
            {
                errorMessage = unitName + "接続その他エラー";
            }
            else if (ErrorNo >= 200)
            {
                if (ErrorNo >= 200 && ErrorNo < 400)
                {
                    errorMessage = unitName + "応答正常（HTTPステータス：" + ErrorNo + "）";
                }
                else if (ErrorNo == 401)
                {
                    errorMessage = unitName + "認証失敗（HTTPステータス：" + ErrorNo + "）";
                }
                else
                {
                    errorMessage = unitName + "応答異常（HTTPステータス：" + ErrorNo + "）";
                }
            }
            return errorMessage;
        }

        /// <summary>
        /// ログ1件分のXMLを作成
        /// </summary>
        /// <returns></returns>
        public XmlElement getXmlElement(XmlDocument document, string unitName)
        {
            // Writes Unit, ErrorNo, Date and Message children; CreateLogList reads back Unit,
            // ErrorNo and Date but not Message.
            XmlElement log = document.CreateElement(xmlLog);

            XmlElement unit = document.CreateElement(xmlUnitNo);
            log.AppendChild(unit);
            XmlNode unitNumber = document.CreateNode(System.Xml.XmlNodeType.Text, "", "");
            unitNumber.Value = UnitNo;
            unit.AppendChild(unitNumber);

            XmlElement error = document.CreateElement(xmlErrorNo);
            log.AppendChild(error);
            XmlNode errorNumber = document.CreateNode(System.Xml.XmlNodeType.Text, "", "");
            errorNumber.Value = ErrorNo.ToString();
            error.AppendChild(errorNumber);

            XmlElement date = document.CreateElement(xmlDate);
            log.AppendChild(date);
            XmlNode dateTime = document.CreateNode(System.Xml.XmlNodeType.Text, "", "");
            dateTime.Value = OccurrenceTime.ToString("yyyy/MM/dd HH:mm:ss");
            date.AppendChild(dateTime);

            XmlElement message = document.CreateElement(xmlMessage);
            log.AppendChild(message);
            XmlNode messageText = document.CreateNode(System.Xml.XmlNodeType.Text, "", "");
            messageText.Value = GetErrorMessage(unitName);
            message.AppendChild(messageText);

            return log;
        }

        /// <summary>
        /// ログリストをログファイルへ書出し
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="logs"></param>
        public static void SaveLogFile(string filePath, ref List<ConnectionLog> logs, string unitName)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                XmlDeclaration dec = document.CreateXmlDeclaration("1.0", "UTF-8", null);
                document.AppendChild(dec);
                XmlElement logList = document.CreateElement(xmlLogList);
                document.AppendChild(logList);
                // Caps output at MaxLogSize entries, taken from the head of the list.
                int count = 0;
                foreach (ConnectionLog log in logs)
                {
                    logList.AppendChild(log.getXmlElement(document, unitName));
                    count++;
                    if (count >= MaxLogSize)
                    {
                        break;
                    }
                }
                // FileMode.Create replaces any existing file, so entries not in the list are gone;
                // FileShare.ReadWrite lets other streams read the file meanwhile.
                using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    document.Save(fs);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }


        /// <summary>
        /// ログ1件分の構造から作成
        /// </summary>
        /// <param name="logInfo">ログ1件分の構造</param>
        public ConnectionLog(XElement logInfo)
        {
            // A missing element or unparsable value stops the reads, so later fields keep their
            // defaults: UnitNo null, ErrorNo 0, OccurrenceTime DateTime.MinValue. CreateLogList
            // still adds the entry.
            try
            {
                UnitNo = logInfo.Element(xmlUnitNo).Value;
                ErrorNo = int.Parse(logInfo.Element(xmlErrorNo).Value);
                OccurrenceTime = DateTime.Parse(logInfo.Element(xmlDate).Value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 直接指定で生成
        /// </summary>
        /// <param name="unit">カメラ番号</param>
        /// <param name="errorNo">エラーNo</param>
        public ConnectionLog(int unit, int errorNo, DateTime date)
        {
            // The unit number is stored as text, the same form as entries read from XML, so
            // AddLogList can compare them directly.
            UnitNo = unit.ToString();
            ErrorNo = errorNo;
            OccurrenceTime = date;
        }


    }
}
