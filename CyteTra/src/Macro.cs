/*
 * Reads sensor macros from an XML settings file into a dictionary keyed by macro id. Each Macro
 * has a fixed set of numbered action slots. clearActionList first fills them with placeholder
 * steps, and the macro's Action elements then overwrite them. MacroAction turns one action name
 * and command string into a typed step, and falls back to None when the name or its number doesn't
 * parse. CreateMacroDictionary first creates an empty macro for every id in the requested range,
 * then replaces the ids found in the file. isEmpty becomes false as soon as any slot gets an
 * action name other than the placeholder.
 */
using CameraController;
using PiLib.Accessor;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
namespace CyteTra
{
    /// <summary>
    /// Classifies one macro step by its action name. Action stays None for an unknown name or a
    /// number that doesn't parse, so the executor's switch skips such steps through its default
    /// branch.
    /// </summary>
    public class MacroAction
    {
        public enum ActionType
        {
            None,
            SelectedCamera,
            SelectedDevice,
            Wait,
            FixCamera,
            FixDevice
        }
        private static readonly string unusedValue = "unused";
        private static readonly string selCameraValue = "SelectedCamera";
        private static readonly string selDeviceValue = "SelectedDevice";
        private static readonly string fixCameraPrefix = "Camera_";
        private static readonly string fixDevicePrefix = "Device_";

        private static readonly string WaitAction = "Wait";

        /// <summary>
        /// アクション種別を提供
        /// </summary>
        public ActionType Action { get; private set; }
        /// <summary>
        /// SelectedCamera,SelectedDevice以外の場合、カメラ番号、デバイス番号
        /// </summary>
        public string Number { get; private set; }
        /// <summary>
        /// 装置に対する動作コマンドまたは待ち時間[sec]を提供
        /// </summary>
        public string CommandValue { get; private set; }

        /// <summary>
        /// アクション単位コンストラクタ
        /// </summary>
        /// <param name="action">アクション名称</param>
        /// <param name="command">コマンド、パス、秒</param>
        public MacroAction(string action, string command)
        {
            // None is the starting value, and each branch overwrites it only after its check
            // passes. A failed parse therefore leaves an inert step, though CommandValue is still
            // stored.
            Action = ActionType.None;
            CommandValue = command;
            if (action.Equals(WaitAction))
            {
                try
                {
                    // The parse result is thrown away because the call only validates the seconds
                    // value. For example "5" gives Wait, while "5s" throws, the catch swallows it
                    // and Action stays None. The executor parses CommandValue again when it runs
                    // the step.
                    Int32.Parse(command);
                    Action = ActionType.Wait;
                }
                catch
                {
                }
            }
            else if (action.Equals(selCameraValue))
            {
                Action = ActionType.SelectedCamera;
            }
            else if (action.Equals(selDeviceValue))
            {
                Action = ActionType.SelectedDevice;
            }
            else if (action.StartsWith(fixCameraPrefix))
            {
                // Number keeps the text after the prefix even when it isn't numeric. "Camera_2"
                // gives Number "2" and FixCamera; "Camera_x" sets Number to "x" and leaves Action
                // None.
                Number = action.Substring(fixCameraPrefix.Length);

                try
                {
                    Int32.Parse(Number);
                    Action = ActionType.FixCamera;
                }
                catch
                {
                }
            }
            else if (action.StartsWith(fixDevicePrefix))
            {
                // Devices follow the same rule: "Device_12" gives Number "12" and FixDevice. The
                // executor later uses Number as a key into the device controller dictionary.
                Number = action.Substring(fixDevicePrefix.Length);

                try
                {
                    Int32.Parse(Number);
                    Action = ActionType.FixDevice;
                }
                catch
                {
                }
            }
        }
    }
    /// <summary>
    /// センサー一覧項目
    /// </summary>
    public class Macro
    {
        /// <summary>
        /// Placeholder action name. No branch of MacroAction matches it, so placeholder slots
        /// become None steps and don't clear isEmpty.
        /// </summary>
        private static readonly string presetUnused = "unused";
        private static readonly string xmlMacroList = "MacroList";
        private static readonly string xmlMacro = "Macro";
        private static readonly string xmlAttribute = "id";
        private static readonly string xmlAction = "Action";
        private static readonly string xmlActionType = "ActionType";
        private static readonly string xmlCommand = "Command";
       
        /// <summary>
        /// このマクロのシリアル番号
        /// </summary>
        public string MacroId { get; private set; }
        /// <summary>
        /// 明示的に何もアクション設定してない場合はtrue
        /// </summary>
        public bool isEmpty { get; private set; }
        /// <summary>
        /// カメラへの動作一覧
        /// </summary>
        public Dictionary<string, MacroAction> ActionList { get; private set; }

        /// <summary>
        /// Number of action slots per macro. Slots are keyed "1" to "16", and Action elements whose
        /// id falls outside that range are ignored.
        /// </summary>
        private int maxActionCount = 16;

