/*
 * Stamps an object with the next value of a process-wide counter each time Modify is called, so
 * comparing two stamps shows which object changed more recently. A new stamp starts at 0, older
 * than any modification, and the copy constructor takes over another stamp's value.
 */
using System.Threading;

namespace CMN_Patterns.TimeStamp
{
    public class TimeStamp
    {
        private uint m_TimeStamp;

        static int globalTimeStamp = 0;

        public TimeStamp()
        {
            m_TimeStamp = 0;
        }

        public TimeStamp(TimeStamp timeStamp)
        {
            m_TimeStamp = timeStamp.m_TimeStamp;
        }

        /// <summary>
        /// Setting this moves the shared counter for all stamps; the next Modify then returns the
        /// new value plus 1.
        /// </summary>
        public static int GlobalTime
        {
            get { return globalTimeStamp; }
            set { globalTimeStamp = value; }
        }

        public uint Time
        {
            get { return m_TimeStamp; }
        }

        public void Modify()
        {
            // The atomic increment gives two stamps modified on different threads different
            // values.
            m_TimeStamp = (uint)Interlocked.Increment(ref globalTimeStamp);
        }

        public static bool operator >(TimeStamp ts1, TimeStamp ts2)
        {
            return (ts1.Time > ts2.Time);
        }

        public static bool operator <(TimeStamp ts1, TimeStamp ts2)
        {
            return (ts1.Time < ts2.Time);
        }

        public static bool operator >=(TimeStamp ts1, TimeStamp ts2)
        {
            return (ts1.Time >= ts2.Time);
        }

        public static bool operator <=(TimeStamp ts1, TimeStamp ts2)
        {
            return (ts1.Time <= ts2.Time);
        }
    }
}
