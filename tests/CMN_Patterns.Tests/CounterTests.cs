/*
 * Checks two process-wide counters. It checks that export event ids and export task ids stay
 * unique when many threads draw them at once. It also checks that TimeStamp.Modify orders stamps
 * by when they were modified and follows TimeStamp.GlobalTime.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CMN_Patterns.Tests
{
    using CMN_Patterns.ExportID;
    using CMN_Patterns.TimeStamp;

    public class CounterTests
    {
        [Fact]
        public void ExportIdsAreDistinctAcrossThreads()
        {
            ConcurrentBag<uint> events = new ConcurrentBag<uint>();
            ConcurrentBag<uint> tasks = new ConcurrentBag<uint>();
            // Each of the 2000 parallel iterations draws one id of each kind, so a distinct count
            // of 2000 below means no two calls returned the same id.
            Parallel.For(0, 2000, nIndex =>
            {
                events.Add(ExportEventID.NewExportEventID());
                tasks.Add(ExportTaskID.NewExportTaskID());
            });

            Assert.Equal(2000, events.Distinct().Count());
            Assert.Equal(2000, tasks.Distinct().Count());
        }

        [Fact]
        public void ModifyMakesAStampNewer()
        {
            TimeStamp fresh = new TimeStamp();
            TimeStamp earlier = new TimeStamp();
            earlier.Modify();
            TimeStamp later = new TimeStamp();
            later.Modify();

            Assert.True(fresh < earlier);
            Assert.True(later > earlier);
            Assert.False(earlier > later);
            Assert.True(later >= earlier);
            Assert.False(earlier >= later);
            Assert.True(earlier <= later);
            Assert.False(later <= earlier);
            Assert.Equal(later.Time, new TimeStamp(later).Time);

            // GlobalTime is shared by the whole process, so it is restored in finally. With a
            // saved value of 5 it is set to 105, and Modify is then expected to give 106.
            int nSaved = TimeStamp.GlobalTime;
            try
            {
                TimeStamp.GlobalTime = nSaved + 100;
                fresh.Modify();
                Assert.Equal((uint)(nSaved + 101), fresh.Time);
            }
            finally
            {
                TimeStamp.GlobalTime = nSaved;
            }
        }
    }
}
