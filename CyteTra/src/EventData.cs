
namespace CyteTra
{
    public class EventData
    {
        public EventName Name = new EventName();
        /// <summary>
        /// portNo is 0 and state is Invalid until the sender sets them.
        /// </summary>
        public int portNo=0;
        public ReceiveCommand.PortState state = ReceiveCommand.PortState.Invalid;

        public object data = null;
    }
}
