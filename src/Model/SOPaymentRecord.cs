/*
 * One payment line of a standing order together with merchant, commission, wallet and date fields;
 * it carries every column of PaymentRecord under the same names and as strings.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class SOPaymentRecord
    {
        public int MerchantID { get; set; }
        public int SOID { get; set; }
        public string SOType { get; set; }
        public string MapToTrans { get; set; }
        /// <summary>
        /// Amount is text while Tips and the commission values are decimals, so combining Amount
        /// with them needs a parse first.
        /// </summary>
        public string Amount { get; set; }
        public decimal Tips { get; set; }
        public decimal Commission { get; set; }
        public decimal RealCommission { get; set; }
        public decimal CommissionLimit { get; set; }
        public bool isStaticCommission { get; set; }
        public bool isWalletSO { get; set; }
        public string DebitAccountNumber { get; set; }
        public string BeneficiaryAccount { get; set; }
        public string BeneficiaryBank { get; set; }
        public string BeneficiaryName { get; set; }
        public string ChargingOption { get; set; }
        public string Country { get; set; }
        public string Currency { get; set; }
        public string PurposeOfPaymentCode { get; set; }
        public string TransactionUniqueNumber { get; set; }
        public string ExecutionDateOfPayment { get; set; }
        public string PaymentDetails { get; set; }
        /// <summary>
        /// AgreementEffectDate, CommissionExpiryDate, CommissionAgreementEffectDate and TrxDate are
        /// strings, whereas LastSOExecutionDate is a DateTime that stays DateTime.MinValue when
        /// never set.
        /// </summary>
        public string AgreementEffectDate { get; set; }
        public string CommissionExpiryDate { get; set; }
        public string CommissionAgreementEffectDate { get; set; }
        public string TranType { get; set; }
        public string SenderName { get; set; }
        public string BankBIC { get; set; }
        public string BankName { get; set; }
        public string ReceiverPhone { get; set; }
        public DateTime LastSOExecutionDate { get; set; }
        public int SOMinAmount_LimitDays { get; set; }
        public decimal PhiloDiscount { get; set; }
        public string PhiloCardType { get; set; }
        public string TrxDate { get; set; }
    }
}
