/*
 * Checks the service lifecycle and the logger's failure path. A nested subclass calls the
 * protected OnStart and OnStop hooks, and it reads the private timer fields by reflection to see
 * which timers are enabled. The log lines are read back from SOExec_Logs. The second test blocks
 * both log outputs and checks that Log still returns within a bounded wait.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace elriDor.Tests
{
    public class ServiceTests
    {
        private class Service : global::elriDor.elriDor
        {
            public void Start() { OnStart(new string[0]); }
            public void Stop() { OnStop(); }

            public bool TimerEnabled(string name)
            {
                // GetField returns null for an unknown name, so a renamed timer field makes
                // GetValue throw here.
                var timer = (System.Timers.Timer)typeof(global::elriDor.elriDor)
                    .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
                return timer.Enabled;
            }
        }

        /// <summary>
        /// These must match the private field names on the service exactly.
        /// </summary>
        private static readonly string[] Timers = { "EOBDTimer", "RTTimer", "RecTimer", "EOWTimer", "ScheduledTimer" };

        [Fact]
        public void OnStartLogsFiveStartLinesAndStartsTheTimersAndOnStopLogsTheTickCounts()
        {
            // Only log rows with an id above this mark belong to this test, and coalesce gives 0
            // when the table is empty.
            long before = Convert.ToInt64(Fixture.Scalar(Fixture.Logs, "select coalesce(max(id), 0) from SOExec_Logs"));
            var service = new Service();

            service.Start();
            Assert.All(Timers, timer => Assert.True(service.TimerEnabled(timer)));
            service.Stop();
            Assert.All(Timers, timer => Assert.False(service.TimerEnabled(timer)));

            var lines = Fixture.Query(Fixture.Logs, "select eventName, eventType, description, srv_Name from SOExec_Logs where id > @id order by id", "@id", before);
            // Rows are ordered by id, so this also checks that the timers are started in this
            // order.
            Assert.Equal(new[] { "EOBDSTART", "RTSTART", "RecSTART", "EOWSTART", "ScheduledSTART" },
                lines.Where(l => (string)l["eventName"] == "START").Select(l => (string)l["eventType"]));
            Assert.Contains(lines, l => (string)l["eventType"] == "EOBDSTART" && (string)l["description"] == "initialEOBDTimerDelay = 60000");
            // Stop follows Start straight away, so each tick count is expected to be zero.
            Assert.Equal(new[] { "EOBDTicks = 0", "RTTicks = 0", "RecTicks = 0", "EOWTicks = 0", "ScheduledTicks = 0" },
                lines.Where(l => (string)l["eventName"] == "STOP").Select(l => (string)l["description"]));
            Assert.All(lines, l => Assert.Equal("elriDor", l["srv_Name"]));
        }

        [Fact]
        public void LogGivesUpWhenNeitherTheLogDatabaseNorTheLogFileCanBeWritten()
        {
            var global = Global.getInstance("");
            string logs = global.LogConString;
            // A file where the folder of the log files would be.
            string logFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOExec_Logs");
            // A leftover folder is deleted first; otherwise the file could not be created under
            // the same name.
            if (Directory.Exists(logFolder))
            {
                Directory.Delete(logFolder, true);
            }
            // Creating the folder fails while a file holds its path, so the file fallback cannot
            // be written.
            File.WriteAllText(logFolder, "");
            try
            {
                // The SOExec database, which has no log table.
                global.LogConString = global.conString;
                // Log runs on a task, so a hang shows up as an incomplete task instead of blocking
                // the test.
                var log = Task.Run(() => global.Log("TEST", "WARNING", "nowhere to write", DateTime.Now));
                // Counted sleeps, not Wait(timeout): the clock that libfaketime moves also moves Wait's.
                for (int tenths = 0; tenths < 600 && !log.IsCompleted; tenths++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(log.IsCompleted);
            }
            finally
            {
                // Restoring the connection string and deleting the file lets later tests log
                // normally.
                global.LogConString = logs;
                File.Delete(logFolder);
            }
        }
    }
}
