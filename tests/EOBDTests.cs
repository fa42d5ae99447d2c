/*
 * Runs the end-of-business-day standing-order job once per test by calling its timer handler
 * directly, with the clock at Monday 18:05 and the configuration reset by Fixture. Each test seeds
 * merchants, transactions or wallets, ticks the job, and checks the bank's payments, the
 * so_history rows, the reconciled flags, the mails and the logged notifications. The cases are a
 * full payout, a group held under its minimum, a transfer to another bank held after the transfer
 * hour, and wallet standing orders that are credited or held at the wallet's limits.
 */
using System;
using System.Linq;
using Xunit;

namespace elriDor.Tests
{
    public class EOBDTests
    {
        // A Monday, in the EOBD hour (18) and before the last hour for other banks (20).
        private static readonly DateTime Monday18 = new DateTime(2026, 12, 14, 18, 5, 0);

        /// <summary>
        /// The clock is set before Reset because Reset stamps srv_dateProcessed with DateTime.Now,
        /// so that stamp must come from the set clock.
        /// </summary>
        public EOBDTests()
        {
            Fixture.SetClock(Monday18);
            Fixture.Reset();
        }

        private static void Tick()
        {
            // Sender and event arguments are null because the handler is called here directly, not
            // by its timer.
            new global::elriDor.elriDor().EOBDWorkProcess(null, null);
        }

        [Fact]
        public void PaysEachMerchantsDueTransactionsAndRecordsTheStandingOrders()
        {
            int[] merchants = Fixture.AddTwoMerchants("EOBD");
            int mailsBefore = Fixture.Mails().Count;

            Tick();

            Fixture.AssertTwoMerchantsPaid(merchants, "EOBD");
            // Single after skipping earlier mails: both merchants' payments are announced in one
            // mail.
            var mail = Fixture.Mails().Skip(mailsBefore).Single();
            Assert.Contains("To: backoffice@localhost", mail);
            Assert.Contains("Subject: EOBD SO Executed", mail);
        }

        [Fact]
        public void LeavesAGroupUnderItsMerchantsMinimumUnpaidUntilItsLimitDaysPass()
        {
            // A minimum of 500 with seven limit days and the last order one day ago: the 100 below
            // is under the minimum and only one of the seven days has passed, so the group is not
            // paid.
            int merchant = Fixture.AddMerchant("EOBD", "GR1601101250000000012345671", 1, 2m, minAmount: 500, limitDays: 7, lastSODate: Monday18.AddDays(-1));
            Fixture.AddTransaction(merchant, 100m);
            int mailsBefore = Fixture.Mails().Count;

            Tick();

            Assert.Empty(Fixture.Query(Fixture.SOExec, "select id from so_history"));
            Assert.Equal(0, Fixture.Reconciled(merchant));
            Assert.Equal(mailsBefore, Fixture.Mails().Count);
        }

        [Fact]
        public void LeavesATransferToAnotherBankPendingAfterTheLastTransferHour()
        {
            // The last hour for other banks becomes 17, before the clock's 18, so only the bank 2
            // transfer is held. The bank 1 merchant is still paid 100 less 2%, which is 98.00.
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

        [Fact]
        public void CreditsAWalletStandingOrderToTheWallet()
        {
            int user = Fixture.AddWallet("GR1601101250000000099999999", 1000m);
            // The order has the wallet's IBAN and isWalletSO set, so it is credited to that wallet
            // instead of being sent as a bank payment.
            int merchant = Fixture.AddMerchant("EOBD", "GR1601101250000000099999999", 1, 2m, isWalletSO: true);
            Fixture.AddTransaction(merchant, 100m);

            Tick();

            Assert.Equal(98.00m, Fixture.Scalar(Fixture.SOExec, "select cramount from transactions where receiverid = @user and trantype = 'SOTOWALLET'", "@user", user));
            Assert.Equal(1, Fixture.Reconciled(merchant));
            Assert.Empty(Fixture.Query(Fixture.SOExec, "select id from External_Payments"));
        }

        [Fact]
        public void HoldsAWalletStandingOrderThatWouldPassTheWalletsMaximumBalance()
        {
            // A maximum balance of 50 is below the 98.00 the order would credit, so nothing is
            // credited, the transaction stays unreconciled and a MaxBalance mail is sent.
            int user = Fixture.AddWallet("GR1601101250000000099999999", 50m);
            int merchant = Fixture.AddMerchant("EOBD", "GR1601101250000000099999999", 1, 2m, isWalletSO: true);
            Fixture.AddTransaction(merchant, 100m);
            int mailsBefore = Fixture.Mails().Count;

            Tick();

            Assert.Empty(Fixture.Query(Fixture.SOExec, "select tranid from transactions where receiverid = @user", "@user", user));
            Assert.Equal(0, Fixture.Reconciled(merchant));
            Assert.Contains(Fixture.Mails().Skip(mailsBefore), mail => mail.Contains("Subject: WalletSO MaxBalance Reached"));
        }

        [Fact]
        public void HoldsAWalletStandingOrderThatWouldPassTheWalletsWeeklyLimitWithinItsMonthlyOne()
        {
            int user = Fixture.AddWallet("GR1601101250000000099999999", 1000m);
            // A weekly limit of 100 inside a monthly limit of 1000: 148 passes the weekly limit
            // but not the monthly one.
            Fixture.Exec(Fixture.SOExec, "update wallets set maxmonthlyamountreceived = 1000, maxweeklyamountreceived = 100 where userid = @user", "@user", user);
            // 50 received two days ago: with the 98.00 of the standing order, 148 this week.
            Fixture.Exec(Fixture.SOExec, "insert into transactions (trantype, receiverid, amount, cramount, timestamptreated) values ('P2P', @user, 50, 50, @at)",
                "@user", user, "@at", Monday18.AddDays(-2).ToString("yyMMddHHmmssfff"));
            int merchant = Fixture.AddMerchant("EOBD", "GR1601101250000000099999999", 1, 2m, isWalletSO: true);
            Fixture.AddTransaction(merchant, 100m);

            Tick();

            Assert.Equal(0, Fixture.Reconciled(merchant));
            // The count of one is only the seeded P2P row, so no SOTOWALLET credit was written.
            Assert.Equal(1, Convert.ToInt32(Fixture.Scalar(Fixture.SOExec, "select count(*) from transactions where receiverid = @user", "@user", user)));
            // The body carries the merchant's id after the word UserID.
            Assert.Equal("UserID " + merchant + " reached weekly limit", Fixture.Scalar(Fixture.Logs, "select body from modules_notifications"));
        }
    }
}
