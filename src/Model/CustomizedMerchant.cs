/*
 * Per-merchant report settings; SOReportDetails.FindCustomizedMerchant picks one by comparing
 * MerchantID with the int.Parse of the first payment detail's merchant.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class CustomizedMerchant
    {
        public int MerchantID { get; set; }
        public string ObjectFormat { get; set; }
        public Dictionary<string, string> SOReportCustomizations { get; set; }
    }
}
