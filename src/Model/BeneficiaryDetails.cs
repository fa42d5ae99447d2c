/*
 * Plain data holder for the receiving party of a payment; PaymentRequest and PaymentResponse each
 * carry one, and its Russia property nests a further group of beneficiary fields.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class BeneficiaryDetails
    {
        public string BeneficiaryAddress { get; set; }
        public string BeneficiaryBankAddress { get; set; }
        public string BeneficiaryBankBIC { get; set; }
        public string BeneficiaryName { get; set; }
        public string BeneficiaryBankBranch { get; set; }
        public string BeneficiaryBankName { get; set; }
        public string BeneficiaryIBAN { get; set; }
        public Russia Russia { get; set; }
    }
}
