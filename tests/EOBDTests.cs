using System;
using System.Linq;
using Xunit;

namespace elriDor.Tests
{
    public class EOBDTests
    {
        // A Monday, in the EOBD hour (18) and before the last hour for other banks (20).
        private static readonly DateTime Monday18 = new DateTime(2026, 12, 14, 18, 5, 0);

        public EOBDTests()
        {
            Fixture.SetClock(Monday18);
            Fixture.Reset();
        }

        private static void Tick()
        {
            new global::elriDor.elriDor().EOBDWorkProcess(null, null);
        }

        [Fact]
        public void PaysEachMerchantsDueTransactionsAndRecordsTheStandingOrders()
        {
            // 2% of each transaction less its tips, rounded up to the cent; the tips are paid on.
            int astro = Fixture.AddMerchant("EOBD", "GR1601101250000000012345671", 1, 2m, minAmount: 10);
            Fixture.AddTransaction(astro, 100m);
            Fixture.AddTransaction(astro, 50m, tips: 5m);
            // A static commission is a fixed amount per transaction.
            int national = Fixture.AddMerchant("EOBD", "GR1601101250000000054321672", 2, 1.5m, isStaticCommission: true);
            Fixture.AddTransaction(national, 80m);
            Fixture.AddTransaction(national, 20m);
            int mailsBefore = Fixture.Mails().Count;

            Tick();

            Assert.Equal(147.10m, Fixture.PaidAtBank(astro));
            Assert.Equal(97.00m, Fixture.PaidAtBank(national));
            var orders = Fixture.Query(Fixture.SOExec, "select merchantid, sotype, totalamount, totalcommission, totalnbrofrecords from so_history order by totalamount desc");
            Assert.Equal(new object[] { astro, "EOBD", 147.10m, 2.90m, 2 }, orders[0].Values);
            Assert.Equal(new object[] { national, "EOBD", 97.00m, 3.00m, 2 }, orders[1].Values);
            Assert.Equal(2, Fixture.Reconciled(astro));
            Assert.Equal(2, Fixture.Reconciled(national));
            Assert.Equal(0, Convert.ToInt32(Fixture.Scalar(Fixture.SOExec, "select count(*) from merchant_so where lastsodate is null")));
            var mail = Fixture.Mails().Skip(mailsBefore).Single();
            Assert.Contains("To: backoffice@localhost", mail);
            Assert.Contains("Subject: EOBD SO Executed", mail);
        }

        [Fact]
        public void LeavesAGroupUnderItsMerchantsMinimumUnpaidUntilItsLimitDaysPass()
        {
            int merchant = Fixture.AddMerchant("EOBD", "GR1601101250000000012345671", 1, 2m, minAmount: 500, limitDays: 7, lastSODate: Monday18.AddDays(-1));
            Fixture.AddTransaction(merchant, 100m);

            Tick();

            Assert.Empty(Fixture.Query(Fixture.SOExec, "select id from so_history"));
            Assert.Equal(0, Fixture.Reconciled(merchant));
        }

        [Fact]
        public void LeavesATransferToAnotherBankPendingAfterTheLastTransferHour()
        {
            Fixture.Exec(Fixture.SOExec, "update SOExec_Config set ExtTrsfTime = '17'");
            int national = Fixture.AddMerchant("EOBD", "GR1601101250000000054321672", 2, 2m);
            Fixture.AddTransaction(national, 100m);
            int astro = Fixture.AddMerchant("EOBD", "GR1601101250000000012345671", 1, 2m);
            Fixture.AddTransaction(astro, 100m);

            Tick();

            Assert.Equal(0, Fixture.Reconciled(national));
            Assert.Equal(1, Fixture.Reconciled(astro));
            Assert.Equal(98.00m, Fixture.PaidAtBank(astro));
        }
    }
}
