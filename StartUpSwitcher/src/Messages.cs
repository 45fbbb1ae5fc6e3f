/*
 * Builds the display strings in one language, chosen once in the constructor: "jp" selects
 * katakana text and any other value selects English. Every string except the two readonly fields
 * is a property with a private setter, so the text is fixed after construction.
 */
using System;

namespace StartUpSwitcher
{
    class Messages
    {
        /// <summary>
        /// Status strings, this one included, are eight characters padded with leading spaces;
        /// full-line strings such as emptyStr are sixteen characters.
        /// </summary>
        public readonly string statusOkStr = "      OK";
        /// <summary>
        /// A composite format string whose argument is right-aligned in four columns, so formatting
        /// 404 gives " 404 ERR", still eight characters.
        /// </summary>
        public string statusHttpErrorStr { get; private set; }
        public string statusTimeoutStr { get; private set; }
        public string statusConnectErrorStr { get; private set; }
        public string statusDnsErrorStr { get; private set; }
        public string statusSettingErrorStr { get; private set; }
        public string statusNoCommnadStr { get; private set; }
        public string statusNoCameraStr { get; private set; }
        public string statusNoDeviceStr { get; private set; }
        public string statusErrorStr { get; private set; }
        public string waitingStr { get; private set; }
        public string rebootStr { get; private set; }
        public string movePresetStr { get; private set; }
        public string setPresetStr { get; private set; }
        public string doCustumCommandStr { get; private set; }
        public string selectCameraStr { get; private set; }

        public string inputPasswordStr { get; private set; }
        public string passwordErrorMsg { get; private set; }

        /// <summary>
        /// Seven titles in the same order in both languages, so a position refers to the same item
        /// either way.
        /// </summary>
        public string[] networkInfoTitle { get; private set; }
        public string linkdownStr { get; private set; }
        public string duplicationStr { get; private set; }
        public string softVerStr { get; private set; }
        public string modelStr { get; private set; }
        public readonly string emptyStr = "                ";

        /// <summary>
        /// Three entries each, parallel between the two arrays and between the two languages: index
        /// i in ActionTitleStr matches index i in ActionCompTitleStr.
        /// </summary>
        public string[] ActionTitleStr{ get; private set; }
        public string[] ActionCompTitleStr { get; private set; }
        public string completeStr { get; private set; }

        /// <summary>
        /// 文字列を生成しメンバにセットします。
        /// </summary>
        /// <param name="lang">使用する言語</param>
        public Messages(string lang)
        {
            // Equals is case-sensitive, so "JP" or "ja" falls through to English, and a null lang
            // throws NullReferenceException.
            if (lang.Equals("jp"))
            {
                statusHttpErrorStr = "{0,4} ｴﾗｰ";
                statusTimeoutStr = "  ﾀｲﾑｱｳﾄ";
                statusConnectErrorStr = "ｾﾂｿﾞｸｴﾗｰ";
                statusDnsErrorStr = "  DNSｴﾗｰ";
                statusSettingErrorStr = " ｾｯﾃｲｴﾗｰ";
                statusNoCommnadStr = " ｺﾏﾝﾄﾞﾅｼ";
                statusNoCameraStr = "ｶﾒﾗﾐﾄｳﾛｸ";
                statusNoDeviceStr = " ｷｷﾐﾄｳﾛｸ";
                statusErrorStr = "  ｿﾉﾀｴﾗｰ";
                waitingStr = "ｼﾊﾞﾗｸｵﾏﾁｸﾀﾞｻｲ   ";
                rebootStr = "ｻｲｷﾄﾞｳﾁｭｳ       ";
                movePresetStr = "ﾌﾟﾘｾｯﾄｲﾄﾞｳ";
                setPresetStr = "ﾌﾟﾘｾｯﾄﾄｳﾛｸ";
                doCustumCommandStr = "ｶｽﾀﾑｺﾏﾝﾄﾞ";
                selectCameraStr = "ｶﾒﾗ";

                inputPasswordStr = "ﾊﾟｽﾜｰﾄﾞ?        ";
                passwordErrorMsg = "ﾊﾟｽﾜｰﾄﾞｴﾗｰ      ";

                networkInfoTitle = new string[]{"ﾘﾝｸｿｸﾄﾞ", "MACｱﾄﾞﾚｽ", "IPｱﾄﾞﾚｽ", "ｻﾌﾞﾈｯﾄﾏｽｸ", "ｹﾞｰﾄｳｪｲ", "DNSｻｰﾊﾞｰｱﾄﾞﾚｽ", "HTTPﾎﾟｰﾄ"};
                linkdownStr = "ﾘﾝｸﾅｼ";
                duplicationStr = " ﾁｮｳﾌｸ";
                softVerStr = "ｿﾌﾄﾊﾞｰｼﾞｮﾝ";
                modelStr = "ﾓﾃﾞﾙ";

                completeStr = "ｶﾝﾘｮｳ           ";

                ActionTitleStr = new string[] { "ｺｳｼﾞｮｳｼｮｷｶﾓｰﾄﾞ  ", "ｷｬﾘﾌﾞﾚｰｼｮﾝﾓｰﾄﾞ  ", "ﾕｰｻﾞｰｼｮｷｶﾓｰﾄﾞ   " };
                ActionCompTitleStr = new string[] { "ｺｳｼﾞｮｳｼｮｷｶ      ", "ｷｬﾘﾌﾞﾚｰｼｮﾝ      ", "ﾕｰｻﾞｰｼｮｷｶ       " };
            }
            else
            {
                statusHttpErrorStr = "{0,4} ERR";
                statusTimeoutStr = " TIMEOUT";
                statusConnectErrorStr = " CNT ERR";
                statusDnsErrorStr = " DNS ERR";
                statusSettingErrorStr = "INPUTERR";
                // In English, some different conditions share the same text: setting and
                // no-command errors both show "INPUTERR", and no camera and no device both show
                // "NOTRGSTR".
                statusNoCommnadStr = "INPUTERR";
                statusNoCameraStr = "NOTRGSTR";
                statusNoDeviceStr = "NOTRGSTR";
                statusErrorStr = "OTHERERR";
                waitingStr = "PLEASE WAIT...  ";
                rebootStr = "NOW BOOT...     ";
                movePresetStr = "PRESET MOVE";
                setPresetStr = "PRESET SET";
                doCustumCommandStr = "CUSTOM CMD";
                selectCameraStr = "CAM";

                inputPasswordStr = "PASSWORD?       ";
                passwordErrorMsg = "PASSWORD ERR    ";

                networkInfoTitle = new string[] { "LINK SPEED", "MAC ADDRESS", "IP ADDRESS", "SUBNET MASK", "GATEWAY", "DNS", "HTTP PORT" };
                linkdownStr = "LINK DOWN";
                duplicationStr = " DUP.";
                softVerStr = "VERSION";
                modelStr = "MODEL";

                completeStr = "DONE            ";

                ActionTitleStr = new string[] { "INITIAL SET     ", "CALIBRATION     ", "USER DEFAULT    " };
                ActionCompTitleStr = new string[] { "INITIAL SET     ", "CALIBRATION     ", "USER DEFAULT    " };
            }
        }
    }
}
