/*
 * One transaction row of a standing order payment report; SOReportDetails keeps a list of them,
 * and most names match columns of the SOPaymentDetails table in dsSOPaymentReport.
 */
using System;

namespace elriDor.Model
{
    public class SOPaymentDetail
    {
        public string Amount { get; set; }
        public string BankName { get; set; }
        public string BeneficiaryIBAN { get; set; }
        public string BeneficiaryName { get; set; }
        /// <summary>
        /// CommissionValue, GrossAmount and NetAmount are the only decimals here, matching the
        /// three decimal columns of the report table; Amount and Tips stay text.
        /// </summary>
        public decimal CommissionValue { get; set; }
        public string DateTime { get; set; }
        public decimal GrossAmount { get; set; }
        public string ImageURL { get; set; }
        public string MerchantID { get; set; }
        public string MerchantName { get; set; }
        public decimal NetAmount { get; set; }
        public string PaymentMode { get; set; }
        public string SOReference { get; set; }
        public string Tips { get; set; }
        /// <summary>
        /// The report table has no TranDateTime column but TranDate and TranTime instead, and no
        /// columns for AdditionalInfo, type or ReportType.
        /// </summary>
        public string TranDateTime { get; set; }
        public string TranID { get; set; }
        public string TranSimID { get; set; }
        public string AdditionalInfo { get; set; }
        public string MerchantEmail { get; set; }
        public string NbrOfTransactions { get; set; }
        public string Currency { get; set; }
        public string Branch { get; set; }
        public string MerchantUser { get; set; }
        public string MerchantUserType { get; set; }
        public string commission { get; set; }
        public string type { get; set; }
        /// <summary>
        /// The report table spells these two columns senderName and senderPhone, with a lower-case
        /// first letter.
        /// </summary>
        public string SenderName { get; set; }
        public string SenderPhone { get; set; }
        public string ReasonForTransfer { get; set; }
        public string ReceiverName { get; set; }
        public string ReferenceNo { get; set; }
        public string ReportType { get; set; }
        public string PAClass { get; set; }
        public string PAEvent { get; set; }
        public string PAStudentFLName { get; set; }
        public string PAQuantity { get; set; }
    }
}
