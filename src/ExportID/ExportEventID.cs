/*
 * Hands out process-wide export event numbers starting at 1; the atomic increment gives concurrent
 * callers distinct values.
 */
using System.Threading;

namespace CMN_Patterns.ExportID
{
    public class ExportEventID
    {
        private static long m_exportEventID = 0;

        public static uint NewExportEventID()
        {
            return (uint)Interlocked.Increment(ref m_exportEventID);
        }
    }
}
