/*
 * Header of one standing order: merchant, IBAN and type, the totals of amount, commission and
 * record count, a file path and a PaymentId.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class StandingOrder
    {
        public int ID { get; set; }
        public int MerchantID { get; set; }
        public int MerchantSOID { get; set; }
        public string IBAN { get; set; }
        public string SOType { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal TotalCommission { get; set; }
        public int TotalNbrOfRecords { get; set; }
        public string MapToTrans { get; set; }
        public string XLSFilePath { get; set; }
        public DateTime DateCreated { get; set; }
        /// <summary>
        /// IsExecuted starts as false and PaymentId as null until they are set.
        /// </summary>
        public bool IsExecuted { get; set; }
        public string SOUniqueNumber { get; set; }
        public string PaymentId { get; set; }
    }
}
