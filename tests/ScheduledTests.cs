/*
 * Tests the scheduled payout run: each test adds merchants and transactions through Fixture, fires
 * the scheduled handler once, and then checks what was paid at the bank, the so_history order rows
 * and the reconciled transactions. The constructor pins the clock to a Monday inside the scheduled
 * hour before resetting the fixture, so the run has something due at each Tick.
 */
using System;
using System.Linq;
using Xunit;

namespace elriDor.Tests
{
    public class ScheduledTests
    {
        // A Monday, in the scheduled hour (10).
        private static readonly DateTime Monday10 = new DateTime(2026, 12, 14, 10, 5, 0);

        public ScheduledTests()
        {
            Fixture.SetClock(Monday10);
            Fixture.Reset();
        }

        private static void Tick()
        {
            // A fresh service is built on each call, and the handler is invoked directly with null
            // sender and arguments instead of waiting for the timer.
            new global::elriDor.elriDor().ScheduledWorkProcess(null, null);
        }

        private static int AddCardMerchant()
        {
            // The static-commission flag with a 0 commission leaves each card type's own discount
            // as the only charge.
            return Fixture.AddMerchant("Scheduled", "GR1601101250000000077777773", 1, 0m, isStaticCommission: true);
        }

        [Fact]
        public void PaysTheCardGroupLessItsDiscountAndTheMerchantsBankGroup()
        {
            int cards = AddCardMerchant();
            Fixture.AddTransaction(cards, 100m, tranType: "WALLETTOVELTAVEL", cardType: "VISA", cardDiscount: 2m);
            Fixture.AddTransaction(cards, 50m, tranType: "WALLETTOVELTAVEL", cardType: "VISA", cardDiscount: 2m);
            int bank = Fixture.AddMerchant("Scheduled", "GR1601101250000000054321672", 2, 2m);
            Fixture.AddTransaction(bank, 100m);
            Fixture.AddTransaction(bank, 50m, tips: 5m);

            Tick();

            // Both card transactions share one card type and a 2% discount: 2% of 150 is 3.00, so
            // 147.00 is paid and 3.00 is recorded as commission.
            Assert.Equal(147.00m, Fixture.PaidAtBank(cards));
            // The 147.10 paid and the 2.90 commission add up to the 150 of the two transaction
            // amounts.
            Assert.Equal(147.10m, Fixture.PaidAtBank(bank));
            var orders = Fixture.Query(Fixture.SOExec, "select merchantid, sotype, totalamount, totalcommission, totalnbrofrecords from so_history order by merchantid");
            Assert.Equal(new object[] { cards, "Scheduled", 147.00m, 3.00m, 2 }, orders[0].Values);
            Assert.Equal(new object[] { bank, "Scheduled", 147.10m, 2.90m, 2 }, orders[1].Values);
            // Each merchant's two transactions are expected to be reconciled by the same run.
            Assert.Equal(2, Fixture.Reconciled(cards));
            Assert.Equal(2, Fixture.Reconciled(bank));
        }

        [Fact]
        public void ChargesEachCardTypeItsOwnDiscountOnItsOwnTotal()
        {
            int cards = AddCardMerchant();
            // 2.5% of 33.33 leaves 32.50 (0.83 charged); 1% of 66.67 leaves 66.00 (0.67 charged).
            Fixture.AddTransaction(cards, 33.33m, tranType: "WALLETTOVELTAVEL", cardType: "VISA", cardDiscount: 2.5m);
            Fixture.AddTransaction(cards, 66.67m, tranType: "WALLETTOVELTAVEL", cardType: "MASTERCARD", cardDiscount: 1m);

            Tick();

            Assert.Equal(98.50m, Fixture.PaidAtBank(cards));
            Assert.Equal(1.50m, Convert.ToDecimal(Fixture.Scalar(Fixture.SOExec, "select totalcommission from so_history")));
        }
    }
}
