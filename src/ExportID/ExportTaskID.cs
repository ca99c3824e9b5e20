/*
 * Hands out process-wide export task numbers starting at 1; the atomic increment gives concurrent
 * callers distinct values.
 */
using System.Threading;

namespace CMN_Patterns.ExportID
{
    public class ExportTaskID
    {
        private static long m_exportTaskID = 0;

        public static uint NewExportTaskID()
        {
            return (uint)Interlocked.Increment(ref m_exportTaskID);
        }
    }
}
