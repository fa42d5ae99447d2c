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
            int astro = Fixture.AddMerchant("EOW", "GR1601101250000000012345671", 1, 2m);
            Fixture.AddTransaction(astro, 100m);
            Fixture.AddTransaction(astro, 50m, tips: 5m);
            int national = Fixture.AddMerchant("EOW", "GR1601101250000000054321672", 2, 1.5m, isStaticCommission: true);
            Fixture.AddTransaction(national, 80m);
            Fixture.AddTransaction(national, 20m);
            int mailsBefore = Fixture.Mails().Count;

            Tick();

            Assert.Equal(147.10m, Fixture.PaidAtBank(astro));
            Assert.Equal(97.00m, Fixture.PaidAtBank(national));
            var orders = Fixture.Query(Fixture.SOExec, "select merchantid, sotype, totalamount, totalcommission, totalnbrofrecords from so_history order by totalamount desc");
            Assert.Equal(new object[] { astro, "EOW", 147.10m, 2.90m, 2 }, orders[0].Values);
            Assert.Equal(new object[] { national, "EOW", 97.00m, 3.00m, 2 }, orders[1].Values);
            Assert.Equal(2, Fixture.Reconciled(astro));
            Assert.Equal(2, Fixture.Reconciled(national));
            Assert.Equal(0, Convert.ToInt32(Fixture.Scalar(Fixture.SOExec, "select count(*) from merchant_so where lastsodate is null")));
            Assert.Contains("Subject: EOW SO Execution", Fixture.Mails().Skip(mailsBefore).Single());
        }

        [Fact]
        public void PaysNothingOnAnotherWeekdayOrInAnotherHour()
        {
            int merchant = Fixture.AddMerchant("EOW", "GR1601101250000000012345671", 1, 2m);
            Fixture.AddTransaction(merchant, 100m);

            Fixture.SetClock(Friday17.AddDays(-1));
            Tick();
            Fixture.SetClock(Friday17.AddHours(1));
            Tick();

            Assert.Empty(Fixture.Query(Fixture.SOExec, "select id from so_history"));
            Assert.Equal(0, Fixture.Reconciled(merchant));
        }
    }
}
