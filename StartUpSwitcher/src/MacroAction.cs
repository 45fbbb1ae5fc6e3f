/*
 * Turns a macro action's type text and command into an ActionType. "Wait" needs a numeric command;
 * "Camera_" and "Device_" need a numeric suffix, which is kept in Number. Any other text, or a
 * failed number check, leaves ActionType.None, while CommandValue still keeps the command.
 */
using System;

namespace StartUpSwitcher
{
    public class MacroAction
    {
        private static readonly string unusedValue = "unused";
        private static readonly string selCameraValue = "SelectedCamera";
        private static readonly string selDeviceValue = "SelectedDevice";
        private static readonly string fixCameraPrefix = "Camera_";
        private static readonly string fixDevicePrefix = "Device_";
        private static readonly string WaitAction = "Wait";
        public enum ActionType
        {
            None,
            SelectedCamera,
            SelectedDevice,
            Wait,
            FixCamera,
            FixDevice
        };

        public ActionType Action { get; private set; }
        /// <summary>
        /// Set only for the Camera_ and Device_ forms, even when the suffix is not numeric; e.g.
        /// "Camera_3" gives FixCamera with "3", and "Camera_x" gives None with "x".
        /// </summary>
        public string Number { get; private set; }
        public string CommandValue { get; private set; }

        public MacroAction(string action, string command)
        {
            Action = ActionType.None;
            CommandValue = command;
            if (action.Equals(WaitAction))
            {
                try
                {
                    // Parsed only as a check; the command stays in CommandValue as text.
                    int.Parse(command);
                    Action = ActionType.Wait;
                }
                catch { }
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
                Number = action.Substring(fixCameraPrefix.Length);
                try
                {
                    int.Parse(Number);
                    Action = ActionType.FixCamera;
                }
                catch { }
            }
            else if (action.StartsWith(fixDevicePrefix))
            {
                Number = action.Substring(fixDevicePrefix.Length);
                try
                {
                    int.Parse(Number);
                    Action = ActionType.FixDevice;
                }
                catch { }
            }
        }
    }
}
