/*
 * Loads camera-switcher unit settings from an XML list into a dictionary keyed by position, writes
 * one unit back as an XML element, and turns a unit into an AileunController for sending commands.
 * CreateAileunDictionary runs the XElement constructor on each entry, then pads with blank units
 * so callers find keys "1" through Count. A blank unit has an empty address, which IsEnable
 * reports as false.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace CameraController
{
    public class Aileun
    {
        /// <summary>
        /// Element and attribute names shared by the reader and getXmlElement: an AileunList root
        /// holding Aileun elements, each with an id attribute and IpAddr, HttpPort, UserID and
        /// Password children.
        /// </summary>
        private static string xmlAileunList = "AileunList";
        private static string xmlAileun = "Aileun";
        private static string xmlAttribute = "id";
        private static string xmlCameraIP = "IpAddr";
        private static string xmlHttpPort = "HttpPort";
        private static string xmlUserID = "UserID";
        private static string xmlPassword = "Password";

        public int UnitId { get; private set; }
        public string IpAddress { get; private set; }
        public string UserID { get; private set; }
        public string Password { get; private set; }
        public string HttpPort { get; private set; }
        public string ModelName { get; private set; }

        /// <summary>
        /// Keys are 1-based positions in file order as strings, not the id attribute. With Count 4
        /// and two Aileun entries, keys "1" and "2" hold file data and "3" and "4" are blank. With
        /// six entries the loop breaks on the fifth, so only four are read. A Count of zero or less
        /// gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, Aileun> CreateAileunDictionary(string filePath, int Count)
        {
            var i = 0;
            var aileunDictionary = new Dictionary<string, Aileun>();
            try
            {
                foreach (var data in XDocument.Load(filePath).Element(xmlAileunList).Elements(xmlAileun))
                {
                    i++;
                    if (i > Count) { break; }
                    var aileun = new Aileun(data);
                    aileunDictionary.Add(i.ToString(), aileun);
                }
                while (i < Count)
                {   // Adds blank data if all the camera is not found
                    i++;
                    var aileun = new Aileun("", "", "", "");
                    aileunDictionary.Add(i.ToString(), aileun);
                }
            }
            catch (Exception ex)
            {   //全てのカメラが存在していない場合は空データを追加する
                System.Console.WriteLine(ex.ToString());
                // XDocument.Load throws on a missing or malformed file, and a missing AileunList
                // root makes the Elements call throw. Both happen before any entry is read, so in
                // those cases i is still 0 and all Count entries come out blank.
                while (i < Count)
                {
                    i++;
                    var aileun = new Aileun("", "", "", "");
                    aileunDictionary.Add(i.ToString(), aileun);
                }
            }
            return aileunDictionary;
        }

        /// <summary>
        /// Builds a unit from plain values; UnitId stays 0 and ModelName is empty. The blank
        /// padding entries use this with all four strings empty.
        /// </summary>
        public Aileun(string ip, string id, string pass, string port)
        {
            IpAddress = ip;
            UserID = id;
            Password = pass;
            HttpPort = port;
            ModelName = "";
        }

        /// <summary>
        /// Fields start as empty strings so that a missing child element leaves that field and
        /// every later one empty. The .Value call on the null returned by Element throws, and the
        /// catch swallows it. UnitId is read last, so a missing or non-numeric id attribute leaves
        /// it 0 while the four strings are kept.
        /// </summary>
        public Aileun(XElement aileun)
        {
            try
            {
                IpAddress = "";
                UserID = "";
                Password = "";
                HttpPort = "";
                IpAddress = aileun.Element(xmlCameraIP).Value;
                UserID = aileun.Element(xmlUserID).Value;
                Password = aileun.Element(xmlPassword).Value;
                HttpPort = aileun.Element(xmlHttpPort).Value;
                UnitId = int.Parse(aileun.Attribute(xmlAttribute).Value);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds an Aileun element with IpAddr, UserID, Password and HttpPort children in that
        /// order, but no id attribute. Reading it back through the XElement constructor therefore
        /// keeps the strings and leaves UnitId 0. The element is only created for the given
        /// document; the caller must append it.
        /// </summary>
        public XmlElement getXmlElement(XmlDocument document)
        {
            var elm = document.CreateElement(xmlAileun);
            XmlElement xmlCamIp = document.CreateElement(xmlCameraIP);
            elm.AppendChild(xmlCamIp);
            var text = document.CreateNode(XmlNodeType.Text, "", "");
            text.Value = IpAddress;
            xmlCamIp.AppendChild(text);
            XmlElement xmlUsrId = document.CreateElement(xmlUserID);
            elm.AppendChild(xmlUsrId);
            text = document.CreateNode(XmlNodeType.Text, "", "");
            text.Value = this.UserID;
            xmlUsrId.AppendChild(text);
            XmlElement xmlPswd = document.CreateElement(xmlPassword);
            elm.AppendChild(xmlPswd);
            text = document.CreateNode(XmlNodeType.Text, "", "");
            text.Value = this.Password;
            xmlPswd.AppendChild(text);
            XmlElement xmlPort = document.CreateElement(xmlHttpPort);
            elm.AppendChild(xmlPort);
            text = document.CreateNode(XmlNodeType.Text, "", "");
            text.Value = this.HttpPort.ToString();
            xmlPort.AppendChild(text);
            return elm;
        }

        public bool IsEnable()
        {
            return !this.IpAddress.Equals("");
        }

        /// <summary>
        /// Copies the address, credentials, port and UnitId into a new controller; ModelName is not
        /// passed.
        /// </summary>
        public AileunController CreateAileunController()
        {
            return new AileunController(IpAddress, UserID, Password, HttpPort, UnitId);
        }
    }
}
