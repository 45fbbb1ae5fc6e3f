/*
 * Holds one event: its name, an untyped payload and a time.
 */
using System;

namespace StartUpSwitcher
{
    class EventData
    {
        public EventName Name;
        public object data;
        public DateTime date;

        public EventData() { }
    }
}
