/*
 * A group of extra beneficiary fields, all text, carried as the Russia property of
 * BeneficiaryDetails.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class Russia
    {
        public string BenBankCentralBankAccount { get; set; }
        public string BeneficiaryType { get; set; }
        public string BIKCode { get; set; }
        public string IIN { get; set; }
        public string KPP { get; set; }
        public string VOCode { get; set; }
    }
}
