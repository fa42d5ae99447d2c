using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    /// <summary>
    /// One line of the payment file; the order of the properties is the order of its columns.
    /// </summary>
    public class PaymentRecord
    {
        public string DebitAccountNumber { get; set; }
        public string BeneficiaryAccount { get; set; }
        public string Amount { get; set; }
        public string PaymentDetails { get; set; }
        public string BeneficiaryName { get; set; }
        public string BeneficiaryBank { get; set; }
        public string Country { get; set; }
        public string Currency { get; set; }
        public string ChargingOption { get; set; }
        public string PurposeOfPaymentCode { get; set; }
        public string TransactionUniqueNumber { get; set; }
        public string ExecutionDateOfPayment { get; set; }
    }
}
