/*
 * Loads network camera settings from an XML list, writes one camera back as XML, and builds a
 * controller for a camera according to its maker. CreateCameraDictionary reads each Camera element
 * through the XElement constructor and pads with blank cameras up to Count, keyed by 1-based
 * position. CreateCameraControllers looks cameras up by those keys and calls
 * CreateCameraController. That method pairs the shared HTTP controller with a maker-specific URI
 * builder, or picks a dedicated controller type. A blank camera has an empty address and maker, so
 * IsEnable is false and it gets the fallback builder.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace CameraController
{
    public class Camera
    {
        /// <summary>
        /// Element and attribute names shared by the reader and getXmlElement; the file has a
        /// CameraList root holding Camera elements with an id attribute.
        /// </summary>
        private static string xmlCameraList = "CameraList";
        public static string xmlCamera = "Camera";
        private static string xmlAttribute = "id";
        private static string xmlCameraIP = "IpAddr";
        private static string xmlHttpPort = "HttpPort";
        private static string xmlUserID = "UserID";
        private static string xmlPassword = "Password";
        private static string xmlMaker = "Maker";
        private static string xmlPanInversion = "PanInversion";
        private static string xmlTiltInversion = "TiltInversion";

        public string IpAddress { get; private set; }
        public string HttpPort { get; private set; }
        public string UserID { get; private set; }
        public string Password { get; private set; }
        public string Maker { get; private set; }
        public string ModelName { get; private set; }
        public string CameraId { get; private set; }
        public bool PanInversion { get; private set; }
        public bool TiltInversion { get; private set; }

        /// <summary>
        /// Uses the same padding scheme as the unit list: keys "1" to Count in file order, entries
        /// past Count ignored, missing ones filled blank. With Count 3 and one Camera element, "1"
        /// holds it, and "2" and "3" hold blanks with port 80 and both inversions false.
        /// </summary>
        public static Dictionary<string, Camera> CreateCameraDictionary(string filePath, int Count)
        {
            var i = 0;
            var cameraDictionary = new Dictionary<string, Camera>();
            try
            {
                foreach (var data in XDocument.Load(filePath).Element(xmlCameraList).Elements(xmlCamera))
                {
                    i++;
                    if (i > Count) { break; }
                    var camera = new Camera(data);
                    cameraDictionary.Add(i.ToString(), camera);
                }
                while (i < Count)
                {   // Adds blank data if all the camera is not found
                    i++;
                    var camera = new Camera("","80", "", "", "", "false", "false");
                    cameraDictionary.Add(i.ToString(), camera);
                }
            }
            catch (Exception ex)
            {   //全てのカメラが存在していない場合は空データを追加する
                System.Console.WriteLine(ex.ToString());
                // A missing or malformed file, or a missing CameraList root, throws before any
                // camera is read, so in those cases every entry is blank.
                while (i < Count)
                {
                    i++;
                    var camera = new Camera("","80", "", "", "", "false", "false");
                    cameraDictionary.Add(i.ToString(), camera);
                }
            }
            return cameraDictionary;
        }

        /// <summary>
        /// Pan is parsed before tilt inside one try. An invalid pan string leaves both flags false
        /// even if tilt is valid, while a valid pan with an invalid tilt keeps the pan value.
        /// bool.Parse accepts "true" or "false" in any letter case.
        /// </summary>
        public Camera(string ip, string port, string id, string pass, string maker, string pan, string tilt)
        {
            this.IpAddress = ip;
            this.HttpPort = port;
            this.UserID = id;
            this.Password = pass;
            this.Maker = maker;
            this.ModelName = "";
            this.PanInversion = false;
            this.TiltInversion = false;
            try
            {
                this.PanInversion = bool.Parse(pan);
                this.TiltInversion = bool.Parse(tilt);
            }
            catch (Exception) { }
        }
        
        /// <summary>
        /// Defaults are set before any read. A missing HttpPort keeps port 80, as lists saved by
        /// getXmlElement have none; any other missing element keeps the defaults for itself and for
        /// every later field. CameraId stays null when the id attribute or any earlier element is
        /// missing.
        /// </summary>
        public Camera(XElement camera)
        {
            try
            {
                IpAddress = "";
                HttpPort = "80";
                UserID = "";
                Password = "";
                Maker = "";
                PanInversion = false;
                TiltInversion = false;
                IpAddress = camera.Element(xmlCameraIP).Value;
                // The explicit string conversion of a missing element gives null instead of
                // throwing, which is why only this field survives its element being absent.
                HttpPort = (string)camera.Element(xmlHttpPort) ?? HttpPort;
                UserID = camera.Element(xmlUserID).Value;
                Password = camera.Element(xmlPassword).Value;
                Maker = camera.Element(xmlMaker).Value;
                // The id attribute is read before the inversion elements, so missing inversion
                // elements leave both flags false but CameraId set.
                CameraId = camera.Attribute(xmlAttribute).Value;
                // A value that is not a boolean also throws here, leaving this flag and
                // TiltInversion false.
                PanInversion = bool.Parse(camera.Element(xmlPanInversion).Value);
                TiltInversion = bool.Parse(camera.Element(xmlTiltInversion).Value);
            }
            catch (Exception) { }

        }

        /// <summary>
        /// Writes only IpAddr, UserID, Password and Maker. Read back through the XElement
        /// constructor, the missing id attribute throws right after Maker. So CameraId stays null,
        /// both inversion flags fall back to false, and HttpPort returns as 80.
        /// </summary>
        public XmlElement getXmlElement(XmlDocument document)
        {
            var elm = document.CreateElement(xmlCamera);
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

            XmlElement xmlMkr = document.CreateElement(xmlMaker);
            elm.AppendChild(xmlMkr);
            text = document.CreateNode(XmlNodeType.Text, "", "");
            text.Value = this.Maker.ToString();
            xmlMkr.AppendChild(text);
            return elm;
        }

        /// <summary>
        /// Blank padding cameras have an empty address and report false.
        /// </summary>
        public bool IsEnable()
        {
            return !this.IpAddress.Equals("");
        }

        /// <summary>
        /// Maker strings are matched exactly and case-sensitively. Any other value, including the
        /// empty maker of a blank camera, falls to CameraControllerUnknown. Most makers share
        /// CameraController and differ only in the URI builder and the channel number passed last.
        /// </summary>
        public ICameraController CreateCameraController()
        {
            ICameraController camera;
            ICameraControllCgi cgi;
            if (Maker.Equals("iPRO"))
            {
                cgi = new CameraControllerIPro(ModelName, PanInversion, TiltInversion, 1);
                camera = new CameraController(IpAddress, HttpPort, UserID, Password, ModelName, cgi);
            } else if (Maker.Equals("Panasonic1"))
            {
                // Panasonic1 to Panasonic4 select the same builder with channel 1 to 4
                // respectively.
                cgi = new CameraControllerPanasonic(ModelName, PanInversion, TiltInversion, 1);
                camera = new CameraController(IpAddress, HttpPort, UserID, Password, ModelName, cgi);
            }
            else if (Maker.Equals("Panasonic2"))
            {
                cgi = new CameraControllerPanasonic(ModelName, PanInversion, TiltInversion, 2);
                camera = new CameraController(IpAddress, HttpPort, UserID, Password, ModelName, cgi);
            }
            else if (Maker.Equals("Panasonic3"))
            {
                cgi = new CameraControllerPanasonic(ModelName, PanInversion, TiltInversion, 3);
                camera = new CameraController(IpAddress, HttpPort, UserID, Password, ModelName, cgi);
            }
            else if (Maker.Equals("Panasonic4"))
            {
                cgi = new CameraControllerPanasonic(ModelName, PanInversion, TiltInversion, 4);
                camera = new CameraController(IpAddress, HttpPort, UserID, Password, ModelName, cgi);
            }
            else if (Maker.Equals("PanasonicIntegrated"))
            {
                cgi = new CameraControllerPanasonicIntegrated(ModelName, PanInversion, TiltInversion, 1);
                camera = new CameraController(IpAddress, HttpPort, UserID, Password, ModelName, cgi);
            }
            else if (Maker.Equals("PanasonicIntegratedAw"))
            {
                // This maker and Onvif build a dedicated controller with no separate URI builder;
                // the Onvif controller is given no model name.
                camera = new CameraControllerPanasonicIntegratedAw(IpAddress, HttpPort, UserID, Password, ModelName, PanInversion, TiltInversion, 1);
            }
            else if (Maker.Equals("Axis"))
            {
                cgi = new CameraControllerAxis(ModelName, PanInversion, TiltInversion, 1);
                camera = new CameraController(IpAddress, HttpPort, UserID, Password, ModelName, cgi);
            }
            else if (Maker.Equals("Sony"))
            {
                cgi = new CameraControllerSony(ModelName, PanInversion, TiltInversion, 1);
                camera = new CameraController(IpAddress, HttpPort, UserID, Password, ModelName, cgi);
            }
            else if (Maker.Equals("Toa"))
            {
                cgi = new CameraControllerToa(ModelName, PanInversion, TiltInversion, 1);
                camera = new CameraController(IpAddress, HttpPort, UserID, Password, ModelName, cgi);
            }
            else if (Maker.Equals("Jvc"))
            {
                cgi = new CameraControllerJvc(ModelName, PanInversion, TiltInversion, 1);
                camera = new CameraController(IpAddress, HttpPort, UserID, Password, ModelName, cgi);
            }
            else if (Maker.Equals("Mikami"))
            {
                cgi = new CameraControllerMikami(ModelName, PanInversion, TiltInversion, 1);
                camera = new CameraController(IpAddress, HttpPort, UserID, Password, ModelName, cgi);
            }
            else if (Maker.Equals("Onvif"))
            {
                camera = new OnvifCameraController(IpAddress, HttpPort, UserID, Password, PanInversion, TiltInversion);
            } else
            {
                cgi = new CameraControllerUnknown();
                camera = new CameraController(IpAddress, HttpPort, UserID, Password, ModelName, cgi);
            }
            return camera;
        }

        /// <summary>
        /// Each group member number is looked up as a string key, matching the 1-based keys from
        /// CreateCameraDictionary. A number outside 1 to Count throws KeyNotFoundException. Output
        /// order follows groupMember, and a repeated number yields a second, separate controller.
        /// </summary>
        internal static List<ICameraController> CreateCameraControllers(Dictionary<string, Camera> allCameraList, List<int> groupMember)
        {
            List<ICameraController> cameraList = new List<ICameraController>();
            foreach (var member in groupMember)
            {
                var camera = allCameraList[member.ToString()].CreateCameraController();
                cameraList.Add(camera);
            }
            return cameraList;
        }
    }
}
