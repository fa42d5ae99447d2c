/*
 * Runs one tick of a timer-driven pass that pays out pending "RT" merchant payment records through
 * a payment API. It reads the service, system, SMS, account, environment and API settings in a
 * fixed order from the shared Global instance, and stores each set back into it. A missing set
 * stops the pass and sets the fallback timer delay. It then adjusts each record's commission,
 * filters by minimum amount, and initiates each payment. Each success is recorded as a standing
 * order and the transaction is marked reconciled. Failures raise back-office notifications, and a
 * summary mail or log entry ends the pass.
 */
using System;
using System.ServiceProcess;
using System.Timers;
using System.Data;

using System.Net.Mail;
using System.Collections.Generic;
using System.Linq;
using elriDor.Model;
using CsvHelper;
using System.Security.Cryptography;
using CsvHelper.Configuration;

namespace elriDor
{
    public partial class elriDor : ServiceBase
    {
        /// <summary>
        /// Elapsed handler for RTTimer. The timer is switched off while the pass runs and switched
        /// back on in every exit path. A slow pass therefore delays the next tick instead of
        /// overlapping with it. The interval is chosen for the next tick: the configured RT delay
        /// on the normal path, or defaultRTTimerDelay when configuration is missing or an exception
        /// escapes.
        /// </summary>
        public void RTWorkProcess(object sender, ElapsedEventArgs e)
        {
            // The outer try catches anything not handled per record, including failures while
            // loading settings. Examples are a lookup that finds no matching row, or a value that
            // cannot be parsed. Any such failure ends the tick with the default delay.
            try
            {
                // Set to true by whichever setting load fails first, with initErrMsg naming it. It
                // is checked once after the nested loads to log the message and fall back to the
                // default delay.
                bool exitProcess = false;
                string initErrMsg = "";
                // Disabling first stops the timer from raising another Elapsed event while this
                // tick is still working.
                RTTimer.Enabled = false;
                // Counts ticks for the IN/OUT log lines only; the OUT line reports the next tick
                // as this value plus one.
                RTTimerTick++;

                Global.getInstance("false").Log("RTPROCESS", "IN", "CURRENT RT TICK = " + RTTimerTick, DateTime.Now);
                SOExec_Config soExecConfig = Global.getInstance("false").getSOConfig();

                // A zero RT delay is treated the same as a missing configuration. Using it as an
                // interval would not give a usable schedule, so the else branch uses the default
                // delay.
                if (soExecConfig != null && soExecConfig.srv_RTMsTimeDelay != 0)
                {
                    // Copies the delays, times of day and contact settings into Global before
                    // anything reads them back. The ExtTrsfTime value stored here is later read
                    // through Global and parsed as an hour.
                    Dictionary<string, object> soConfigUtilities = new Dictionary<string, object>();
                    soConfigUtilities.Add("srv_RTMsTimeDelay", soExecConfig.srv_RTMsTimeDelay);
                    soConfigUtilities.Add("srv_EOWMsTimeDelay", soExecConfig.srv_EOWMsTimeDelay);
                    soConfigUtilities.Add("srv_EOBDMsTimeDelay", soExecConfig.srv_EOBDMsTimeDelay);
                    soConfigUtilities.Add("srv_RecMsTimeDelay", soExecConfig.srv_RecMsTimeDelay);
                    soConfigUtilities.Add("srv_ScheduledMsTimeDelay", soExecConfig.srv_ScheduledMsTimeDelay);
                    soConfigUtilities.Add("srv_autoSwitch", soExecConfig.srv_autoSwitch);
                    soConfigUtilities.Add("EOWTime", soExecConfig.EOWTime);
                    soConfigUtilities.Add("EOBDTime", soExecConfig.EOBDTime);
                    soConfigUtilities.Add("ScheduledTime", soExecConfig.ScheduledTime);
                    soConfigUtilities.Add("EOWDay", soExecConfig.EOWDay);
                    soConfigUtilities.Add("ExtTrsfTime", soExecConfig.ExtTrsfTime);
                    soConfigUtilities.Add("srv_minutesToNotifyMaintenance", soExecConfig.srv_minutesToNotifyMaintenance);
                    soConfigUtilities.Add("ContactPhoneNumber", soExecConfig.ContactPhoneNumber);
                    Global.getInstance("false").setSOConfigUtilities(soConfigUtilities);
                    // Read back from Global after setSOConfigUtilities, so this call must follow
                    // that one. It becomes the delay for the next tick unless a later load failure
                    // replaces it.
                    RTTimer.Interval = Global.getInstance("false").srv_RTMsTimeDelay;

                    // When this returns false, no settings are loaded and no payments run.
                    // exitProcess stays false, so the tick keeps the configured RT delay and only
                    // logs the OUT line.
                    bool isProcessON = Global.getInstance("false").checkSrvMaintenanceAndProcess();
                    if (isProcessON)
                    {
                        // A system config without alert mobile numbers counts as missing. The
                        // email list stored with it is later used as the recipient list for the
                        // summary mail.
                        SysConfig sysConfig = Global.getInstance("false").getSysConfig();
                        if (sysConfig != null && !string.IsNullOrEmpty(sysConfig.mobileNbrsToAlert))
                        {
                            Dictionary<string, object> cfgUtilities = new Dictionary<string, object>();
                            cfgUtilities.Add("mobileNbrsToAlert", sysConfig.mobileNbrsToAlert);
                            cfgUtilities.Add("emailsToAlert", sysConfig.emailsToAlert);
                            Global.getInstance("false").setSysConfigUtilities(cfgUtilities);

                            SMSConfig smsConfig = Global.getInstance("false").getSMSConfig();
                            // An SMS configuration counts as present only when it has a sender.
                            if (smsConfig != null && !string.IsNullOrEmpty(smsConfig.SMSSender))
                            {
                                Dictionary<string, string> smsCfgUtilities = new Dictionary<string, string>();
                                smsCfgUtilities.Add("SMSSender", smsConfig.SMSSender);
                                smsCfgUtilities.Add("SMSSenderID", smsConfig.SMSSenderID);
                                smsCfgUtilities.Add("SMSUsername", smsConfig.SMSUsername);
                                smsCfgUtilities.Add("SMSPassword", smsConfig.SMSPassword);
                                Global.getInstance("false").setSMSConfigUtilities(smsCfgUtilities);

                                List<SysAccount> sysAccounts = Global.getInstance("false").getSysAccounts();
                                if (sysAccounts != null && sysAccounts.Count != 0)
                                {
                                    Dictionary<string, string> accountsUtilities = new Dictionary<string, string>();
                                    // Picks the first system account whose upper-cased description
                                    // contains IXRIRIO. The same lookup is repeated for the
                                    // description, so both entries come from the same account. The
                                    // stored account number is later decrypted and compared with
                                    // each beneficiary.
                                    accountsUtilities.Add("IXRIRIOAccountNo", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).AccountNo);
                                    accountsUtilities.Add("IXRIRIODescription", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).Description);
                                    Global.getInstance("false").setAccounts(accountsUtilities);

                                    string isProductionCfg = Global.getInstance("false").isServiceOnProduction();
                                    // The lookup reports failure as an empty string or the word
                                    // error. Any other text goes to bool.Parse, which accepts only
                                    // true or false, ignoring case and surrounding spaces. Other
                                    // text throws and is caught by the outer handler.
                                    if (!string.IsNullOrEmpty(isProductionCfg) && !isProductionCfg.Equals("error"))
                                    {
                                        Dictionary<string, object> srvUtilities = new Dictionary<string, object>();
                                        srvUtilities.Add("isProduction", bool.Parse(isProductionCfg));
                                        Global.getInstance("false").setServiceUtilities(srvUtilities);

                                        List<global::elriDor.Model.Utility> dbUtilities = Global.getInstance("false").getAppUtilities();
                                        if (dbUtilities != null && dbUtilities.Count != 0)
                                        {
                                            // Each API setting is loaded twice, once from the
                                            // non-production row and once from the production row
                                            // stored under a PRODUCTION_ prefix. Each key
                                            // therefore needs both rows. A missing row leaves Find
                                            // with null and throws, which ends the tick in the
                                            // outer catch.
                                            Dictionary<string, string> utilities = new Dictionary<string, string>();
                                            utilities.Add("astroBankApiURI", dbUtilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && !u.isProduction).utilityValue);
                                            utilities.Add("PRODUCTION_astroBankApiURI", dbUtilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction).utilityValue);

                                            utilities.Add("client_id", dbUtilities.Find(u => u.utilityKey.Equals("client_id") && !u.isProduction).utilityValue);
                                            utilities.Add("PRODUCTION_client_id", dbUtilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction).utilityValue);

                                            utilities.Add("client_secret", dbUtilities.Find(u => u.utilityKey.Equals("client_secret") && !u.isProduction).utilityValue);
                                            utilities.Add("PRODUCTION_client_secret", dbUtilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction).utilityValue);

                                            utilities.Add("grant_type", dbUtilities.Find(u => u.utilityKey.Equals("grant_type") && !u.isProduction).utilityValue);
                                            utilities.Add("PRODUCTION_grant_type", dbUtilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction).utilityValue);

                                            utilities.Add("scope", dbUtilities.Find(u => u.utilityKey.Equals("scope") && !u.isProduction).utilityValue);
                                            utilities.Add("PRODUCTION_scope", dbUtilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction).utilityValue);

                                            utilities.Add("username", dbUtilities.Find(u => u.utilityKey.Equals("username") && !u.isProduction).utilityValue);
                                            utilities.Add("PRODUCTION_username", dbUtilities.Find(u => u.utilityKey.Equals("username") && u.isProduction).utilityValue);

                                            utilities.Add("password", dbUtilities.Find(u => u.utilityKey.Equals("password") && !u.isProduction).utilityValue);
                                            utilities.Add("PRODUCTION_password", dbUtilities.Find(u => u.utilityKey.Equals("password") && u.isProduction).utilityValue);

                                            utilities.Add("POSTToken", dbUtilities.Find(u => u.utilityKey.Equals("POSTToken") && !u.isProduction).utilityValue);
                                            utilities.Add("PRODUCTION_POSTToken", dbUtilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction).utilityValue);

