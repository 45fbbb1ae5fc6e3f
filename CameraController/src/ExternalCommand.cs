/*
 * Loads up to a given number of command entries (URL, user, password, id) from an XML file into a
 * dictionary keyed "1", "2", and so on, can write an entry back as XML, and runs an entry's URL as
 * a blocking GET through ExecHttpCommand. Missing or unreadable entries are padded with empty
 * ones, and IsEnable tells them apart by their empty URL.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Xml.Linq;

namespace CameraController
{
    public class ExternalCommand
    {
        public int UnitId { get; private set; }
        public string CmdURL { get; private set; }

        public string UserID { get; private set; }
        public string Password { get; private set; }
        public string ModelName { get; private set; }

        /// <summary>
        /// Keys are positions as strings, not the id attribute. Example with Count 4 and two
        /// ExtCommand elements: "1" and "2" are parsed and "3" and "4" are empty. Elements past
        /// Count are ignored, and Count 0 or less gives an empty dictionary. If loading throws,
        /// entries added so far stay and the rest are padded up to Count.
        /// </summary>
        public static Dictionary<string, ExternalCommand> CreateExtCommandDictionary(string filePath, int Count)
        {
            int numExtCommands = 0;
            Dictionary<string, ExternalCommand> extCmdDict = new Dictionary<string, ExternalCommand>();
            try
            {
                IEnumerable<XElement> extCommandsEle = XDocument.Load(filePath).Element(xmlExtCommandList).Elements(xmlExtCommand);
                foreach (XElement extCmdEle in extCommandsEle)
                {
                    numExtCommands++;
                    if (numExtCommands > Count)
                    {
                        break;
                    }
                    ExternalCommand extCmd = new ExternalCommand(extCmdEle);
                    extCmdDict.Add(numExtCommands.ToString(), extCmd);
                }

                while (numExtCommands < Count)
                {
                    numExtCommands++;
                    ExternalCommand extCmd = new ExternalCommand("", "", "");
                    extCmdDict.Add(numExtCommands.ToString(), extCmd);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                while (numExtCommands < Count)
                {
                    numExtCommands++;
                    ExternalCommand extCmd = new ExternalCommand("", "", "");
                    extCmdDict.Add(numExtCommands.ToString(), extCmd);
                }
            }
            return extCmdDict;
        }

        public ExternalCommand(String url, String id, String pass)
        {
            this.CmdURL = url;
            this.UserID = id;
            this.Password = pass;
            this.ModelName = "";
        }

        /// <summary>
        /// Fields are set to "" first, so reading stops at the first missing element or bad id with
        /// the error swallowed, leaving later fields empty and UnitId at 0.
        /// </summary>
        public ExternalCommand( XElement extCmd )
        {
            try
            {
                this.CmdURL = "";
                this.UserID = "";
                this.Password = "";
                this.CmdURL = extCmd.Element(xmlExtCmd).Value;
                this.UserID = extCmd.Element(xmlUserID).Value;
                this.Password = extCmd.Element(xmlPassword).Value;
                this.UnitId = Int32.Parse(extCmd.Attribute(xmlAttribute).Value);
            }
            catch { }
        }

        /// <summary>
        /// Writes only URL, UserID and Password; no id attribute is written, so reading this
        /// element back leaves UnitId at 0.
        /// </summary>
        public XmlElement getXmlElement(XmlDocument document)
        {
            XmlElement commmandElement = document.CreateElement(xmlExtCommand);
            XmlElement node = document.CreateElement(xmlExtCmd);
            commmandElement.AppendChild(node);
            XmlNode value = document.CreateNode(XmlNodeType.Text, "", "");
            value.Value = CmdURL;
            node.AppendChild(value);

            node = document.CreateElement(xmlUserID);
            commmandElement.AppendChild(node);
            value = document.CreateNode(XmlNodeType.Text, "", "");
            value.Value = UserID;
            node.AppendChild(value);

            node = document.CreateElement(xmlPassword);
            commmandElement.AppendChild(node);
            value = document.CreateNode(XmlNodeType.Text, "", "");
            value.Value = Password;
            node.AppendChild(value);
            return commmandElement;
        }

        public bool IsEnable()
        {
            // Padding entries and entries without a URL element have an empty CmdURL and so count
            // as disabled.
            return (!this.CmdURL.Equals(""));
        }

        private static string xmlExtCommandList = "ExtCommandList";
        public static string xmlExtCommand = "ExtCommand";
        private static string xmlAttribute = "id";
        private static string xmlExtCmd = "URL";
        private static string xmlUserID = "UserID";
        private static string xmlPassword = "Password";

        /// <summary>
        /// Blocks for up to 5000 ms; ConnectionException arrives wrapped in AggregateException,
        /// with ConnectionTimeOut when no answer came in that time.
        /// </summary>
        public HttpStatusCode ExecCommand()
        {
            // The inner GET checks the URL and DNS and then polls for up to 5000 ms itself, so
            // this outer wait can run out first.
            var commandResult = ExecHttpCommand.ExecCommand(CmdURL, UserID, Password);
            if (!commandResult.Wait(5000))
            {
                throw new AggregateException(new ConnectionException(ConnectionException.ErrorType.ConnectionTimeOut, HttpStatusCode.BadRequest));
            }
            // Only the status is returned; the response body is dropped.
            return commandResult.Result.status;
        }
    }
}
