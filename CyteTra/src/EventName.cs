namespace CyteTra
{
    public enum EventName
    {
        /// <summary>
        /// EventInvalid is explicitly -1, so the real events are numbered from 0 upward.
        /// </summary>
        EventInvalid = -1,
        EventSensorAction,      //CameraCheck Signal(any port)
        EventPushInitButton,  //Initialize push button
        EventReleaseInitButton,  //Initialize release button
        EventWaitReleased  //Start Releasable Wait
    }
}