        /// <summary>
        /// Returns at most one macro, the one whose id matches index. Unlike CreateMacroDictionary
        /// it creates no empty entries first, so the result is empty when the file lacks that id or
        /// fails to load. The key is idx.ToString(), so an id written as "03" is stored under "3".
        /// </summary>
        public static Dictionary<string, Macro> CreateMacroDictionaryByIndex(string filePath, int index)
        {
            System.Xml.Linq.XDocument configFile;
            Dictionary<string, Macro> Instance =
                new Dictionary<string, Macro>();
            try
            {
                configFile = System.Xml.Linq.XDocument.Load(filePath);

                System.Xml.Linq.XElement macroList = configFile.Element(xmlMacroList);
                // Only the entry whose id equals index is kept. An entry without a numeric id is
                // passed over.
                foreach (System.Xml.Linq.XElement macro in macroList.Elements(xmlMacro))
                {
                    Macro item = new Macro(macro);
                    if (Int32.TryParse(item.MacroId, out int idx) && idx == index)
                    {
                        Instance[idx.ToString()] = item;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is printed, and whatever was collected so far is returned. A missing
                // MacroList root also lands here, because macroList is then null and Elements
                // throws.
                Console.WriteLine(e.ToString());
            }
            return Instance;
        }
        /// <summary>
        /// 呼び出し可能な項目の名称一覧
        /// </summary>
        /// <param name="filePath">XMLファイルパス</param>
        /// <returns>名称一覧</returns>
        public static Dictionary<string, Macro> CreateMacroDictionary(string filePath,int Count)
        {
            System.Xml.Linq.XDocument configFile;
            Dictionary<string, Macro> Instance =
                new Dictionary<string, Macro>();

            try
            {
                // Filling ids 1 to Count first means the result holds exactly Count entries, keyed
                // "1" to "Count", even when the file is missing or broken. Callers can therefore
                // index any of those keys, and there are no entries when Count is 0 or less.
                for (int i = 1; i <= Count; i++)
                { 
                    Macro item = new Macro(i.ToString());
                    Instance.Add(i.ToString(), item);
                }

                configFile = System.Xml.Linq.XDocument.Load(filePath);

                System.Xml.Linq.XElement macroList = configFile.Element(xmlMacroList);
                foreach (System.Xml.Linq.XElement macro in macroList.Elements(xmlMacro))
                {
                    Macro item = new Macro(macro);
                    // Ids outside 1..Count, or not numeric, are ignored; a later duplicate id
                    // replaces the earlier one.
                    if (Int32.TryParse(item.MacroId, out int idx) && idx >= 1 && idx <= Count)
                    {
                        // The key comes from idx.ToString(), not from the raw attribute, so an id
                        // of "03" replaces entry "3".
                        Instance[idx.ToString()] = item;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            return Instance;
        }

        /// <summary>
        /// Replaces ActionList with maxActionCount placeholder slots, added in key order "1" to
        /// "16", and marks the macro empty. Both constructors call it first, so ActionList is never
        /// null.
        /// </summary>
        public void clearActionList()
        {
            ActionList = new Dictionary<string, MacroAction>();
            for (int i = 1; i <= maxActionCount; i++)
            {
                ActionList.Add(i.ToString(), new MacroAction(presetUnused, ""));
            }
            isEmpty = true;
        }
        /// <summary>
        /// コンストラクタ(Unused)
        /// </summary>
        /// <param name="id">このマクロのシリアル番号</param>
        public Macro(string id)
        {
            MacroId = id;
            clearActionList();

        }
        /// <summary>
        /// XMLファイルから生成する関係上、Configファイルの配列が不足した場合は２つめのコンストラクタを使用して、失敗した部分を補う。
        /// MViewerNで指定されているカメラの数に配列を満たすように、再度設定することを要する。
        /// </summary>
        /// <param name="macro">actionListが取得できるXMLから生成する</param>
        public Macro(System.Xml.Linq.XElement macro)
        {
            // Slots are reset before parsing, so a failure partway through leaves the remaining
            // slots as placeholders. If the id attribute is missing, the outer catch leaves
            // MacroId null, and both dictionary builders skip such a macro because TryParse
            // returns false for null.
            clearActionList();
            try
            {
                MacroId = macro.Attribute(xmlAttribute).Value;
                foreach (System.Xml.Linq.XElement action in macro.Elements(xmlAction))
                {
                    try
                    {
                        // A missing or non-numeric action id throws here, and the empty catch
                        // below skips just that Action element.
                        Int32 idx = Int32.Parse(action.Attribute(xmlAttribute).Value);
                        if (idx >= 1 && idx <= maxActionCount)
                        {
                            try
                            {
                                //CMDが空の場合は１つめのコンストラクタから。
                                string actionType = action.Element(xmlActionType).Value;
                                // A missing ActionType or Command element throws
                                // NullReferenceException when .Value is read.
                                string command = action.Element(xmlCommand).Value;
                                ActionList[idx.ToString()] = new MacroAction(actionType, command);
                                if (actionType.Equals(presetUnused) == false)
                                {
                                    isEmpty = false;
                                }
                            }
                            catch (Exception)
                            {
                                // The break leaves the foreach, so every later Action element of
                                // this macro is dropped as well, not only this one.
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
        public bool IsEnable()
        {
            return true;
        }
    }
}
