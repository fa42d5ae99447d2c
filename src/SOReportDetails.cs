using System.Collections.Generic;
using elriDor.Model;

namespace elriDor
{
    /// <summary>
    /// Holds a standing order's payment details, and finds the customization of the merchant they belong to.
    /// </summary>
    public class SOReportDetails
    {
        public List<SOPaymentDetail> SOPaymentDetails { get; set; }

        public bool FindCustomizedMerchant(CustomizedMerchant customizedMerchant)
        {
            return customizedMerchant.MerchantID == int.Parse(SOPaymentDetails[0].MerchantID);
        }
    }
}
