/*
 * A wallet and its owner, with decimal limits on the balance and on the amounts received per day,
 * week and month; Number and Type are text.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class Wallet
    {
        public int UserID { get; set; }
        public string FullName { get; set; }
        public string MobileNo { get; set; }
        public string Number { get; set; }
        public string Type { get; set; }
        public decimal MaxBalanceAmount { get; set; }
        public decimal MaxMonthlyAmountReceived { get; set; }
        public decimal MaxWeeklyAmountReceived { get; set; }
        public decimal MaxDailyAmountReceived { get; set; }
    }
}
