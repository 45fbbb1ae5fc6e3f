/*
 * Loads numbered custom commands from an XML file and holds each one as a type, a maker or group
 * field, a list of action names and a raw command. CreateCustomCommandDictionary reads
 * CustomCommand elements under CustomCommandList in order into keys "1" to Count and pads the rest
 * with empty ActionCustom entries. The XML constructor starts from that empty default and
 * overwrites the fields one by one. GetGroupNumber reads Maker as a number for Marcro commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CameraController
{
    /// <summary>
    /// カスタムコマンド
    /// ActionMenu:メーカーのメニューアクション名、ActionCustom:HTTPパス、Marcro:グループ(Maker)へのメニューアクション
    /// </summary>
    public class CustomCommand
    {
        public enum ActionType
        {
            ActionMenu,
            ActionCustom,
            Marcro
        }

        private static string xmlCustomCommandList = "CustomCommandList";
        private static string xmlCustomCommand = "CustomCommand";
        private static string xmlType = "Type";
        private static string xmlMaker = "Maker";
        private static string xmlActionName = "ActionName";
        private static string xmlCommand = "Command";

        public ActionType Type { get; private set; }
        public string Maker { get; private set; }
        public List<string> ActionName { get; private set; }
        public string Command { get; private set; }

        /// <summary>
        /// 常に"1"～"Count"のCount件を返す。足りない分は空のコマンド（送信しない）で埋める
        /// </summary>
        public static Dictionary<string, CustomCommand> CreateCustomCommandDictionary(string filePath, int Count)
        {
            var i = 0;
            var commandDictionary = new Dictionary<string, CustomCommand>();
            try
            {
                foreach (var data in XDocument.Load(filePath).Element(xmlCustomCommandList).Elements(xmlCustomCommand))
                {
                    i++;
                    // With Count 0 or less, the first element breaks the loop and the padding loop
                    // adds nothing, so the dictionary comes back empty.
                    if (i > Count) { break; }
                    commandDictionary.Add(i.ToString(), new CustomCommand(data));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            while (i < Count)
            {
                i++;
                commandDictionary.Add(i.ToString(), new CustomCommand(ActionType.ActionCustom, "", "", ""));
            }
            return commandDictionary;
        }

        public CustomCommand(ActionType type, string maker, string actionName, string command)
        {
            Type = type;
            Maker = maker;
            ActionName = SplitActionName(actionName);
            Command = command;
        }

        /// <summary>
        /// 読めない要素以降は既定値（空のActionCustom）のまま
        /// </summary>
        public CustomCommand(XElement command) : this(ActionType.ActionCustom, "", "", "")
        {
            try
            {
                // Enum.Parse is case sensitive here, so "actionmenu" fails and leaves every field
                // at its default; a numeric string such as "1" is also accepted and maps to
                // ActionCustom.
                Type = (ActionType)Enum.Parse(typeof(ActionType), command.Element(xmlType).Value);
                Maker = command.Element(xmlMaker).Value;
                ActionName = SplitActionName(command.Element(xmlActionName).Value);
                Command = command.Element(xmlCommand).Value;
            }
            catch (Exception) { }
        }

        private static List<string> SplitActionName(string actionName)
        {
            // Empty pieces are removed before trimming, so "Home,,Zoom " gives Home and Zoom,
            // while a piece made only of spaces survives as an empty string.
            return actionName.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(name => name.Trim()).ToList();
        }

        /// <summary>
        /// MarcroのときMakerに入っているグループ番号
        /// </summary>
        public int GetGroupNumber()
        {
            // int.Parse throws FormatException when Maker is empty or not a number, as it is in
            // the padded default commands.
            return int.Parse(Maker);
        }
    }
}
