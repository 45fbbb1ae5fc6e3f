using CyteTra.TelnetControl;

namespace CyteTra
{
    public class EventData
    {
        public EventName Name = new EventName();
        /// <summary>
        /// portNo is 0 and state is unknown until the sender sets them.
        /// </summary>
        public int portNo=0;
        public ReceiveCommand.PortState state = ReceiveCommand.PortState.unknown;

        public object data = null;
    }
}
