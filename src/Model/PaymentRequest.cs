/*
 * Property bag for a payment to be sent out, carrying a BeneficiaryDetails object for the
 * receiving side; the amount is a decimal and the currency a separate string.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class PaymentRequest
    {
        public BeneficiaryDetails BeneficiaryDetails { get; set; }
        public string ChargingOption { get; set; }
        public string ContactPhoneNumber { get; set; }
        public string DetailsofPayment { get; set; }
        public string EndToEndId { get; set; }
        public string InstrId { get; set; }
        public decimal InstructedAmount { get; set; }
        public string InstructedCCY { get; set; }
        public string IntermediaryBankBIC { get; set; }
        public string PaymentIBAN { get; set; }
        /// <summary>
        /// ValueDate is plain text, so this type does not check its format.
        /// </summary>
        public string ValueDate { get; set; }
    }
}
