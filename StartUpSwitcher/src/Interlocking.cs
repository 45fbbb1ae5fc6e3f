/*
 * Loads, per camera, the aileun ID and channel it is linked to from an XML file rooted at
 * CameraList, and writes single entries back as XML. CreateInterlockingDictionary keys the result
 * by camera position from "1" up to the product's camera count. It drops extra Camera elements and
 * pads missing ones with empty entries. An empty AileunID means no link, which IsEnable reports.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml;

namespace StartUpSwitcher
{
    /// <summary>
    /// インターロック情報クラス
    /// </summary>
    class Interlocking
    {
        private static string xmlCameraList = "CameraList";
        private static string xmlCamera = "Camera";
        private static string xmlAileunId = "AileunID";
        private static string xmlCh = "Ch";
        private static string xmlAttribute = "id";


        public string AileunID { get; private set; }
        public string Ch { get; private set; }
        public string CameraNo { get; private set; }

        /// <summary>
        /// インターロック情報の辞書を作成
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <param name="product">製品情報</param>
        /// <returns></returns>
        public static Dictionary<string, Interlocking> CreateInterlockingDictionary(string filePath, ProductInfo product)
        {
            // Position counter that becomes the dictionary key; the file's id attribute is not
            // used for keys.
            int i = 0;
            Dictionary<string, Interlocking> dict = new Dictionary<string, Interlocking>();
            try
            {
                XDocument doc = XDocument.Load(filePath);
                XElement file = doc.Element(xmlCameraList);
                foreach (XElement camera in file.Elements(xmlCamera))
                {
                    i++;
                    // Example: cameraCount 4 with six Camera elements keeps the first four; with
                    // two, keys "3" and "4" are filled by the loop below.
                    if (i > product.cameraCount)
                    {
                        break;
                    }
                    Interlocking inter = new Interlocking(camera);
                    // IDs above the product's aileun count are cleared so the camera counts as
                    // unlinked. A non-numeric ID throws here and ends the load, returning only the
                    // entries added so far.
                    if (inter.AileunID.Length != 0 && int.Parse(inter.AileunID) > product.aileunCount)
                    {
                        inter.AileunID = "";
                    }
                    dict.Add(i.ToString(), inter);
                }
                while (i < product.cameraCount)
                {
                    i++;
                    // 足りないカメラに空データを登録
                    Interlocking inter = new Interlocking("", "");
                    dict.Add(i.ToString(), inter);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            // On failure the dictionary may hold fewer than cameraCount keys, or none if the file
            // could not be loaded.
            return dict;
        }

        /// <summary>
        /// 直接指定で生成
        /// </summary>
        /// <param name="aileunId">エイレンNo</param>
        /// <param name="ch">エイレンch</param>
        public Interlocking(string aileunId, string ch)
        {
            AileunID = aileunId;
            Ch = ch;
            CameraNo = "";
        }

        /// <summary>
        /// XML構造から生成
        /// </summary>
        /// <param name="interlocking">XML構造</param>
        public Interlocking(XElement interlocking)
        {
            try
            {
                // Preset so a missing element leaves an empty string rather than null. CameraNo
                // has no preset and stays null when its id attribute or an earlier element is
                // missing.
                AileunID = "";
                Ch = "";
                AileunID = interlocking.Element(xmlAileunId).Value;
                Ch = interlocking.Element(xmlCh).Value;
                CameraNo = interlocking.Attribute(xmlAttribute).Value;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 1件分のXMLを作成
        /// </summary>
        /// <returns></returns>
        public XmlElement getXmlElement(XmlDocument document)
        {
            // Only AileunID and Ch are written; the id attribute read into CameraNo is not.
            XmlElement camera = document.CreateElement(xmlCamera);

            XmlElement aileun = document.CreateElement(xmlAileunId);
            camera.AppendChild(aileun);
            XmlNode aileunNumber = document.CreateNode(XmlNodeType.Text, "", "");
            aileunNumber.Value = AileunID;
            aileun.AppendChild(aileunNumber);

            XmlElement channel = document.CreateElement(xmlCh);
            camera.AppendChild(channel);
            XmlNode chNumber = document.CreateNode(XmlNodeType.Text, "", "");
            chNumber.Value = Ch;
            channel.AppendChild(chNumber);

            return camera;
        }

        /// <summary>
        /// エイレンの設定があるか
        /// </summary>
        /// <returns></returns>
        public bool IsEnable()
        {
            return !AileunID.Equals("");
        }
    }
}