                                            utilities.Add("POSTInitiatePayment", dbUtilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && !u.isProduction).utilityValue);
                                            utilities.Add("PRODUCTION_POSTInitiatePayment", dbUtilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction).utilityValue);

                                            utilities.Add("POSTSubmitPayment", dbUtilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && !u.isProduction).utilityValue);
                                            utilities.Add("PRODUCTION_POSTSubmitPayment", dbUtilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction).utilityValue);

                                            utilities.Add("GETPayment", dbUtilities.Find(u => u.utilityKey.Equals("GETPayment") && !u.isProduction).utilityValue);
                                            utilities.Add("PRODUCTION_GETPayment", dbUtilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction).utilityValue);

                                            Global.getInstance("false").setUtilities(utilities);
                                            // In trace mode, the full set of loaded member values
                                            // is logged once per tick, after every setting has
                                            // been stored.
                                            if (Global.getInstance("false").isTrace)
                                            {
                                                Global.getInstance("false").Log("RTPROCESS", "Class member variables", Global.getInstance("false").getMemberVariables(), DateTime.Now);
                                            }


                                            #region RT.Proc
                                            // An empty or null list is not a failure: the tick
                                            // ends normally with the configured delay, as handled
                                            // in the matching else branch.
                                            List<SOPaymentRecord> paymentRecords = Global.getInstance("false").getMerchantPaymentsHistory("RT");
                                            if (paymentRecords != null && paymentRecords.Count != 0)
                                            {
                                                // Maps a merchant ID, as a string, to the commission
                                                // accumulated so far. The Select below looks up
                                                // every merchant whose record has a non-zero
                                                // commission limit.
                                                Dictionary<string, decimal> commissionCumulations = Global.getInstance("false").getMerchantCommissionCumulation();
                                                if (commissionCumulations != null && commissionCumulations.Count != 0)
                                                {
                                                    // Rebuilds each record with SOType fixed to RT and
                                                    // an adjusted commission rate. A CommissionLimit of
                                                    // 0 keeps the record's rate. Otherwise the rate
                                                    // drops to 0 once the merchant's accumulated
                                                    // commission is above the limit. For example, a
                                                    // limit of 500 with 600 accumulated gives 0, while
                                                    // 500 accumulated keeps the rate. CommissionLimit
                                                    // itself is not carried into the new records.
                                                    paymentRecords = paymentRecords.Select(pr => new SOPaymentRecord()
                                                    {
                                                        SOID = pr.SOID,
                                                        MerchantID = pr.MerchantID,
                                                        DebitAccountNumber = pr.DebitAccountNumber,
                                                        BeneficiaryAccount = pr.BeneficiaryAccount,
                                                        BeneficiaryName = pr.BeneficiaryName,
                                                        BeneficiaryBank = pr.BeneficiaryBank,
                                                        Country = pr.Country,
                                                        Currency = pr.Currency,
                                                        ChargingOption = pr.ChargingOption,
                                                        PurposeOfPaymentCode = pr.PurposeOfPaymentCode,
                                                        ExecutionDateOfPayment = pr.ExecutionDateOfPayment,
                                                        Amount = pr.Amount,
                                                        Tips = pr.Tips,
                                                        TransactionUniqueNumber = pr.TransactionUniqueNumber,
                                                        PaymentDetails = pr.PaymentDetails,
                                                        BankBIC = pr.BankBIC,
                                                        BankName = pr.BankName,
                                                        ReceiverPhone = pr.ReceiverPhone,
                                                        isStaticCommission = pr.isStaticCommission,
                                                        Commission = (pr.CommissionLimit == 0) ? pr.Commission : commissionCumulations[pr.MerchantID.ToString()] > pr.CommissionLimit ? 0: pr.Commission,
                                                        isWalletSO = pr.isWalletSO,
                                                        TranType = pr.TranType,
                                                        SenderName = pr.SenderName,
                                                        LastSOExecutionDate = pr.LastSOExecutionDate,
                                                        SOMinAmount_LimitDays = pr.SOMinAmount_LimitDays,
                                                        SOType = "RT",
                                                    }).ToList();

                                                    // Maps a merchant ID string to the minimum net
                                                    // amount that a payout must reach. Every merchant
                                                    // left in the list needs an entry for the filter
                                                    // below.
                                                    Dictionary<string, decimal> SOMinAmounts = Global.getInstance("false").getSOMinAmounts();
                                                    if (SOMinAmounts != null && SOMinAmounts.Count != 0)
                                                    {
                                                        // Keeps a record when its net payout reaches the
                                                        // merchant's minimum, or when LastSOExecutionDate
                                                        // plus SOMinAmount_LimitDays is already past. Tips
                                                        // are subtracted and added back, so the test is
                                                        // Amount minus commission rounded up to the cent.
                                                        // For example, Amount "10", commission 2 and minimum
                                                        // 20 gives 9.80, so the record is kept only if its
                                                        // limit days have elapsed. A null Amount counts as
                                                        // 0.
                                                        paymentRecords = paymentRecords.Where(r => (decimal.Parse((r.Amount ?? "0")) - r.Tips
                                                                - Math.Ceiling((decimal.Parse((r.Amount ?? "0")) - r.Tips) * (r.Commission / 100) * 100) / 100 + r.Tips >= SOMinAmounts[r.MerchantID.ToString()])
                                                                || r.LastSOExecutionDate.AddDays(r.SOMinAmount_LimitDays) <= DateTime.Now).ToList(); ;
                                                        if (!exitProcess)
                                                        {
                                                            decimal amountsSum = paymentRecords.Select(r => decimal.Parse((r.Amount ?? "0")) - r.Tips
                                                                - Math.Ceiling((decimal.Parse((r.Amount ?? "0")) - r.Tips) * (r.Commission / 100) * 100) / 100 + r.Tips).Sum();
                                                            // The count is taken after filtering, so records
                                                            // below the minimum neither execute nor count.
                                                            int countAll = paymentRecords.Count();
                                                            StandingOrder merchantSO = null;
                                                            bool notifyLog = false;
                                                            string errMSG = "", successMsg = "";
                                                            // No record left after the filter means nothing was
                                                            // executed, so the "executed" mail is not sent.
                                                            bool processed = countAll != 0;
                                                            // The four counters feed the partial-result mail.
                                                            // Records skipped because they pay the IXRIRIO
                                                            // account, or that threw, are counted in none of
                                                            // them.
                                                            int countAPIFailed = 0;
                                                            int countDBFailed = 0;
                                                            int countExecuted = 0;
                                                            int countPendingTrsf = 0;

                                                            // Each record is handled on its own, so a failure on
                                                            // one record does not stop the next one. The
                                                            // per-record flags are reset first, so a message
                                                            // from the previous record is never reported again.
                                                            for (int j = 0; j < paymentRecords.Count; j++)
                                                            {
                                                                notifyLog = false;
                                                                errMSG = "";
                                                                successMsg = "";
                                                                try
                                                                {
                                                                // The stored IXRIRIO account number is decrypted on
                                                                // every record before the comparison.
                                                                string IXRIRIODecrypted = encDec.AesDecryptString(Global.getInstance("false").IXRIRIOAccountNo, "");
                                                                // Compares only the last ten characters of both
                                                                // account numbers. A record paying the IXRIRIO
                                                                // account is skipped and logged as an error, with no
                                                                // notification and no counter. An account shorter
                                                                // than ten characters makes Substring throw, which
                                                                // the per-record catch reports.
                                                                if (!IXRIRIODecrypted.Substring(IXRIRIODecrypted.Length - 10).Equals(paymentRecords[j].BeneficiaryAccount.Substring(paymentRecords[j].BeneficiaryAccount.Length - 10)))
                                                                {
                                                                    // Beneficiaries whose bank name contains ASTRO are
                                                                    // paid on any tick. Other banks are paid only when
                                                                    // the current hour equals ExtTrsfTime parsed as an
                                                                    // integer and today is a business day. For example,
                                                                    // with ExtTrsfTime "14", those records go out only
                                                                    // on ticks between 14:00 and 14:59 on business days.
                                                                    if (paymentRecords[j].BankName.ToUpper().Contains("ASTRO") || (!paymentRecords[j].BankName.ToUpper().Contains("ASTRO") && DateTime.Now.Hour == int.Parse(Global.getInstance("false").ExtTrsfTime) && Global.getInstance("false").IsBusinessDay(DateTime.Now)))
                                                                    {
                                                                        // MapToTrans is set just before initiatePayment is
                                                                        // called, using the transaction number. It is not
                                                                        // copied when the records are rebuilt above.
                                                                        paymentRecords[j].MapToTrans = paymentRecords[j].TransactionUniqueNumber;
                                                                        string resultProcess = Global.getInstance("false").initiatePayment(paymentRecords[j], "RT");
                                                                        // Success is recognised only by this phrase in the
                                                                        // returned text. Any other result is treated as an
                                                                        // API failure, and the whole text becomes the
                                                                        // notification body.
                                                                        if (resultProcess.Contains("Payment Initiation And Submission Completed"))
                                                                        {
                                                                            // The standing order describes a single transaction:
                                                                            // it has no spreadsheet path, one record, and the
                                                                            // transaction number as its unique number.
                                                                            merchantSO = new StandingOrder();
                                                                            merchantSO.IBAN = paymentRecords[j].BeneficiaryAccount;
                                                                            merchantSO.MapToTrans = paymentRecords[j].TransactionUniqueNumber;
                                                                            merchantSO.MerchantID = paymentRecords[j].MerchantID;
                                                                            merchantSO.MerchantSOID = paymentRecords[j].SOID;
                                                                            merchantSO.SOType = "RT";
                                                                            merchantSO.XLSFilePath = "";


                                                                            // The commission is worked out on the amount without
                                                                            // tips, rounded up to the cent, and the tips are
                                                                            // added back. For example, Amount "100", Tips 5 and
                                                                            // Commission 2.5 give SPAmount 95. Then 95 × 0.025 ×
                                                                            // 100 = 237.5, which rounds up to 238, so
                                                                            // SCommission is 2.38. Samount is 92.62 and
                                                                            // TotalAmount is 97.62. This is the same formula the
                                                                            // minimum-amount filter uses.
                                                                            decimal SPAmount = decimal.Parse(paymentRecords[j].Amount) - paymentRecords[j].Tips;
                                                                            decimal SCommission = Math.Ceiling(SPAmount * (paymentRecords[j].Commission / 100) * 100) / 100;
                                                                            decimal Samount = (SPAmount - SCommission);
                                                                            decimal STips = paymentRecords[j].Tips;
                                                                            decimal Stotaltransaction = Samount + STips;
                                                                            merchantSO.TotalCommission = SCommission;
                                                                            merchantSO.TotalAmount = Stotaltransaction;
                                                                            
                                                                            merchantSO.TotalNbrOfRecords = 1;
                                                                            merchantSO.SOUniqueNumber = paymentRecords[j].TransactionUniqueNumber;

                                                                            // The result must be the text true, ignoring case
                                                                            // and surrounding spaces, for the record to count as
                                                                            // executed. Any other text counts as a database
                                                                            // failure.
                                                                            string resultPushMerchantSO = Global.getInstance("false").pushStandingOrder(merchantSO);
                                                                            // A status of 1 marks the transaction as reconciled. The
                                                                            // payment has gone out, so this runs whether or not the
                                                                            // standing order was recorded.
                                                                            string resMarkTransactionAsReconciled = Global.getInstance("false").updateTransactionReconciliationStatus(paymentRecords[j].TransactionUniqueNumber, 1);
                                                                            // An empty result, or the text false or error,
                                                                            // counts as a failed update. Only a warning is
                                                                            // logged, and the record's outcome does not change.
                                                                            if (string.IsNullOrEmpty(resMarkTransactionAsReconciled) || resMarkTransactionAsReconciled.Trim().ToLower().Equals("false")
                                                                                || resMarkTransactionAsReconciled.Trim().ToLower().Equals("error"))
                                                                            {
                                                                                Global.getInstance("false").Log("RTPROCESS", "WARNING", "Failed to update isReconciled  for transaction transimid : " + paymentRecords[j].TransactionUniqueNumber + ". Check Why Could not update", DateTime.Now);
                                                                            }
                                                                            if (resultPushMerchantSO.Trim().ToLower().Equals("true"))
                                                                            {
                                                                                countExecuted++;
                                                                                // The last-SO date update runs only after the standing
                                                                                // order has been recorded. If it or the reconciliation
                                                                                // update fails, a warning is logged but the record
                                                                                // still counts as executed.
                                                                                string resUpdateMerchantLastSODate = Global.getInstance("false").updateMerchantLastSODate(merchantSO.MerchantID);
                                                                                if (string.IsNullOrEmpty(resUpdateMerchantLastSODate) || resUpdateMerchantLastSODate.Trim().ToLower().Equals("false")
                                                                                    || resUpdateMerchantLastSODate.Trim().ToLower().Equals("error"))
                                                                                {
                                                                                    Global.getInstance("false").Log("RTPROCESS", "WARNING", "Failed to update lastSODate  for merchant id : " + merchantSO.MerchantID + ". Check Why Could not update", DateTime.Now);
                                                                                }
                                                                                // The success line includes both update results as
                                                                                // text, so a failed reconciliation or date update is
                                                                                // visible in the log even though the record is
                                                                                // counted as executed.
                                                                                successMsg = "SO  generated and pushed to SO History. isReconciled : " + resMarkTransactionAsReconciled + ", lastSOUpdated : " + resUpdateMerchantLastSODate;
                                                                            }
                                                                            else
                                                                            {
                                                                                // Recording the standing order failed after the
                                                                                // payment had already succeeded. The record counts
                                                                                // as a database failure, and a priority-1
                                                                                // notification is raised.
                                                                                processed = false;
                                                                                countDBFailed++;
                                                                                notifyLog = true;
                                                                                errMSG = "SO Not Added";
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // The API response text itself is reported, so the
                                                                            // notification shows why the payment was not made.
                                                                            processed = false;
                                                                            notifyLog = true;
                                                                            errMSG = resultProcess;
                                                                            countAPIFailed++;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        // A transfer to another bank outside its allowed
                                                                        // hour is only logged as a warning and counted as
                                                                        // pending. It raises no notification, but it still
                                                                        // stops the "executed" mail.
                                                                        processed = false;
                                                                        exitProcess = false;
                                                                        Global.getInstance("false").Log("RTPROCESS", "WARNING", "Inter Bank Transfer - Waiting for hour  : " + Global.getInstance("false").ExtTrsfTime + " and/or weekdays", DateTime.Now);
                                                                        countPendingTrsf++;
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    processed = false;
                                                                    exitProcess = false;
                                                                    Global.getInstance("false").Log("RTPROCESS", "ERROR", "WALLET IBAN AND NOT REGISTERED AS EOBD SO", DateTime.Now);
                                                                }
                                                                }
                                                                catch (Exception recordException)
                                                                {
                                                                    // A record that cannot be handled is reported like a
                                                                    // failed one, and the next record is still attempted.
                                                                    processed = false;
                                                                    notifyLog = true;
                                                                    errMSG = "Transaction " + paymentRecords[j].TransactionUniqueNumber + " : " + recordException.Message;
                                                                }
                                                                // notifyLog is set only by the failed save, the
                                                                // failed API call and the per-record exception.
                                                                // These are logged and also pushed as back-office
                                                                // notifications. Every other path logs successMsg,
                                                                // which is empty for the skipped and pending cases.
                                                                if (notifyLog)
                                                                {
                                                                    Global.getInstance("false").Log("RTPROCESS", "ERROR", errMSG, DateTime.Now);
                                                                    ModuleNotification notif = new ModuleNotification();
                                                                    notif.subject = "RT SO";
                                                                    notif.body = errMSG;
                                                                    notif.date = DateTime.Now;
                                                                    notif.module_name = "Standing Order";
                                                                    notif.priority = 1;
                                                                    String resInsertNotif = Global.getInstance("false").pushBOModuleNotification(notif);
                                                                    // The push result is treated as a failure when it is
                                                                    // false or error. The outcome only changes which log
                                                                    // line is written, and no retry is made.
                                                                    if (resInsertNotif.ToLower().Trim().Equals("false") || resInsertNotif.ToLower().Equals("error"))
                                                                    {
                                                                        Global.getInstance("false").Log("RTPROCESS", "ERROR", "For Loop -NOT NOTIFIED => " + errMSG, DateTime.Now);
                                                                    }
                                                                    else
                                                                    {
                                                                        Global.getInstance("false").Log("RTPROCESS", "ERROR", "For Loop -NOTIFIED => " + errMSG, DateTime.Now);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    Global.getInstance("false").Log("RTPROCESS", "SUCCESS", successMsg, DateTime.Now);

                                                                }
                                                            }
                                                            // all the merchant payment records were processed successfully
                                                            if (processed)
                                                            {
                                                                // Reached only when at least one record was left
                                                                // after filtering and every record went through
                                                                // every step successfully.
                                                                bool sentAlertMail = Global.getInstance("false").SendNewMailReport(Global.getInstance("false").emailsToAlert, "RT SO Executed", "RT SO executed", "", "");
                                                            }
                                                            else
                                                            {
                                                                // With a partial result, the mail reports the
                                                                // executed, DB-failure, API-failure and pending
                                                                // counts. If nothing was executed, no mail is sent
                                                                // and the same counts are only logged.
                                                                if (countExecuted > 0)
                                                                {
                                                                    bool sentAlertMail = Global.getInstance("false").SendNewMailReport(Global.getInstance("false").emailsToAlert, "RT SO executed", "RT SO results " + ": " + countExecuted + " " + "executed" + ", " + countDBFailed + " " + "DBFailure" + ", " + countAPIFailed + " " + "APIFailure" + ", " + countPendingTrsf + " " + "PendingTrsf", "", "");
                                                                }
                                                                else
                                                                {
                                                                    Global.getInstance("false").Log("EOBDProcess", "LOG ERRORS", "RT SO report : " + countExecuted + " " + "executed" + ", " + countDBFailed + " " + "DBFailure" + ", " + countAPIFailed + " " + "APIFailure" + ", " + countPendingTrsf + " " + "PendingTrsf", DateTime.Now);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // A missing minimum-amount table stops the pass
                                                        // before any payment is attempted, and the default
                                                        // delay applies.
                                                        exitProcess = true;
                                                        initErrMsg = "Couldn't get SOMinAMounts";
                                                    }
                                                }
                                                else
                                                {
                                                    exitProcess = true;
                                                    initErrMsg = "Couldn't get CommissionCumulation";
                                                }
                                            }
                                            else
                                            {
                                                // An empty or null record list leaves exitProcess
                                                // false, so the configured RT delay is kept and no
                                                // error is logged.
                                                exitProcess = false;
                                                Global.getInstance("false").Log("RTPROCESS", "WARNING", "Merchant Transactions list empty or null", DateTime.Now);
                                            }
                                            #endregion
                                        }
                                        else
                                        {
                                            exitProcess = true;
                                            initErrMsg = "Couldn't get utilities from DB";
                                        }
                                    }
                                    else
                                    {
                                        exitProcess = true;
                                        initErrMsg = "Couldn't check if service is on production from DB";
                                    }
                                }
                                else
                                {
                                    exitProcess = true;
                                    initErrMsg = "Couldn't get sys accounts from DB";
                                }
                            }
                            else
                            {
                                exitProcess = true;
                                initErrMsg = "Couldn't get sms config from DB";
                            }
                        }
                        else
                        {
                            exitProcess = true;
                            initErrMsg = "Couldn't get sys config from DB";
                        }

                        // This is the single place where failures from the nested setting loads
                        // are logged. It also replaces the configured RT delay with the default
                        // delay for the next tick.
                        if (exitProcess)
                        {
                            Global.getInstance("false").Log("RTPROCESS", "ERROR", initErrMsg, DateTime.Now);
                            RTTimer.Interval = Global.getInstance("false").defaultRTTimerDelay;
                        }
                        else
                        {
                            // Reached when the settings loaded or the list was empty. The interval
                            // set from the configuration stays in place.
                            exitProcess = false;
                        }


                    }
                    // Logged both when the process was enabled and when it was off. It shows the
                    // interval actually chosen for the next tick.
                    Global.getInstance("false").Log("RTPROCESS", "OUT", "isProcessON = " + isProcessON + " NEXT TICK = " + (RTTimerTick + 1) + " IN " + RTTimer.Interval + " ms", DateTime.Now);
                    RTTimer.Enabled = true;
                }
                else
                {
                    // Without a usable service configuration, nothing else is loaded, and the next
                    // tick runs after the default delay.
                    RTTimer.Interval = Global.getInstance("false").defaultRTTimerDelay;

                    Global.getInstance("false").Log("RTPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service " + " NEXT TICK = " + (RTTimerTick + 1) + " IN " + RTTimer.Interval + " ms", DateTime.Now);

                    RTTimer.Enabled = true;
                }
                
            }
            catch (Exception ex)
            {
                // An exception that escapes the per-record handling, such as a failed settings
                // lookup or parse, ends the tick with the default delay. Only the exception
                // message is logged.
                RTTimer.Interval = Global.getInstance("false").defaultRTTimerDelay;
                Global.getInstance("false").Log("RTPROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                RTTimer.Enabled = true;
            }
            finally
            {
                // Runs on every path, including a failure inside the catch block, so the timer is
                // always restarted and the service keeps ticking.
                RTTimer.Enabled = true;
            }

        }


    }


}
