/*
 * Keeps a newest-first list of device connection errors and stores it as an XML LogList file.
 * CreateLogList reads each Log element through the XElement constructor. AddLogList puts a new
 * entry at index 0, or refreshes the time of the newest entry when the same unit reports the same
 * error again. SaveLogFile writes the list back. AddLogList and SaveLogFile both cap the list at
 * MaxLogSize. The Message text is rebuilt from ErrorNo on each save and is not read back on load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace CyteTra
{
    /// <summary>
    /// デバイスエラーログ的なもの
    /// </summary>
    class ConnectionLog
    {
        /// <summary>
        /// Only DeviceBusy is named here. GetErrorMessage compares ErrorNo with its value 50, while
        /// the other error numbers are plain integers there.
        /// </summary>
        public enum ErrorType   {

            DeviceBusy = 50, //デバイスビジー
        }

        /// <summary>
        /// ログのリストのルート要素
        /// </summary>
        private static string xmlLogList = "LogList";
        /// <summary>
        /// ログの情報
        /// </summary>
        public static string xmlLog = "Log";
        /// <summary>
        /// ユニット番号
        /// </summary>
        private static string xmlUnitNo = "Unit";
        /// <summary>
        /// ユニット名
        /// </summary>
        private static string xmlUnitName = "Name";
        /// <summary>
        /// 通信エラー番号
        /// </summary>
        private static string xmlErrorNo = "ErrorNo";
        /// <summary>
        /// 発生日時
        /// </summary>
        private static string xmlDate = "Date";
        /// <summary>
        /// メッセージ
        /// </summary>
        private static string xmlMessage = "Message";

        /// <summary>
        /// Used by AddLogList, which trims the in-memory list to this length, and by SaveLogFile,
        /// which stops writing after this many entries.
        /// </summary>
        private static readonly int MaxLogSize = 100;

        /// <summary>
        /// ユニット番号
        /// </summary>
        public string UnitNo
        {
            get;
            private set;
        }
        /// <summary>
        /// Comes from the Name element or from AddLogList. A repeat of the same unit and error
        /// keeps the name of the first entry.
        /// </summary>
        public string UnitName
        {
            get;
            private set;
        }
        /// <summary>
        /// 通信エラー番号
        /// </summary>
        public int ErrorNo
        {
            get;
            private set;
        }
        /// <summary>
        /// 通信エラーの発生時間
        /// </summary>
        public DateTime OccurrenceTime
        {
            // The setter is public so AddLogList can move an existing entry's time forward when
            // the same error repeats, instead of adding an entry.
            get;
            set;
        }

        #region 通信エラーログファイル処理メソッド
        /// <summary>
        /// 通信エラーログファイル取得メソッド
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <returns>ログのリスト（失敗時は読込済みの分まで）</returns>
        public static List<ConnectionLog> CreateLogList(string filePath)
        {
            // If the file cannot be opened or has no LogList root, the load throws and this list
            // is returned empty. With no root, logInfos is null and the loop throws.
            List<ConnectionLog> resultList = new List<ConnectionLog>();
            try
            {
                // FileShare.ReadWrite lets the file be opened while another handle has it open for
                // writing, such as SaveLogFile. The stream is closed once the document is read.
                XDocument doc;
                using (FileStream fs = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite))
                {
                    doc = XDocument.Load(fs);
                }
                XElement logInfos = doc.Element(xmlLogList);

                foreach (XElement element in logInfos.Elements(xmlLog))
                {
                    // The XElement constructor catches its own parse errors, so a malformed Log
                    // element still yields an entry, filled only up to the field that failed.
                    ConnectionLog logInfo = new ConnectionLog(element);
                    resultList.Add(logInfo);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

            return resultList;
        }


        /// <summary>
        /// 通信エラーログから情報のXmlElementを生成するメソッド
        /// </summary>
        /// <param name="document">ドキュメント</param>
        /// <returns>XmlElement</returns>
        public XmlElement getXmlElement(XmlDocument document)
        {
            XmlElement element = document.CreateElement(xmlLog);

            XmlElement value = document.CreateElement(xmlUnitNo);
            element.AppendChild(value);
            XmlNode node = document.CreateNode(XmlNodeType.Text, "", "");
            node.Value = this.UnitNo;
            value.AppendChild(node);

            value = document.CreateElement(xmlUnitName);
            element.AppendChild(value);
            node = document.CreateNode(XmlNodeType.Text, "", "");
            node.Value = this.UnitName;
            value.AppendChild(node);

            value = document.CreateElement(xmlErrorNo);
            element.AppendChild(value);
            node = document.CreateNode(XmlNodeType.Text, "", "");
            node.Value = this.ErrorNo.ToString();
            value.AppendChild(node);

            value = document.CreateElement(xmlDate);
            element.AppendChild(value);
            node = document.CreateNode(XmlNodeType.Text, "", "");
            // DateTime.Parse in the XElement constructor reads this pattern back. Fractions of a
            // second are dropped on the round trip.
            node.Value = this.OccurrenceTime.ToString("yyyy/MM/dd HH:mm:ss");
            value.AppendChild(node);

            value = document.CreateElement(xmlMessage);
            element.AppendChild(value);
            node = document.CreateNode(XmlNodeType.Text, "", "");
            // Message is derived from ErrorNo each time the element is built, so entries loaded
            // from a file get their text again here.
            node.Value = GetErrorMessage();
            value.AppendChild(node);
            return element;
        }
        private string GetErrorMessage()
        {

            // Tests run top to bottom, so exact codes win over ranges. 50 means busy, 200 to 399
            // normal, 401 an authentication failure, and any other value of 200 or more abnormal.
            // For example, 404 gives the abnormal text with status 404. Unmatched values such as
            // 0, 7 or 100 leave the message empty.
            string errorMessage = "";
            if (ErrorNo == 1) errorMessage = "デバイス接続タイムアウト";
            else if (ErrorNo == 2) errorMessage = "デバイス接続失敗";
            else if (ErrorNo == 3) errorMessage = "DNSサーバー未設定";
            else if (ErrorNo == 4) errorMessage = "DNS名前解決失敗";
            else if (ErrorNo == 5) errorMessage = "DNSその他エラー";
            else if (ErrorNo == 6) errorMessage = "未登録";
            else if (ErrorNo == 8) errorMessage = "表示切り替え失敗";
            else if (ErrorNo == 9) errorMessage = "接続その他エラー";
            else if (ErrorNo == (int)ErrorType.DeviceBusy) 
                errorMessage = "デバイスビジー応答（HTTPステータス：200）";
            else if (ErrorNo >= 200 && ErrorNo < 400) errorMessage = "デバイス応答正常" +
                    $"（HTTP(S)ステータス：{ErrorNo}）";
            else if (ErrorNo == 401) errorMessage = "デバイス認証失敗" +
                    $"（HTTP(S)ステータス：{ErrorNo}）";
            else if (ErrorNo >= 200) errorMessage = "デバイス応答異常" +
                    $"（HTTP(S)ステータス：{ErrorNo}）";

            return errorMessage;
        }
        public static void AddLogList(ref List<ConnectionLog> log, int unit, string unitName, int errorNo)
        {
            try
            {

                // This throws ArgumentOutOfRangeException on an empty list, and the catch then
                // adds the first entry. When the newest entry has the same unit and error, only
                // its time is updated, so a run of identical failures shows as one entry.
                if (log[0].UnitNo == unit.ToString()
                    && log[0].ErrorNo == errorNo)
                {
                    log[0].OccurrenceTime = DateTime.Now;
                }
                else
                {
                    //0が新しいリーストにする
                    log.Insert(0, new ConnectionLog(unit, unitName, errorNo, DateTime.Now));
                }
                // Example: at 100 entries an insert makes 101, and RemoveRange(100, 1) drops the
                // last, oldest entry.
                if (log.Count > MaxLogSize)
                {
                    log.RemoveRange(MaxLogSize, log.Count - MaxLogSize);
                }
            }
            catch (Exception)
            {
                // Reached for an empty list, where the new entry becomes the only one, so no trim
                // is needed.
                log.Insert(0, new ConnectionLog(unit, unitName, errorNo, DateTime.Now));
                return;
            }
        }

        /// <summary>
        /// 通信エラーログファイル保存処理メソッド
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <param name="logs">ログ</param>
        public static void SaveLogFile(string filePath, ref List<ConnectionLog> logs)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.AppendChild(dec);
                //<LogList>を作る
                XmlElement rootElement = doc.CreateElement(xmlLogList);
                doc.AppendChild(rootElement);
                int logCount = 0;
                //全データ
                foreach (ConnectionLog log in logs)
                {
                    rootElement.AppendChild(log.getXmlElement(doc));
                    // Entries are written from index 0, so with 150 in memory only the 100 newest
                    // reach the file.
                    if (++logCount >= MaxLogSize)
                    {
                        break;
                    }
                }
                // The document is built in memory before the stream opens, so an error while
                // building leaves the old file as it was. FileMode.Create then replaces its
                // contents.
                using (FileStream fs = new FileStream(
                    filePath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.ReadWrite))
                {
                    doc.Save(fs);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        #endregion

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="logInfo">ログ情報</param>
        public ConnectionLog(XElement logInfo)
        {
            try
            {
                // Set first so that UnitName is an empty string, not null, when an earlier element
                // is missing or fails to parse and the catch returns early.
                this.UnitName = "";
                // Fields are read in this order, and the first failure leaves the rest at their
                // defaults. For example, a non-numeric ErrorNo leaves ErrorNo 0 and OccurrenceTime
                // at DateTime.MinValue.
                this.UnitNo = logInfo.Element(xmlUnitNo).Value;
                this.ErrorNo = int.Parse(logInfo.Element(xmlErrorNo).Value);
                this.OccurrenceTime = DateTime.Parse(logInfo.Element(xmlDate).Value);
                this.UnitName = logInfo.Element(xmlUnitName).Value;
            }
            catch
            {

                return;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="unit">ユニット番号</param>
        /// <param name="unitName">ユニット名</param>
        /// <param name="errorNo">通信エラー番号</param>
        /// <param name="date">発生日時</param>
        public ConnectionLog(int unit,string unitName, int errorNo, DateTime date)
        {
            // UnitNo is kept as text, which is what AddLogList compares with unit.ToString().
            this.UnitNo = unit.ToString();
            this.UnitName = unitName;
            this.ErrorNo = errorNo;
            this.OccurrenceTime = date;
        }
    }
}
