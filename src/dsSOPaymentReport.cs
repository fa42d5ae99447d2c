/*
 * The constructor builds the report table from two fixed name arrays, text columns first and then
 * decimal ones, so a new column goes into the matching array.
 */
using System;
using System.Data;

namespace elriDor
{
    /// <summary>
    /// The data set behind the standing order payment reports: one table, SOPaymentDetails, a row per
    /// transaction (the reports name it dtSOPaymentDetails).
    /// </summary>
    public class dsSOPaymentReport : DataSet
    {
        /// <summary>
        /// Each name becomes a string column in this order; there are 31, so the decimal columns
        /// land at indexes 31 to 33.
        /// </summary>
        private static readonly string[] TextColumns =
        {
            "TranDate", "TranTime", "DateTime", "SOReference", "MerchantName", "MerchantID", "TranID", "TranSimID",
            "Tips", "Amount", "ImageURL", "PaymentMode", "BeneficiaryIBAN", "BankName", "BeneficiaryName",
            "MerchantEmail", "NbrOfTransactions", "Currency", "Branch", "MerchantUser", "senderName", "senderPhone",
            "MerchantUserType", "commission", "ReasonForTransfer", "ReferenceNo", "ReceiverName", "PAClass",
            "PAEvent", "PAStudentFLName", "PAQuantity"
        };

        private static readonly string[] DecimalColumns = { "GrossAmount", "CommissionValue", "NetAmount" };

        public dsSOPaymentReport()
        {
            DataSetName = "dsSOPaymentReport";
            DataTable table = new DataTable("SOPaymentDetails");
            foreach (string column in TextColumns)
            {
                // A name that repeats exactly makes Columns.Add throw a DuplicateNameException, so
                // each name may appear only once across both arrays.
                table.Columns.Add(column, typeof(string));
            }
            foreach (string column in DecimalColumns)
            {
                table.Columns.Add(column, typeof(decimal));
            }
            Tables.Add(table);
        }
    }
}
