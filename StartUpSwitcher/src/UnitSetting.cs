/*
 * Reads the UnitPassword text under a UnitSetting root element of an XML file into Password.
 */
using System;
using System.Xml.Linq;

namespace StartUpSwitcher
{
    internal class UnitSetting
    {
        static string xmlUnitSetting = "UnitSetting";
        static string xmlPassword = "UnitPassword";

        public string Password { get; private set; }

        /// <summary>
        /// Any failure, such as a missing file, bad XML or a missing element, is written to the
        /// console and gives null.
        /// </summary>
        public static UnitSetting LoadSettingFile(string filePath)
        {
            XDocument xdoc;
            UnitSetting aSetting = null;
            try
            {
                xdoc = XDocument.Load(filePath);
                var settingElem = xdoc.Element(xmlUnitSetting);

                aSetting = new UnitSetting(settingElem);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            return aSetting;
        }

        public UnitSetting(XElement fileList)
        {
            // A missing element makes Element return null, so this throws and LoadSettingFile
            // catches it.
            this.Password = (fileList.Element(xmlPassword).Value);
        }
    }
}
