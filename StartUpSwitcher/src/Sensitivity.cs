/*
 * Reads pan, tilt and zoom sensitivities from the Pan, Tilt and Zoom children of a Sensitivity
 * root element and clamps each to the range 1 through 100. LoadSensitivityFile prints the error
 * and returns null only when loading the XML fails.
 */
using System;
using System.Xml.Linq;

namespace StartUpSwitcher
{
    class Sensitivity
    {
        static string xmlSensitivity        = "Sensitivity";
        static string xmlPan                = "Pan";
        static string xmlTilt               = "Tilt";
        static string xmlZoom               = "Zoom";

        public int panSensitivity{get; private set;}
        public int tiltSensitivity{get; private set;}
        public int zoomSensitivity{get; private set;}

        static public Sensitivity LoadSensitivityFile(string filePath)
        {
            Sensitivity rtv = null;
            try {
                XDocument doc = XDocument.Load( filePath );
                XElement root = doc.Element(xmlSensitivity);
                rtv = new Sensitivity(root);
            }
            catch  (Exception e) {
                Console.WriteLine( e.ToString() );
            }
            return rtv;
        }

        public Sensitivity(XElement fileList)
        {
            try {
                // Every value starts at 100, and a parse failure ends the whole block, so the
                // failing value and all later ones stay at 100. A missing Tilt keeps the parsed
                // pan but leaves tilt and zoom at 100; a wrong root name leaves all three at 100.
                tiltSensitivity = zoomSensitivity = panSensitivity = 100;
                panSensitivity = int.Parse(    fileList.Element(xmlPan).Value );
                // Example: 150 becomes 100, and 0 or -5 becomes 1.
                if (panSensitivity > 100) {
                    panSensitivity = 100;
                }
                else if (panSensitivity <= 0) {
                    panSensitivity = 1;
                }
                tiltSensitivity = int.Parse(    fileList.Element(xmlTilt).Value );
                if (tiltSensitivity > 100) {
                    tiltSensitivity = 100;
                }
                else if (tiltSensitivity <= 0) {
                    tiltSensitivity = 1;
                }
                zoomSensitivity = int.Parse(    fileList.Element(xmlZoom).Value );
                if (zoomSensitivity > 100) {
                    zoomSensitivity = 100;
                }
                else if (zoomSensitivity <= 0) {
                    zoomSensitivity = 1;
                }
            }
            catch  (Exception) {
            }
        }
    }
}
