/*
 * Keeps a newest-first list of port events and stores it as an XML LogList file. AddLogList
 * inserts each event at index 0 and trims the list to MaxLogSize. SaveLogFile writes at most that
 * many entries, newest first, and CreateLogList reads them back through the XElement constructor.
 * The message text is built once from the unit number and event type when an event is created.
 * After that it is saved and loaded as stored text.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace CyteTra
{
    /// <summary>
    /// Each instance is one event entry, and the static methods manage the list and its file.
    /// </summary>
    class EventLog
    {
        /// <summary>
        /// イベントの種類。
        /// </summary>
        public enum EventType
        {
            /// <summary>
            /// イベントなし
            /// </summary>
            NoEvent = 0,
            /// <summary>
            /// 入力（オープン）
            /// </summary>
            InputPortRisingEdge = 1,
            /// <summary>
            /// 入力（クローズ）
            /// </summary>
            InputPortFallingEdge = 2,
            /// <summary>
            /// Out Port State OFF
            /// </summary>
            OutputPortOpen = 3,
            /// <summary>
            /// Out Port State ON
            /// </summary>
            OutputPortClose = 4,


            /// <summary>
            /// OtherEvent and NoEvent have no case of their own in GetErrorMessage, so both get the
            /// catch-all text.
            /// </summary>
            OtherEvent = 10000,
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
        /// ポート番号
        /// </summary>
        private static string xmlUnitNo = "Unit";
        /// <summary>
        /// イベント名
        /// </summary>
        private static string xmlEventName = "Name";
        /// <summary>
        /// 発生日時
        /// </summary>
        private static string xmlDate = "Date";
        /// <summary>
        /// メッセージ
        /// </summary>
        private static string xmlMessage = "Message";

        /// <summary>
        /// 保持するログ数
        /// </summary>
        private static readonly int MaxLogSize = 100;
        /// <summary>
        /// ポート番号
        /// </summary>
        public int UnitNo
        {
            get;
            private set;
        }
        /// <summary>
        /// イベントの種類
        /// </summary>
        public EventType EventName
        {
            get;
            private set;
        }
        /// <summary>
        /// ログ発生時間
        /// </summary>
        public DateTime OccurrenceTime
        {
            get;
            set;
        }
        /// <summary>
        /// メッセージ
        /// </summary>
        public string Message
        {
            get;
            private set;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="logInfo">ログ情報</param>
        public EventLog(XElement logInfo)
        {
            try
            {

                // Fields are read in order, and the catch returns on the first failure. The rest
                // keep their defaults: UnitNo 0, NoEvent, DateTime.MinValue and a null Message.
                this.UnitNo = int.Parse(logInfo.Element(xmlUnitNo).Value);
                // Name holds the member name written by EventName.ToString(), such as
                // InputPortRisingEdge. Enum.Parse also accepts a numeric string such as 3.
                this.EventName = (EventType)Enum.Parse(typeof(EventType), logInfo.Element(xmlEventName).Value);
                this.OccurrenceTime = DateTime.Parse(logInfo.Element(xmlDate).Value);
                // Message is taken from the file as stored, not rebuilt from the event type.
                this.Message = logInfo.Element(xmlMessage).Value;
            }
            catch
            {

                return;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="port">ポート番号</param>
        /// <param name="eventType">イベントの種類</param>
        /// <param name="date">発生日時</param>
        public EventLog(

            int port,
            EventType eventType,
            DateTime date)
        {
            this.UnitNo = port;
            this.EventName = eventType;
            this.OccurrenceTime = date;
            // Called after UnitNo and EventName are set, because the message is built from both.
            this.Message = GetErrorMessage();
        }

        #region イベントログファイル処理メソッド
        /// <summary>
        /// ログファイル取得メソッド
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <returns>ログのリスト（失敗時は読込済みの分まで）</returns>
        public static List<EventLog> CreateLogList(string filePath)
        {
            List<EventLog> resultList = new List<EventLog>();
            try
            {
                // FileShare.ReadWrite lets the file be read while another writer has it open. The
                // stream is closed once the document is read.
                XDocument doc;
                using (System.IO.FileStream fs = new System.IO.FileStream(
                    filePath,
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.Read,
                    System.IO.FileShare.ReadWrite))
                {
                    doc = XDocument.Load(fs);
                }
                // With no LogList root this is null, the loop throws, and the catch returns an
                // empty list.
                XElement logInfos = doc.Element(xmlLogList);

                foreach (XElement element in logInfos.Elements(xmlLog))
                {
                    // Parse errors are caught inside the constructor, so every Log element yields
                    // an entry, possibly only partly filled.
                    EventLog logInfo = new EventLog(element);
                    resultList.Add(logInfo);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

            return resultList;
        }

        public static void AddLogList(ref List<EventLog> log, int port, EventLog.EventType eventType)
        {
            try
            {

                //0が新しいリーストにする
                log.Insert(0, new EventLog(port, eventType, DateTime.Now));
                // Each call adds one entry, even for the same port and type as the newest.
                // Example: at 100 entries an insert makes 101, and RemoveRange(100, 1) drops the
                // oldest.
                if (log.Count > MaxLogSize)
                {
                    log.RemoveRange(MaxLogSize, log.Count - MaxLogSize);
                }
            }
            catch (Exception)
            {
                log.Insert(0, new EventLog(port, eventType, DateTime.Now));
                return;
            }
        }
        private string GetErrorMessage()
        {
            // D2 pads the unit to two digits. UnitNo 3 with InputPortRisingEdge gives
            // センサー03入力（オープン）, and 12 with OutputPortClose gives センサー12出力（オン）.
            string errorMessage = $"センサー{UnitNo:D2}";
            switch (EventName)
            {
                case EventType.InputPortFallingEdge:
                    errorMessage += "入力（クローズ）";
                    break;
                case EventType.InputPortRisingEdge:
                    errorMessage += "入力（オープン）";
                    break;
                case EventType.OutputPortOpen:
                    errorMessage += "出力（オフ）";
                    break;
                case EventType.OutputPortClose:
                    errorMessage += "出力（オン）";
                    break;
                // Covers NoEvent, OtherEvent and any value the enum does not define.
                default:
                    errorMessage += "その他イベント発生";
                    break;


            }
            return errorMessage;

        }
        /// <summary>
        /// イベントログから情報のXmlElementを生成するメソッド
        /// </summary>
        /// <param name="document">ドキュメント</param>
        /// <returns>XmlElement</returns>
        public XmlElement getXmlElement(XmlDocument document)
        {
            XmlElement element = document.CreateElement(xmlLog);

            XmlElement value = document.CreateElement(xmlUnitNo);
            element.AppendChild(value);
            XmlNode node = document.CreateNode(XmlNodeType.Text, "", "");
            node.Value = this.UnitNo.ToString();
            value.AppendChild(node);

            value = document.CreateElement(xmlEventName);
            element.AppendChild(value);
            node = document.CreateNode(XmlNodeType.Text, "", "");
            // Written as the member name so the XElement constructor can turn it back into an
            // EventType with Enum.Parse.
            node.Value = this.EventName.ToString();
            value.AppendChild(node);

            value = document.CreateElement(xmlDate);
            element.AppendChild(value);
            node = document.CreateNode(XmlNodeType.Text, "", "");
            // DateTime.Parse in the XElement constructor reads this back, and fractions of a
            // second are not kept.
            node.Value = this.OccurrenceTime.ToString("yyyy/MM/dd HH:mm:ss");
            value.AppendChild(node);

            value = document.CreateElement(xmlMessage);
            element.AppendChild(value);
            node = document.CreateNode(XmlNodeType.Text, "", "");
            node.Value = this.Message;
            value.AppendChild(node);
            return element;
        }

        /// <summary>
        /// イベントログファイル保存処理メソッド
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <param name="logs">ログ</param>
        public static void SaveLogFile(string filePath, ref List<EventLog> logs)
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
                foreach (EventLog log in logs)
                {
                    rootElement.AppendChild(log.getXmlElement(doc));
                    // Counts from index 0, so only the MaxLogSize newest entries are written. For
                    // example, 120 in memory gives 100 in the file.
                    if (++logCount >= MaxLogSize)
                    {
                        break;
                    }
                }
                // The document is complete before the file opens, and FileMode.Create then
                // replaces the old contents. FileShare.ReadWrite lets CreateLogList open the file
                // for reading while this stream is open.
                using (System.IO.FileStream fs = new System.IO.FileStream(
                                filePath,
                                System.IO.FileMode.Create,
                                System.IO.FileAccess.Write,
                                System.IO.FileShare.ReadWrite))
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
    }
}
