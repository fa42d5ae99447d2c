/*
 * Runs the end-of-week standing-order job by calling its handler directly, with the clock at
 * Friday 17:05 to match the EOWDay and EOWTime that Fixture.Reset sets. One test checks a full
 * weekly payout to two merchants. The other checks that the job pays nothing on the day before or
 * in the hour after.
 */
using System;
using System.Linq;
using Xunit;

namespace elriDor.Tests
{
    public class EOWTests
    {
        // The configured end of week: Friday, hour 17.
        private static readonly DateTime Friday17 = new DateTime(2026, 12, 18, 17, 5, 0);

        public EOWTests()
        {
            Fixture.SetClock(Friday17);
            Fixture.Reset();
        }

        private static void Tick()
        {
            new global::elriDor.elriDor().EOWWorkProcess(null, null);
        }

        [Fact]
        public void PaysEachMerchantsWeekAndRecordsTheStandingOrders()
        {
            int[] merchants = Fixture.AddTwoMerchants("EOW");
            int mailsBefore = Fixture.Mails().Count;

            Tick();

            Fixture.AssertTwoMerchantsPaid(merchants, "EOW");
            var mail = Fixture.Mails().Skip(mailsBefore).Single();
            Assert.Contains("To: backoffice@localhost", mail);
            Assert.Contains("Subject: EOW SO Execution", mail);
        }

        [Fact]
        public void PaysNothingOnAnotherWeekdayOrInAnotherHour()
        {
            int merchant = Fixture.AddMerchant("EOW", "GR1601101250000000012345671", 1, 2m);
            Fixture.AddTransaction(merchant, 100m);

            // Thursday 17:05 is the right hour on the wrong day, and Friday 18:05 is the right day
            // in the wrong hour.
            Fixture.SetClock(Friday17.AddDays(-1));
            Tick();
            Fixture.SetClock(Friday17.AddHours(1));
            Tick();

            Assert.Empty(Fixture.Query(Fixture.SOExec, "select id from so_history"));
            Assert.Equal(0, Fixture.Reconciled(merchant));
        }
    }
}
