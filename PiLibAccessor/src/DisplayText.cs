/*
 * Holds one display entry: an id, a button number, two text lines and a note.
 * CreateCameraDictionary reads entries from an XML file, parses each one with the XElement
 * constructor, and keys the result by DisplayId. Save writes a dictionary back through the
 * XmlDocument overload of getXmlElement, using the same element names, so a saved file loads again
 * unchanged. The Update overloads overwrite an entry in place. ACM1602NI_drv.DrawDisplay encodes
 * FirstLineStr and SecondLineStr for the two display rows.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace PiLib.Accessor
{
    public class DisplayText
    {
        /// <summary>
        /// Reading and writing share these names. Renaming one side means files written by Save no
        /// longer load.
        /// </summary>
        private static readonly string rootName = "DisplayTextList";
        private static readonly string elementName = "DisplayText";
        private static string xmlDisplayId = "DisplayId";
        private static string xmlButtonNo = "ButtonNo";
        private static string xmlFirstLineString = "Line1";
        private static string xmlSecondLineString = "Line2";
        private static string xmlNoteTag = "Note";

        /// <summary>
        /// The setters are private, so only the constructors and the Update overloads change an
        /// entry.
        /// </summary>
        public string DisplayId  { get; private set; }
        public int ButtonNo { get; private set; }
        public string FirstLineStr { get; private set; }
        public string SecondLineStr   { get; private set; }
        public string NoteTag { get; private set; }

        /// <summary>
        /// A duplicate DisplayId makes Add throw. The catch keeps the entries added so far and
        /// drops the rest of the file. A load failure gives an empty or partial dictionary.
        /// </summary>
        public static Dictionary<string, DisplayText> CreateCameraDictionary(string filePath)
        {
            Dictionary<string, DisplayText> displayTextList = new Dictionary<string, DisplayText>();
            try
            {
                // If the root element has a different name, Element returns null. The foreach then
                // throws, and an empty dictionary is returned.
                XElement document = XDocument.Load(filePath).Element(rootName);

                foreach (XElement ele in document.Elements(elementName))
                {
                    // The constructor swallows its own errors, so an entry without DisplayId gets
                    // the key "". A second entry like that is a duplicate key and ends the load.
                    var dispText = new DisplayText(ele);
                    displayTextList.Add(dispText.DisplayId, dispText);
                }
            }
            catch(Exception ex)
            {
                // Only the message is printed, not the stack trace.
                Console.WriteLine(ex.Message);
            }
            return displayTextList;
        }

        /// <summary>
        /// The values are stored as given, with no checks for null or range.
        /// </summary>
        public DisplayText(string displayId, int buttonNo, string firstLine, string secondLine, string note)
        {
            DisplayId = displayId;
            ButtonNo = buttonNo;
            FirstLineStr = firstLine;
            SecondLineStr = secondLine;
            NoteTag = note;
        }
        /// <summary>
        /// The defaults are set first, so a missing or bad element stops parsing there and leaves
        /// the remaining fields at their defaults (NoteTag "1").
        /// </summary>
        public DisplayText(XElement displayInfo)
        {
            try
            {
                // Defaults are assigned before any parsing, so a parse that fails partway leaves
                // well-defined values behind.
                DisplayId = "";
                ButtonNo = -1;
                FirstLineStr = "";
                SecondLineStr = "";
                NoteTag = "1";

                // Element returns null for a missing child, so reading .Value throws. The catch
                // below handles it.
                DisplayId = displayInfo.Element(xmlDisplayId).Value;
                // For example, ButtonNo "abc" throws FormatException. DisplayId keeps its parsed
                // value, while ButtonNo stays -1, both lines stay "", and NoteTag stays "1".
                ButtonNo = int.Parse(displayInfo.Element(xmlButtonNo).Value);
                FirstLineStr = displayInfo.Element(xmlFirstLineString).Value;
                SecondLineStr = displayInfo.Element(xmlSecondLineString).Value;
                NoteTag = displayInfo.Element(xmlNoteTag).Value;

            }
            catch { }
        }
        /// <summary>
        /// int.Parse throws on non-numeric input after DisplayId has already changed. NoteTag is
        /// left as it was.
        /// </summary>
        public void Update(string dispId, string buttonNo, string firstLine, string secondLine)
        {
            DisplayId = dispId;
            ButtonNo = int.Parse(buttonNo);
            FirstLineStr = firstLine;
            SecondLineStr = secondLine;
        }

        /// <summary>
        /// All five fields are copied, including NoteTag, which the string overload leaves
        /// unchanged.
        /// </summary>
        public void Update(DisplayText displayInfo)
        {
            DisplayId = displayInfo.DisplayId;
            ButtonNo = displayInfo.ButtonNo;
            FirstLineStr = displayInfo.FirstLineStr;
            SecondLineStr = displayInfo.SecondLineStr;
            NoteTag = displayInfo.NoteTag;
        }

        /// <summary>
        /// Produces the same element layout as the XmlDocument overload and the reader constructor.
        /// </summary>
        public XElement getXmlElement()
        {
            // ButtonNo is written in its decimal string form, for example 3 becomes "3", which
            // int.Parse in the constructor reads back.
            return new XElement(elementName,
                       new XElement(xmlDisplayId, DisplayId),
                       new XElement(xmlButtonNo, ButtonNo),
                       new XElement(xmlFirstLineString, FirstLineStr),
                       new XElement(xmlSecondLineString, SecondLineStr),
                       new XElement(xmlNoteTag, NoteTag));
        }

        public System.Xml.XmlElement getXmlElement(System.Xml.XmlDocument document)
        {
            // cameraId and cameraIdNode are reused in turn for each of the five child elements.
            // The order of the children matches the other overload.
            System.Xml.XmlElement camera = document.CreateElement(elementName);

            System.Xml.XmlElement cameraId = document.CreateElement(xmlDisplayId);
            camera.AppendChild(cameraId);
            System.Xml.XmlNode cameraIdNode = document.CreateNode(System.Xml.XmlNodeType.Text, "", "");
            cameraIdNode.Value = DisplayId;
            cameraId.AppendChild(cameraIdNode);

            cameraId = document.CreateElement(xmlButtonNo);
            camera.AppendChild(cameraId);
            cameraIdNode = document.CreateNode(System.Xml.XmlNodeType.Text, "", "");
            // The number is stored as text, so it reloads through int.Parse.
            cameraIdNode.Value = ButtonNo.ToString();
            cameraId.AppendChild(cameraIdNode);

            cameraId = document.CreateElement(xmlFirstLineString);
            camera.AppendChild(cameraId);
            cameraIdNode = document.CreateNode(System.Xml.XmlNodeType.Text, "", "");
            cameraIdNode.Value = FirstLineStr;
            cameraId.AppendChild(cameraIdNode);

            cameraId = document.CreateElement(xmlSecondLineString);
            camera.AppendChild(cameraId);
            cameraIdNode = document.CreateNode(System.Xml.XmlNodeType.Text, "", "");
            cameraIdNode.Value = SecondLineStr;
            cameraId.AppendChild(cameraIdNode);

            cameraId = document.CreateElement(xmlNoteTag);
            camera.AppendChild(cameraId);
            cameraIdNode = document.CreateNode(System.Xml.XmlNodeType.Text, "", "");
            cameraIdNode.Value = NoteTag;
            cameraId.AppendChild(cameraIdNode);

            return camera;
        }
        /// <summary>
        /// Dictionary keys are not written. Each entry's own DisplayId is what reloads as the key.
        /// The file is overwritten.
        /// </summary>
        public static void Save(string filePath, Dictionary<string, DisplayText> actions)
        {
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            System.Xml.XmlDeclaration xmlDecl;
            System.Xml.XmlElement root;

            xmlDecl = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDocument.AppendChild(xmlDecl);

            root = xmlDocument.CreateElement(rootName);
            xmlDocument.AppendChild(root);

            // Entries are written in the dictionary's enumeration order. Two values under
            // different keys with the same DisplayId are both written. On reload, the second one
            // throws in Add, which drops it and every entry after it.
            foreach (DisplayText dispText in actions.Values)
            {
                root.AppendChild(dispText.getXmlElement(xmlDocument));
            }

            xmlDocument.Save(filePath);
        }
    }
}
