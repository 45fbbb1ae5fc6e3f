/*
 * Event kinds carried in EventData through the mode event queues; SpecialMode posts
 * TimerEventActionDisplay from its timer.
 */
namespace StartUpSwitcher
{
    public enum EventName
    {
        /// <summary>
        /// Set to -1 so the members after it count up from 0, giving KeyEvent0 through KeyEvent9
        /// the values 0 to 9.
        /// </summary>
        EventInvalid = -1,
        KeyEvent0,
        KeyEvent1,
        KeyEvent2,
        KeyEvent3,
        KeyEvent4,
        KeyEvent5,
        KeyEvent6,
        KeyEvent7,
        KeyEvent8,
        KeyEvent9,
        KeyEventAutoFocus,
        KeyEventFocusFar,
        KeyEventFocusNear,
        KeyEventPresetMove,
        KeyEventPresetSet,
        KeyEventCamera,
        KeyEventCustom,
        KeyEventClear,
        EventPTZ,
        TimerEventAutoTrans,
        TimerEventActionDisplay,
        TimerEventStatusDisplay,
        EventHTTPResponse,
        EventChangeCamera,
        EventFinishMacro,
    }
}
