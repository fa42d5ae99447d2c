/*
 * Runs the real-time standing-order job at Monday 20:05, the hour in which Fixture.Reset lets
 * transfers to other banks go out. The first test checks that each transaction becomes its own
 * payment and its own so_history row, less its commission. The other tests hold a bank 2 transfer
 * outside that hour, hold a transaction under its merchant's minimum, and check that a record with
 * an unusable beneficiary account is reported while the records after it are still paid.
 */
using System;
using System.Linq;
using Xunit;

namespace elriDor.Tests
{
    public class RTTests
    {
        // A Monday, in the hour in which other banks are paid (ExtTrsfTime, 20).
        private static readonly DateTime Monday20 = new DateTime(2026, 12, 14, 20, 5, 0);

        public RTTests()
        {
            Fixture.SetClock(Monday20);
            Fixture.Reset();
        }

        private static void Tick()
        {
            new global::elriDor.elriDor().RTWorkProcess(null, null);
        }

        [Fact]
        public void PaysEachTransactionAtOnceLessItsCommission()
        {
            int astro = Fixture.AddMerchant("RT", "GR1601101250000000012345671", 1, 2m);
            Fixture.AddTransaction(astro, 100m);
            Fixture.AddTransaction(astro, 50m, tips: 5m);
            int national = Fixture.AddMerchant("RT", "GR1601101250000000054321672", 2, 1.5m);
            Fixture.AddTransaction(national, 10.01m);
            int mailsBefore = Fixture.Mails().Count;

            Tick();

            // 2% of 45 is 0.90 and the 5 of tips are paid on; 1.5% of 10.01 rounds up to 0.16.
            Assert.Equal(new[] { 49.10m, 98.00m }, Fixture.PaidAtBankAll(astro));
            Assert.Equal(9.85m, Fixture.PaidAtBank(national));
            // Rows are ordered by amount, smallest first: 9.85, 49.10, then 98.00. Each row holds
            // one record, because every transaction is paid on its own.
            var orders = Fixture.Query(Fixture.SOExec, "select merchantid, sotype, totalamount, totalcommission, totalnbrofrecords from so_history order by totalamount");
            Assert.Equal(new object[] { national, "RT", 9.85m, 0.16m, 1 }, orders[0].Values);
            Assert.Equal(new object[] { astro, "RT", 49.10m, 0.90m, 1 }, orders[1].Values);
            Assert.Equal(new object[] { astro, "RT", 98.00m, 2.00m, 1 }, orders[2].Values);
            Assert.Equal(2, Fixture.Reconciled(astro));
            Assert.Equal(1, Fixture.Reconciled(national));
            Assert.Contains("Subject: RT SO Executed", Fixture.Mails().Skip(mailsBefore).Single());
        }

        [Fact]
        public void LeavesATransferToAnotherBankUnpaidOutsideTheTransferHour()
        {
            // 19:05 is an hour before ExtTrsfTime 20, so the bank 2 transfer waits while the bank
            // 1 merchant is paid 98.00.
            Fixture.SetClock(Monday20.AddHours(-1));
            int national = Fixture.AddMerchant("RT", "GR1601101250000000054321672", 2, 1.5m);
            Fixture.AddTransaction(national, 10.01m);
            int astro = Fixture.AddMerchant("RT", "GR1601101250000000012345671", 1, 2m);
            Fixture.AddTransaction(astro, 100m);

            Tick();

            Assert.Equal(0, Fixture.Reconciled(national));
            Assert.Equal(98.00m, Fixture.PaidAtBank(astro));
        }

        [Fact]
        public void LeavesATransactionUnderItsMerchantsMinimumUnpaid()
        {
            // A minimum of 50 and the last order at this very moment, so none of the limit days
            // has passed and the 40 transaction waits.
            int merchant = Fixture.AddMerchant("RT", "GR1601101250000000012345671", 1, 2m, minAmount: 50, limitDays: 3, lastSODate: Monday20);
            Fixture.AddTransaction(merchant, 40m);
            int mailsBefore = Fixture.Mails().Count;

            Tick();

            Assert.Equal(0, Fixture.Reconciled(merchant));
            Assert.Empty(Fixture.Query(Fixture.SOExec, "select id from so_history"));
            Assert.Equal(mailsBefore, Fixture.Mails().Count);
        }

        [Fact]
        public void ReportsARecordWithAShortBeneficiaryAccountAndPaysTheNextOnes()
        {
            // A four-character IBAN, far shorter than a full one, makes this merchant's record
            // fail.
            int shortAccount = Fixture.AddMerchant("RT", "GR16", 1, 2m);
            long tranSimId = Fixture.AddTransaction(shortAccount, 10m);
            int merchant = Fixture.AddMerchant("RT", "GR1601101250000000012345671", 1, 2m);
            Fixture.AddTransaction(merchant, 100m);
            int mailsBefore = Fixture.Mails().Count;

            Tick();

            Assert.Equal(0, Fixture.Reconciled(shortAccount));
            Assert.Equal(98.00m, Fixture.PaidAtBank(merchant));
            // The failure is logged under the subject RT SO, with a body that begins with the
            // transaction's TranSimID.
            Assert.StartsWith("Transaction " + tranSimId + " : ", (string)Fixture.Scalar(Fixture.Logs, "select body from modules_notifications where subject = 'RT SO'"));
            // One mail still goes out for the run despite the failed record.
            Assert.Contains("Subject: RT SO executed", Fixture.Mails().Skip(mailsBefore).Single());
        }
    }
}
