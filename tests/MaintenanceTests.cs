/*
 * Tests the service-maintenance check through the real-time job. Each test seeds rows in
 * SOExec_SrvDetails, runs the RT handler once at Monday noon, and checks which services end ON or
 * OFF, whether the seeded 100 transaction was paid, and what notification was logged. A service
 * that has been silent longer than srv_minutesToNotifyMaintenance (30 after Reset) is either
 * switched off in favour of this one or reported, depending on srv_autoSwitch.
 */
using System;
using System.Linq;
using Xunit;

namespace elriDor.Tests
{
    /// <summary>checkSrvMaintenanceAndProcess, through the RT job that rests on it.</summary>
    public class MaintenanceTests
    {
        private static readonly DateTime Now = new DateTime(2026, 12, 14, 12, 0, 0);
        private int merchant;

        public MaintenanceTests()
        {
            Fixture.SetClock(Now);
            Fixture.Reset();
            // One RT merchant with a 100 transaction: a reconciled count of 1 shows the job went
            // past the maintenance check.
            merchant = Fixture.AddMerchant("RT", "GR1601101250000000012345671", 1, 2m);
            Fixture.AddTransaction(merchant, 100m);
        }

        private static void Tick()
        {
            new global::elriDor.elriDor().RTWorkProcess(null, null);
        }

        private static void AddService(string name, string status, int priority, DateTime lastProcessed)
        {
            // The creation and last-processed times both take the given moment, in the same
            // yyyyMMddHHmmssfff form that Reset writes.
            Fixture.Exec(Fixture.SOExec, "insert into SOExec_SrvDetails (srv_name, srv_status, priority, srv_dateCreated, srv_dateProcessed) values (@name, @status, @priority, @processed, @processed)",
                "@name", name, "@status", status, "@priority", priority, "@processed", lastProcessed.ToString("yyyyMMddHHmmssfff"));
        }

        private static string Status(string service)
        {
            return (string)Fixture.Scalar(Fixture.SOExec, "select srv_status from SOExec_SrvDetails where srv_name = @name", "@name", service);
        }

        [Fact]
        public void AServiceThatIsOffPaysNothing()
        {
            Fixture.Exec(Fixture.SOExec, "update SOExec_SrvDetails set srv_status = 'OFF'");

            Tick();

            Assert.Equal(0, Fixture.Reconciled(merchant));
            // The stamp is compared only to the minute, because the clock runs on in seconds after
            // it is set.
            Assert.Equal(Now.ToString("yyyyMMddHHmm"), ((string)Fixture.Scalar(Fixture.SOExec, "select srv_dateProcessed from SOExec_SrvDetails")).Substring(0, 12));
        }

        [Fact]
        public void WithAutoSwitchASilentServiceOfHigherPriorityIsSwitchedOffAndThisOneOn()
        {
            Fixture.Exec(Fixture.SOExec, "update SOExec_Config set srv_autoSwitch = true");
            Fixture.Exec(Fixture.SOExec, "update SOExec_SrvDetails set srv_status = 'OFF', priority = 2");
            // Priority 1 and last processed 31 minutes ago, one minute past the threshold of 30.
            // With autoSwitch on, it is turned OFF and this service is turned ON.
            AddService("elriDor-main", "ON", 1, Now.AddMinutes(-31));

            Tick();

            Assert.Equal("ON", Status("elriDor"));
            Assert.Equal("OFF", Status("elriDor-main"));
            Assert.Equal(1, Fixture.Reconciled(merchant));
            Assert.Equal("Service elriDor Maintenance", Fixture.Scalar(Fixture.Logs, "select subject from Modules_Notifications where module_name = 'ixriRio_SOExec'"));
        }

        [Fact]
        public void WithoutAutoSwitchASilentServiceIsReportedToTheBackOffice()
        {
            AddService("elriDor-backup", "ON", 2, Now.AddMinutes(-31));
            // The backup has been silent 31 minutes and is reported. The spare, at 29 minutes, is
            // under the 30-minute threshold, so Single finds one notification.
            AddService("elriDor-spare", "ON", 3, Now.AddMinutes(-29));

            Tick();

            Assert.Equal("ON", Status("elriDor-backup"));
            var notification = Fixture.Query(Fixture.Logs, "select subject, body from Modules_Notifications where module_name = 'ixriRio_SOExec'").Single();
            Assert.Equal("Service Maintenance", notification["subject"]);
            Assert.Contains("Service elriDor-backup not running since", (string)notification["body"]);
            Assert.Equal(1, Fixture.Reconciled(merchant));
        }
    }
}
