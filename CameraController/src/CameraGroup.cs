/*
 * Loads camera groups, each a list of camera numbers, from an XML file into a dictionary keyed "1"
 * to Count, and runs custom commands across a group's cameras. CreateGroupDictionary reads
 * CameraGroup elements under the CameraGroupList root in document order. It pads with empty groups
 * when the file has fewer, is missing or fails to load. ExecCustomCommand turns the member numbers
 * into controllers through Camera.CreateCameraControllers and awaits each action in turn.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CameraController
{
    /// <summary>
    /// カメラグループ（メンバーのカメラ番号一覧）
    /// </summary>
    public class CameraGroup
    {
        private static string xmlCameraGroupList = "CameraGroupList";
        private static string xmlCameraGroup = "CameraGroup";
        private static string xmlCamera = "Camera";

        public List<int> Members { get; private set; }

        /// <summary>
        /// 常に"1"～"Count"のCount件を返す。足りない分はメンバーなしのグループで埋める
        /// </summary>
        public static Dictionary<string, CameraGroup> CreateGroupDictionary(string filePath, int Count)
        {
            var i = 0;
            var groupDictionary = new Dictionary<string, CameraGroup>();
            try
            {
                // A file with 5 groups and Count 3 gives keys "1" to "3" from the file; a file
                // with 1 group and Count 3 adds empty groups "2" and "3" below.
                foreach (var data in XDocument.Load(filePath).Element(xmlCameraGroupList).Elements(xmlCameraGroup))
                {
                    i++;
                    if (i > Count) { break; }
                    groupDictionary.Add(i.ToString(), new CameraGroup(data));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            while (i < Count)
            {
                i++;
                groupDictionary.Add(i.ToString(), new CameraGroup(new XElement(xmlCameraGroup)));
            }
            return groupDictionary;
        }

        /// <summary>
        /// 数値でないカメラ番号は読み飛ばす
        /// </summary>
        public CameraGroup(XElement group)
        {
            Members = new List<int>();
            foreach (var camera in group.Elements(xmlCamera))
            {
                // int.TryParse accepts surrounding spaces and a leading sign, so " 4 " becomes 4.
                if (int.TryParse(camera.Value, out int number))
                {
                    Members.Add(number);
                }
            }
        }

        /// <summary>
        /// メンバーの各カメラにActionNameの各メニューアクションを順に実行する。最後の応答を返す
        /// </summary>
        public async Task<HttpStatusCode> ExecCustomCommand(Dictionary<string, Camera> cameras, CustomCommand command)
        {
            var status = HttpStatusCode.OK;
            foreach (var camera in Camera.CreateCameraControllers(cameras, Members))
            {
                foreach (var action in command.ActionName)
                {
                    // Calls run one after another, camera by camera. status keeps the last result
                    // and stays OK when there are no members or no actions. An exception from any
                    // call ends both loops.
                    status = await camera.ExecCustomCommand(action);
                }
            }
            return status;
        }
    }
}
