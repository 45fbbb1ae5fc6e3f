/*
 * Runs one startup maintenance action chosen by ActionMode: saving joystick calibration, or
 * running a user-initialisation or factory-setting shell script. Start shows the action title,
 * runs the action on its own thread, then drives a small state machine fed by a blocking queue. A
 * one-shot one-second timer posts TimerEventActionDisplay into that queue. The first tick shows
 * the completion message and rearms the timer, and the second ends the loop, creating the reboot
 * marker file for each listed mode.
 */
using System;

using System.Collections.Concurrent;
using System.Timers;

using PiLib.Accessor;

namespace StartUpSwitcher
{
    internal class SpecialMode : IMode
    {
        public enum ActionMode
        {
            ModeFactorySetting = 0,
            ModeCalibration,
            ModeInitUser
        }

        /// <summary>
        /// Each handler returns the handler for the next event, so the current state is just the
        /// delegate held in the Start loop.
        /// </summary>
        private delegate ActionHandler ActionHandler(EventData ev);
        private ACM1602NI_drv dispDrv;
        private Joystick adDevice;
        private KeyMatrix keyMap;
        private ConfigFile configFiles;
        /// <summary>
        /// Also used as the index into ActionTitleStr and ActionCompTitleStr.
        /// </summary>
        private ActionMode actionMode { get; set; }
        private bool isRunning = true;

        /// <summary>
        /// Set only while Start runs; the timer callback posts into it.
        /// </summary>
        private BlockingCollection<EventData> eventList;

        private Timer actionTimeoutTimer;
        private bool isReboot = false;
        private Messages langMessage;

        public SpecialMode(ConfigFile configFile, ref KeyMatrix map, ref ACM1602NI_drv disp, ref Joystick joy, ref ProductInfo product, ActionMode mode)
        {
            configFiles = configFile;
            dispDrv = disp;
            adDevice = joy;
            keyMap = map;
            actionMode = mode;
            langMessage = new Messages(product.language);
        }

        public void Start()
        {
            using (var eventList = new BlockingCollection<EventData>())
            {
                this.eventList = eventList;

                using (var ac = new Timer(1000))
                {
                    actionTimeoutTimer = ac;
                    // One-shot: each tick needs SetActionTimer to arm the next one.
                    actionTimeoutTimer.AutoReset = false;
                    actionTimeoutTimer.Elapsed += ActionTimerTimeoutHandler;

                    DrawDisplay(langMessage.ActionTitleStr[(int)actionMode], langMessage.emptyStr);

                    var result = dispDrv.DisplayMain();
                    // Runs synchronously, so the title stays on the display until the action
                    // returns; only these three modes set isReboot.
                    switch (actionMode)
                    {
                        case ActionMode.ModeCalibration:
                            adDevice.SaveCalibration(configFiles.Calibration);
                            isReboot = true;
                            break;
                        case ActionMode.ModeInitUser:
                            StartUpApp.ExecCommand("/bin/sh", "/opt/piLab/cmd/initializeUser.sh");
                            isReboot = true;
                            break;
                        case ActionMode.ModeFactorySetting:
                            StartUpApp.ExecCommand("/bin/sh", "/opt/piLab/cmd/factorySetting.sh");
                            isReboot = true;
                            break;
                        default:
                            break;
                    }

                    ActionHandler curActionHandler = StateMessageAction;
                    // Armed only after the action, so the completion message appears one second
                    // after it finishes.
                    SetActionTimer();

                    while (isRunning)
                    {
                        try
                        {
                            // The one-second timeout lets the loop see isRunning go false even
                            // when no event arrives.
                            if (eventList.TryTake(out EventData ev, 1000))
                            {
                                // If a handler throws, the assignment is skipped, so the current
                                // state is kept and the loop goes on after logging.
                                curActionHandler = curActionHandler?.Invoke(ev);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    }
                }
            }
        }

        private void DrawDisplay(string line1, string line2)
        {
            var dt = new DisplayText("aa", 0, line1, line2, "");
            dispDrv.DrawDisplay(dt);
        }

        private void SetActionTimer()
        {
            // Stop then Start restarts the full 1000 ms countdown.
            actionTimeoutTimer.Stop();
            actionTimeoutTimer.Start();
        }

        /// <summary>
        /// Runs on a timer thread and only queues an event, so every handler runs on the Start
        /// thread.
        /// </summary>
        private void ActionTimerTimeoutHandler(object sender, ElapsedEventArgs e)
        {
            var ev = new EventData();
            ev.Name = EventName.TimerEventActionDisplay;
            ev.data = null;
            eventList?.TryAdd(ev);
        }

        private ActionHandler StateMessageAction(EventData ev)
        {
            if (ev.Name == EventName.TimerEventActionDisplay)
            {
                DrawDisplay(langMessage.ActionCompTitleStr[(int)actionMode], langMessage.completeStr);
                SetActionTimer();
                return ExitAction;
            }

            return StateMessageAction;
        }

        /// <summary>
        /// Clearing isRunning ends the Start loop once this call returns; returning itself keeps
        /// the state final.
        /// </summary>
        private ActionHandler ExitAction(EventData ev)
        {
            isRunning = false;

            if (isReboot)
            {
                StartUpApp.ExecCommand("/usr/bin/touch", "/opt/piLab/reboot.txt");
            }

            return this.ExitAction;
        }
    }
}
