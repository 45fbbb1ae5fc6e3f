/*
 * Reads a unit's web account from an XML file whose root element is UnitSetting, with WebUser,
 * WebPassword and UnitPassword child elements, and exposes their text as read-only properties.
 * LoadSettingFile is the entry point, and it returns null instead of throwing when loading fails.
 */
using System;
using System.Xml.Linq;

namespace SettingUnitConfig
{
    /// <summary>
    /// ユニット設定情報
    /// </summary>
    class UnitSetting
    {
        /// <summary>
        /// 設定ファイルを読み込む
        /// </summary>
        /// <param name="filePath">アーカイブ制御設定ファイルパス</param>
        /// <returns>アーカイブ制御設定ファイル情報</returns>
        public static UnitSetting LoadSettingFile(string filePath)
        {
            // Stays null unless both loading and construction succeed, so callers must check the
            // result for null.
            UnitSetting answer = null;
            try
            {
                var list = XDocument.Load(filePath).Element(xmlUnitSetting);
                answer = new UnitSetting(list);
            }
            catch (Exception ex)
            {
                // A missing file, malformed XML, a different root name or a missing child element
                // all end here, because Element returns null and the constructor then dereferences
                // it; the error is only printed.
                Console.WriteLine(ex.ToString());
            }
            return answer;
        }

        private static string xmlUnitSetting = "UnitSetting";
        private static string xmlWebUser = "WebUser";
        private static string xmlWebPassword = "WebPassword";
        private static string xmlPassword = "UnitPassword";

        public UnitSetting(XElement fileList)
        {

            WebUser = fileList.Element(xmlWebUser).Value;
            WebPassword = fileList.Element(xmlWebPassword).Value;
            Password = fileList.Element(xmlPassword).Value;
        }

        public string WebUser { get; private set; }
        public string WebPassword { get; private set; }
        public string Password { get; private set; }
    }
}
