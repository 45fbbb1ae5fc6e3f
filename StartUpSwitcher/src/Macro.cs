/*
 * Loads macros, each a fixed set of 16 numbered action slots, from an XML file rooted at
 * MacroList. CreateMacroDictionary first fills keys "1" to Count with empty macros, so every key
 * is present even when the file fails to load. It then replaces them with macros from the file.
 * CreateMacroDictionaryByIndex keeps only the macro whose id equals the given index. Each Macro
 * starts with every slot set to an unused action and fills the slots named by its Action elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using StartUpSwitcher;

namespace StartUpSwitcher
{
    /// <summary>
    /// マクロ
    /// </summary>
    public class Macro
    {
        /// <summary>
        /// Action type given to empty slots; MacroAction turns it into ActionType.None.
        /// </summary>
        private static readonly string presetUnused = "unused";
        // ファイル情報
        private static readonly string xmlMacroList = "MacroList";
        private static readonly string xmlMacro = "Macro";
        private static readonly string xmlAttribute = "id";
        private static readonly string xmlAction = "Action";
        private static readonly string xmlActionType = "ActionType";
        private static readonly string xmlCommand = "Command";
        /// <summary>
        /// Number of action slots; slots are keyed "1" to this value.
        /// </summary>
        private int maxActionCount = 16;

        // 実データ
        public string MacroId { get; private set; }
        public Dictionary<string, MacroAction> ActionList { get; private set; }


        /// <summary>
        /// マクロファイルの内容から辞書を取得
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static Dictionary<string, Macro> CreateMacroDictionaryByIndex(string filePath, int index)
        {
            // Holds at most one entry, keyed by index; a later macro with the same id replaces an
            // earlier one.
            Dictionary<string, Macro> dict = new Dictionary<string, Macro>();
            try
            {
                XDocument doc = XDocument.Load(filePath);
                XElement macroList = doc.Element(xmlMacroList);
                foreach (XElement macro in macroList.Elements(xmlMacro))
                {
                    Macro macroLine = new Macro(macro);
                    // An entry without a numeric id is passed over and the rest still load.
                    if (int.TryParse(macroLine.MacroId, out int macroId) && macroId == index)
                    {
                        // Keyed by the parsed number, so an id like "07" is stored as "7".
                        dict[macroId.ToString()] = macroLine;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            return dict;
        }

        /// <summary>
        /// マクロファイルの内容から辞書を取得
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <param name="Count">インデックスの最大値</param>
        /// <returns></returns>
        public static Dictionary<string, Macro> CreateMacroDictionary(string filePath, int Count)
        {
            Dictionary<string, Macro> dict = new Dictionary<string, Macro>();
            try
            {
                // Example: Count 3 gives keys "1", "2" and "3", each with 16 unused slots, before
                // the file is read.
                for (int i = 1; i <= Count; i++)
                {
                    Macro macroLine = new Macro(i.ToString());
                    dict.Add(i.ToString(), macroLine);
                }
                XDocument doc = XDocument.Load(filePath);
                XElement macroList = doc.Element(xmlMacroList);
                foreach (XElement macro in macroList.Elements(xmlMacro))
                {
                    Macro macroLine = new Macro(macro);
                    // Ids outside 1..Count, or not numeric, are skipped; duplicates keep the last
                    // one in the file.
                    if (int.TryParse(macroLine.MacroId, out int macroId) && macroId >= 1 && macroId <= Count)
                    {
                        dict[macroId.ToString()] = macroLine;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            return dict;
        }

        /// <summary>
        /// ActionListをクリアする
        /// </summary>
        public void clearActionList()
        {
            // Replaces the dictionary rather than clearing it, so a reference taken earlier still
            // holds the old actions.
            ActionList = new Dictionary<string, MacroAction>();
            for (int i = 1; i <= maxActionCount; i++)
            {
                ActionList.Add(i.ToString(), new MacroAction(presetUnused, ""));
            }

        }

        /// <summary>
        /// 作成
        /// </summary>
        /// <param name="id">マクロID</param>
        public Macro(string id)
        {
            MacroId = id;
            clearActionList();
        }

        /// <summary>
        /// XML構造から作成
        /// </summary>
        /// <param name="macro">XML構造</param>
        public Macro(XElement macro)
        {
            // Slots are set before parsing so a malformed element still yields a macro with 16
            // unused slots. A missing id attribute leaves MacroId null, which both loaders then
            // skip.
            clearActionList();
            try
            {
                MacroId = macro.Attribute(xmlAttribute).Value;
                foreach (XElement action in macro.Elements(xmlAction))
                {
                    try
                    {
                        // A missing or non-numeric action id is caught by the catch around this
                        // loop body, and only that action is skipped; numbers outside 1 to 16 are
                        // ignored.
                        int actionNo = int.Parse(action.Attribute(xmlAttribute).Value);
                        if (actionNo >= 1 && actionNo <= maxActionCount)
                        {
                            try
                            {
                                string actionType = action.Element(xmlActionType).Value;
                                string command = action.Element(xmlCommand).Value;
                                ActionList[actionNo.ToString()] = new MacroAction(actionType, command);
                            }
                            catch (Exception)
                            {
                                // An in-range action missing ActionType or Command stops reading
                                // this macro's actions, so later ones keep the unused default.
                                break;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// マクロの設定があるか
        /// </summary>
        /// <returns></returns>
        public bool IsEnable()
        {
            return true;
        }

    }
}
