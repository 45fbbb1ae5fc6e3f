/*
 * Runs a hardware self-test on a two-line character display: it checks every key of the key
 * matrix, then each joystick channel in both directions, then the display itself, and finally runs
 * a factory-settings script and creates a reboot marker file. Device callbacks and a one-shot
 * timer run on other threads and only push EventData into a shared BlockingCollection. Start's
 * loop takes these events one at a time and passes each to the current state method, whose return
 * value becomes the next state. Start blocks until ExitAction clears isRunning.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using PiLib.Accessor;

namespace StartUpSwitcher
{
    class MaintenanceMode : IMode
    {
        /// <summary>
        /// Each state method takes one event and returns the handler for the next event, which is
        /// why the delegate type returns itself; returning the same method keeps the current state.
        /// </summary>
        private delegate ActionHandler ActionHandler(EventData ev);
        /// <summary>
        /// Shared by the LCD test's final screen and the last entry of both check-message tables,
        /// so it shows whenever a sequence is finished.
        /// </summary>
        private static readonly string completeStr = "ｶﾝﾘｮｳ           "; 

        private ACM1602NI_drv dispDrv;
        private Joystick adDevice;
        private KeyMatrix keyMap;
        private ConfigFile configFiles;

        /// <summary>
        /// Created and disposed inside Start; the handlers use a null-conditional TryAdd, so events
        /// raised before Start are dropped.
        /// </summary>
        private BlockingCollection<EventData> eventList;   

        /// <summary>
        /// EventName : table
        /// </summary>
        private readonly EventName[] keyEventConverter =
        {
            EventName.KeyEvent1         , EventName.KeyEvent4   , EventName.KeyEvent7  , EventName.KeyEventAutoFocus,
            EventName.KeyEvent2         , EventName.KeyEvent5   , EventName.KeyEvent8  , EventName.KeyEvent0        ,
            EventName.KeyEvent3         , EventName.KeyEvent6   , EventName.KeyEvent9  , EventName.KeyEventClear    ,
            EventName.EventInvalid      , EventName.EventInvalid, EventName.KeyEventCustom, EventName.KeyEventCamera   , 
            EventName.KeyEventPresetMove, EventName.KeyEventPresetSet, EventName.KeyEventFocusFar, EventName.KeyEventFocusNear
        };

        /// <summary>
        /// Order in which keys must be pressed during the key test. checkOrderIndex indexes this
        /// table and keyCheckMessage together, and keyCheckMessage has one extra entry, so the
        /// message after the last key (index 18) is completeStr.
        /// </summary>
        private readonly EventName[] keyCheckOrder =
        {
            EventName.KeyEvent1, EventName.KeyEvent2, EventName.KeyEvent3, EventName.KeyEvent4, EventName.KeyEvent5,
            EventName.KeyEvent6, EventName.KeyEvent7, EventName.KeyEvent8, EventName.KeyEvent9, EventName.KeyEvent0,
            EventName.KeyEventClear, EventName.KeyEventCustom, EventName.KeyEventCamera, EventName.KeyEventPresetMove,
            EventName.KeyEventPresetSet,EventName.KeyEventFocusFar ,EventName.KeyEventFocusNear, EventName.KeyEventAutoFocus
        };

        /// <summary>
        /// Progress cursor reused by all three tests; each test's message state resets it to 0,
        /// except the key test, which Start resets.
        /// </summary>
        private int checkOrderIndex;
        /// <summary>
        /// Joystick threshold: a channel reading above 243 or below -243 counts as a deflection in
        /// that direction.
        /// </summary>
        private readonly int checkAdValue = 243;

        /// <summary>
        /// One-shot 1000 ms timer; each expiry posts a TimerEventActionDisplay, which moves a
        /// message state into its check state.
        /// </summary>
        private System.Timers.Timer actionTimeoutTimer;

        /// <summary>
        /// Read by Start's loop and cleared only in ExitAction.
        /// </summary>
        private bool isRunning = true;
        /// <summary>
        /// Reassigned by the dispatch loop and compared in JoystickEventhandler, so joystick events
        /// are queued only while the joystick test is active.
        /// </summary>
        private ActionHandler curState;
        
        private readonly string mentenanceStr = "ﾒﾝﾃﾅﾝｽﾓｰﾄﾞ      ";
        private readonly string inputkeyStr = "ｷｰﾆｭｳﾘｮｸﾁｭｳ     ";
        private readonly string joystickCheckStr = "ｼﾞｮｲｽﾃｨｯｸﾁｪｯｸ   ";
        private readonly string LcdCheckStr = "LCDﾁｪｯｸ         ";
        private readonly string emptyStr = "                ";
        /// <summary>
        /// Sixteen 0xff bytes, one per column, written to both lines in the first LCD test step.
        /// </summary>
        private readonly byte[] fillBoxChar = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
        private readonly string[] keyCheckMessage =
        {
            "[1] ｦﾆｭｳﾘｮｸ     ", "[2] ｦﾆｭｳﾘｮｸ     ", "[3] ｦﾆｭｳﾘｮｸ     ", "[4] ｦﾆｭｳﾘｮｸ     ", "[5] ｦﾆｭｳﾘｮｸ     ",
            "[6] ｦﾆｭｳﾘｮｸ     ", "[7] ｦﾆｭｳﾘｮｸ     ", "[8] ｦﾆｭｳﾘｮｸ     ", "[9] ｦﾆｭｳﾘｮｸ     ", "[0] ｦﾆｭｳﾘｮｸ     ",
            "[ｸﾘｱ] ｦﾆｭｳﾘｮｸ   ", "[ｶｽﾀﾑ] ｦﾆｭｳﾘｮｸ  ", "[ｶﾒﾗ] ｦﾆｭｳﾘｮｸ   ", "[ｲﾄﾞｳ] ｦﾆｭｳﾘｮｸ  ", "[ﾄｳﾛｸ] ｦﾆｭｳﾘｮｸ  ", 
            "[ｴﾝ] ｦﾆｭｳﾘｮｸ    ", "[ｷﾝ] ｦﾆｭｳﾘｮｸ    ", "[TOP] ｦﾆｭｳﾘｮｸ   ", completeStr

        };
        /// <summary>
        /// Six prompts, in the order in which StateAdCheckAction tests the directions, followed by
        /// completeStr at index 6.
        /// </summary>
        private readonly string[] joystickCheckMessage =
        {
            "[>]             ", "[<]             ", "[^]             ", "[v]             ",
            "[TELE]          ", "[WIDE]          ", completeStr
        };

        /// <summary>
        /// Passed to UpdateCharData(1, 1, ...) for joystick steps 0 to 3; 0x06 and 0x07 are the
        /// CGRAM slots that Start fills with upArrow and downArrow.
        /// </summary>
        private readonly byte[] arrowData = { 0x7E, 0x7F, 0x06, 0x07 };
        private readonly byte[] upArrow = { 0x00, 0x04, 0x0e, 0x15, 0x04, 0x04, 0x00, 0x00 };
        private readonly byte[] downArrow = { 0x00, 0x04, 0x04, 0x15, 0x0e, 0x04, 0x00, 0x00 };
        private readonly string LcdCheckMessage = "ｶｲｼ:[ｶﾒﾗ]       ";

        /// <summary>
        /// Only stores the shared device objects; nothing runs until Start is called.
        /// </summary>
        public MaintenanceMode(ConfigFile configFile, ref KeyMatrix map, ref ACM1602NI_drv disp, ref Joystick joy)
        {
            configFiles = configFile;
            dispDrv = disp;
            adDevice = joy;
            keyMap = map;
        }

        public void Start()
        {
            // Both using blocks end when the loop exits, which disposes the queue and the timer.
            using (eventList = new BlockingCollection<EventData>())
            {
                using (actionTimeoutTimer = new System.Timers.Timer(1000))
                {
                    actionTimeoutTimer.AutoReset = false;
                    actionTimeoutTimer.Elapsed += ActionTimerTimeoutHandler;
                    // The CGRAM slots must hold their patterns before the arrowData entries 0x06
                    // and 0x07 are drawn.
                    dispDrv.SetCGRAM(0x06, upArrow);
                    dispDrv.SetCGRAM(0x07, downArrow);
                    DrawDisplay(mentenanceStr, emptyStr);

                    var dispTask = dispDrv.DisplayMain();

                    // The joystick receives the stored calibration before its conversion loop
                    // starts, and each device receives its callback before its main loop is
                    // started.
                    adDevice.SaveCalibration(configFiles.Calibration);
                    adDevice.SetDelegate(JoystickEventhandler);
                    var joyTask = adDevice.AdConvertMain();

                    keyMap.SetDelegate(KeyEventHandler);
                    var keyTask = keyMap.KeyMatrixMain();

                    // The key test starts in its message state. The timer armed next posts the
                    // event that, about a second later, replaces the title screen with the prompt
                    // for keyCheckOrder[0].
                    curState = StateKeyCheckMessageAction;
                    SetActionTimer("");

                    checkOrderIndex = 0;

                    while (isRunning)
                    {
                        try
                        {
                            EventData ev;
                            // The 1000 ms timeout lets the loop recheck isRunning at least once a
                            // second, even when no events arrive.
                            if (eventList.TryTake(out ev, 1000))
                            {
                                // Events are handled strictly one at a time on this thread, so
                                // checkOrderIndex changes only here.
                                curState = curState?.Invoke(ev);
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception thrown by a state method is logged and the current
                            // state is kept, because curState is reassigned only when Invoke
                            // returns.
                            Console.WriteLine(e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws both lines; callers pass strings already padded to 16 characters.
        /// </summary>
        private void DrawDisplay(string line1, string line2)
        {
            DisplayText dt = new DisplayText("aa", 0, line1, line2, "");
            dispDrv.DrawDisplay(dt);
        }

        /// <summary>
        /// Stopping and then starting the one-shot timer makes its next expiry a full second from
        /// now, even if it was already running.
        /// </summary>
        private void SetActionTimer(string message)
        {
            actionTimeoutTimer.Stop();
            actionTimeoutTimer.Start();
        }

        /// <summary>
        /// Ignores every event except the timer event, then shows the prompt for the current key
        /// index.
        /// </summary>
        private ActionHandler StateKeyCheckMessageAction(EventData ev)
        {
            if (ev.Name == EventName.TimerEventActionDisplay)
            {
                DrawDisplay(inputkeyStr, keyCheckMessage[checkOrderIndex]);
                return StateKeyCheckAction;
            }
            return StateKeyCheckMessageAction;
        }
        /// <summary>
        /// Resets the index for the joystick test and shows the first direction prompt with
        /// arrowData[0].
        /// </summary>
        private ActionHandler StateAdCheckMessageAction(EventData ev)
        {
            if (ev.Name == EventName.TimerEventActionDisplay)
            {
                checkOrderIndex = 0;
                DrawDisplay(joystickCheckStr, joystickCheckMessage[checkOrderIndex]);
                dispDrv.UpdateCharData(1, 1, arrowData[checkOrderIndex]);
                return StateAdCheckAction;
            }
            return StateAdCheckMessageAction;
        }
        /// <summary>
        /// Resets the index so that StateLcdCheckAction's steps start at 0, and prompts for the
        /// camera key.
        /// </summary>
        private ActionHandler StateLcdCheckMessageAction(EventData ev)
        {
            if (ev.Name == EventName.TimerEventActionDisplay)
            {
                checkOrderIndex = 0;
                DrawDisplay(LcdCheckStr, LcdCheckMessage);
                return StateLcdCheckAction;
            }
            return StateLcdCheckMessageAction;
        }

        /// <summary>
        /// Only the key expected by keyCheckOrder advances the test; wrong keys and all other
        /// events are ignored. Example: at index 3, pressing key 5 does nothing, while pressing key
        /// 4 moves to index 4 and shows the "[5]" prompt.
        /// </summary>
        private ActionHandler StateKeyCheckAction(EventData ev)
        {
            if (ev.Name == keyCheckOrder[checkOrderIndex])
            {
                checkOrderIndex++;
                DrawDisplay(inputkeyStr, keyCheckMessage[checkOrderIndex]);
            }

            // After the 18th key the index is 18, which is also keyCheckMessage's completeStr
            // entry. The timer is rearmed, and the joystick message state waits for its expiry.
            if (checkOrderIndex >= keyCheckOrder.Length)
            {
                SetActionTimer("");
                return StateAdCheckMessageAction;
            }
            return StateKeyCheckAction;
        }

        /// <summary>
        /// Steps 0 to 5 test pan positive, pan negative, tilt positive, tilt negative, zoom
        /// positive and zoom negative. Each step advances only when its own channel passes
        /// ±checkAdValue, and the other channels are ignored. Example: at step 0, a pan reading of
        /// 250 moves to step 1 and shows joystickCheckMessage[1] with arrowData[1].
        /// </summary>
        private ActionHandler StateAdCheckAction(EventData ev)
        {
            if (ev.Name == EventName.EventPTZ)
            {
                // The int[] queued by JoystickEventhandler, indexed by CameraPtz.
                int[] adValue = (int[])ev.data;
                switch (checkOrderIndex)
                {
                    case 0:
                        if (adValue[(int)CameraPtz.pan] > checkAdValue)
                        {
                            checkOrderIndex++;
                            DrawDisplay(joystickCheckStr, joystickCheckMessage[checkOrderIndex]);
                            dispDrv.UpdateCharData(1, 1, arrowData[checkOrderIndex]);
                        }
                        break;
                    case 1:
                        if (adValue[(int)CameraPtz.pan] < (checkAdValue * -1))
                        {
                            checkOrderIndex++;
                            DrawDisplay(joystickCheckStr, joystickCheckMessage[checkOrderIndex]);
                            dispDrv.UpdateCharData(1, 1, arrowData[checkOrderIndex]);
                        }
                        break;
                    case 2:
                        if (adValue[(int)CameraPtz.tilt] > checkAdValue)
                        {
                            checkOrderIndex++;
                            DrawDisplay(joystickCheckStr, joystickCheckMessage[checkOrderIndex]);
                            dispDrv.UpdateCharData(1, 1, arrowData[checkOrderIndex]);
                        }
                        break;
                    // Steps 3 to 5 redraw only the text; the four entries of arrowData cover the
                    // prompts for steps 0 to 3.
                    case 3:
                        if (adValue[(int)CameraPtz.tilt] < (checkAdValue * -1))
                        {
                            checkOrderIndex++;
                            DrawDisplay(joystickCheckStr, joystickCheckMessage[checkOrderIndex]);
                        }
                        break;
                    case 4:
                        if (adValue[(int)CameraPtz.zoom] > checkAdValue)
                        {
                            checkOrderIndex++;
                            DrawDisplay(joystickCheckStr, joystickCheckMessage[checkOrderIndex]);
                        }
                        break;
                    // The last direction shows completeStr (index 6), arms the timer and hands
                    // over to the LCD test.
                    case 5:
                        if (adValue[(int)CameraPtz.zoom] < (checkAdValue * -1))
                        {
                            checkOrderIndex++;
                            DrawDisplay(joystickCheckStr, joystickCheckMessage[checkOrderIndex]);
                            SetActionTimer("");
                            return StateLcdCheckMessageAction;
                        }
                        break;
                    default:
                        break;
                }
            }
            return StateAdCheckAction;
        }

        /// <summary>
        /// Each press of the camera key advances one step: the first fills every cell, the second
        /// blanks both lines, and the third shows completeStr and arms the timer. Other events are
        /// ignored.
        /// </summary>
        private ActionHandler StateLcdCheckAction(EventData ev)
        {
            if (ev.Name == EventName.KeyEventCamera)
            {
                switch (checkOrderIndex)
                {
                    case 0:
                        dispDrv.UpdateLineData(fillBoxChar, fillBoxChar);
                        checkOrderIndex++;
                        break;
                    case 1:
                        DrawDisplay(emptyStr, emptyStr);
                        checkOrderIndex++;
                        break;
                    case 2:
                        DrawDisplay(completeStr, emptyStr);
                        SetActionTimer("");
                        return ExitAction;
                    default:
                        break;
                }
            }
            return StateLcdCheckAction;
        }

        /// <summary>
        /// Reached on the next event after the LCD test, normally the timer expiry a second later.
        /// The commands run on the loop thread, and clearing isRunning ends Start's loop once this
        /// call returns. Returning itself keeps this state if it is invoked again.
        /// </summary>
        private ActionHandler ExitAction(EventData ev)
        {
            isRunning = false;
            // Runs the factory-settings script first, then creates the reboot marker file.
            StartUpApp.ExecCommand("/bin/sh", "/opt/piLab/cmd/factorySetting.sh");
            StartUpApp.ExecCommand("/usr/bin/touch", "/opt/piLab/reboot.txt");
            return ExitAction;
        }

        /// <summary>
        /// ジョイスティックのAD変換値が有効範囲内に入っているか確認します。
        /// </summary>
        /// <param name="value">AD変換値(channel: 0:PAN, 1:TILT, 2:ZOOM)</param>
        /// <returns>true:有効値外、false:有効値内</returns>
        private bool isEffectiveValue(ref int[] value)
        {
            int checkMinValue = checkAdValue * (-1);

            // The bounds are exclusive. Example: {0, 250, 0} or {0, 0, -300} gives true, while
            // {100, -200, 243} gives false.
            if (checkAdValue < value[(int)CameraPtz.pan] || checkAdValue < value[(int)CameraPtz.tilt] || checkAdValue < value[(int)CameraPtz.zoom])
            {
                return true;
            }
            else if (checkMinValue > value[(int)CameraPtz.pan] || checkMinValue > value[(int)CameraPtz.tilt] || checkMinValue > value[(int)CameraPtz.zoom])
            {
                return true;
            }
            return false;
        }


        // イベントハンドラ
        private void ActionTimerTimeoutHandler(object sender, System.Timers.ElapsedEventArgs e)
        {
            EventData ev = new EventData();
            ev.Name = EventName.TimerEventActionDisplay;
            ev.data = null;
            // Runs on the timer's thread; it only enqueues the event, so the state change happens
            // in Start's loop.
            eventList?.TryAdd(ev);
        }

        private void JoystickEventhandler(int[] value)
        {
            // Readings within ±243 on every channel, and readings that arrive outside the joystick
            // test, are dropped before reaching the queue.
            if(isEffectiveValue(ref value) && curState == StateAdCheckAction)
            {
                EventData ev = new EventData();
                ev.Name = EventName.EventPTZ;
                ev.data = value;
                eventList?.TryAdd(ev);
            }
        }
        private void KeyEventHandler(KeyMatrix.KeyEvent key)
        {
            // Only presses are queued and releases are dropped, so each press counts once.
            if (key.State == KeyMatrix.KeyState.pressed)
            {
                EventData ev = new EventData();
                // KeyId must be 0 to 19 to index keyEventConverter. Ids 12 and 13 map to
                // EventInvalid, which no state accepts.
                ev.Name = keyEventConverter[key.KeyId];
                ev.data = key.State;
                eventList?.TryAdd(ev);
            }
        }
    }
}
