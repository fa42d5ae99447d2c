using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    /// <summary>
    /// A credit transaction of a wallet; sorting puts the most recent first.
    /// </summary>
    public class Transaction : IComparable<Transaction>
    {
        public int TranID { get; set; }
        public long TranSimID { get; set; }
        public decimal Amount { get; set; }
        public decimal CrAmount { get; set; }
        public string Status { get; set; }
        public DateTime TimeStampTreated { get; set; }

        public int CompareTo(Transaction other)
        {
            return other.TimeStampTreated.CompareTo(TimeStampTreated);
        }
    }
}
