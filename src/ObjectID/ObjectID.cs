/*
 * Internal counter that gives each new or deserialized Subject a distinct number, starting at 1.
 */
using System.Threading;

namespace CMN_Patterns.ObjectID
{
    class ObjectID
    {
        private static long m_objectID = 0;

        public static uint NewID()
        {
            return (uint)Interlocked.Increment(ref m_objectID);
        }
    }
}
