/*
 * Reads and writes calibration rows as XML: a CalibrationList root holds one AdConverter element
 * per row, keyed by an id attribute, with MinValue, CenterValue and MaxValue children. Each row is
 * three ints in a jagged array: index 0 is min, 1 is center and 2 is max. The row index is the id,
 * so SaveClibration output loads back into an array of the same shape.
 */
using System;
using System.Xml.Linq;

namespace PiLib.Accessor
{
    internal class Calibration
    {
        private static string xmlCalibrationList = "CalibrationList";
        private static string xmlAdConverter = "AdConverter";
        private static string xmlMinValue = "MinValue";
        private static string xmlCenterValue = "CenterValue";
        private static string xmlMaxValue = "MaxValue";
        private static string xmlAttribute = "id";

        public string IpAddress { get; private set; }
        public string UserID { get; private set; }
        public string Password { get; private set; }
        public string HttpPort { get; private set; }
        public string ModelName { get; private set; }

        /// <summary>
        /// defData is filled in place and returned, not copied. Any failure (a missing file,
        /// another root element, a non-numeric value or an id outside the array) is printed and
        /// ends reading. Rows read before the failure keep their new values, and the rest keep the
        /// defaults.
        /// </summary>
        public static int[][] LoadCalibration(string filePath, int[][] defData)
        {
            int[][] retArray = defData;
            try
            {
                XElement document = XDocument.Load(filePath).Element(xmlCalibrationList);
                foreach (XElement ele in document.Elements(xmlAdConverter))
                {
                    int id = int.Parse(ele.Attribute(xmlAttribute).Value);
                    retArray[id][0] = int.Parse(ele.Element(xmlMinValue).Value);
                    retArray[id][1] = int.Parse(ele.Element(xmlCenterValue).Value);
                    retArray[id][2] = int.Parse(ele.Element(xmlMaxValue).Value);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            return retArray;
        }

        /// <summary>
        /// Overwrites filePath. Ids are the row positions 0, 1, 2 and so on, and each row needs at
        /// least three values. For example, row 0 holding 10, 512, 1000 becomes AdConverter id 0
        /// with MinValue 10, CenterValue 512 and MaxValue 1000.
        /// </summary>
        public static void SaveClibration(string filePath, int[][] calibration)
        {
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();

            System.Xml.XmlDeclaration xmlDecl = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDocument.AppendChild(xmlDecl);

            System.Xml.XmlElement root = xmlDocument.CreateElement(xmlCalibrationList);
            xmlDocument.AppendChild(root);

            int no = 0;
            foreach (int[] param in calibration)
            {
                System.Xml.XmlElement calibrationElement = xmlDocument.CreateElement(xmlAdConverter);
                calibrationElement.SetAttribute(xmlAttribute, no.ToString());

                System.Xml.XmlElement elemMin = xmlDocument.CreateElement(xmlMinValue);
                calibrationElement.AppendChild(elemMin);
                System.Xml.XmlNode nodeMin = xmlDocument.CreateNode(System.Xml.XmlNodeType.Text, "", "");
                nodeMin.Value = param[0].ToString();
                elemMin.AppendChild(nodeMin);

                System.Xml.XmlElement elemCenter = xmlDocument.CreateElement(xmlCenterValue);
                calibrationElement.AppendChild(elemCenter);
                System.Xml.XmlNode nodeCenter = xmlDocument.CreateNode(System.Xml.XmlNodeType.Text, "", "");
                nodeCenter.Value = param[1].ToString();
                elemCenter.AppendChild(nodeCenter);

                System.Xml.XmlElement elemMax = xmlDocument.CreateElement(xmlMaxValue);
                calibrationElement.AppendChild(elemMax);
                System.Xml.XmlNode nodeMax = xmlDocument.CreateNode(System.Xml.XmlNodeType.Text, "", "");
                nodeMax.Value = param[2].ToString();
                elemMax.AppendChild(nodeMax);

                root.AppendChild(calibrationElement);
                no++;
            }
            xmlDocument.Save(filePath);
        }
    }
}
