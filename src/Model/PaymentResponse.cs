using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    /// <summary>
    /// The bank's answer for a payment. The nested parts are kept as the JSON objects the bank sends,
    /// since they are only stored back as JSON.
    /// </summary>
    public class PaymentResponse
    {
        public string PaymentId { get; set; }
        public string PaymentStatus { get; set; }
        public string PaymentIBAN { get; set; }
        public string ContactPhoneNumber { get; set; }
        public decimal TotalAmount { get; set; }
        public string TotalAmountCCY { get; set; }
        public decimal? ExchangeRate { get; set; }
        public string ExpiryDate { get; set; }
        public string ResponseMessage { get; set; }
        public BeneficiaryDetails BeneficiaryDetails { get; set; }
        public Dictionary<string, object> TransactionDetails { get; set; }
        public List<Dictionary<string, object>> Charges { get; set; }
        public List<Dictionary<string, object>> TransactionHistoryList { get; set; }
        public Dictionary<string, object> Authorization { get; set; }
    }
}
