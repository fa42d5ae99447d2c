/*
 * Runs the EOBD standing-order job on each timer tick. Merchant payment records are grouped into
 * one payout per beneficiary group, commission is computed, payouts under a merchant minimum are
 * dropped, and each remaining group is paid into a user wallet or by bank transfer. Every tick
 * disables EOBDTimer, counts itself, reloads the SO configuration and reschedules, and
 * non-business days stop there. On business days the payout needs checkSrvMaintenanceAndProcess,
 * the EOBDTime hour and a chain of configuration loads that must each succeed. Configuration,
 * lookups, payments, logs and mails all go through Global.getInstance("true"), and the finally
 * block re-enables the timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.ServiceProcess;
using elriDor.Model;

namespace elriDor
{
    public partial class elriDor : ServiceBase
    {
        /// <summary>
        /// Handles one timer tick from start to end and returns nothing. Its outcomes show up only
        /// as log lines, mails, back-office notifications, calls into Global and the next
        /// EOBDTimer.Interval. There are two try levels. The outer one turns any exception outside
        /// a group into an ERROR log and the default delay. The inner one, inside the group loop,
        /// lets later groups go ahead after one group fails.
        /// </summary>
        public void EOBDWorkProcess(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // The business-day test is made once, at the start of the tick. Both branches then
                // repeat the same configuration refresh, and only the business-day branch goes on
                // to the maintenance, hour and payout checks.
                if (!Global.getInstance("true").IsBusinessDay(DateTime.Now))                
                {
                    // The timer is stopped first so that no further Elapsed events are raised
                    // while this tick reads data and calls payment APIs. The finally block at the
                    // end turns it back on, so every path, exceptions included, leaves the timer
                    // running.
                    EOBDTimer.Enabled = false;
                    // EOBDTimerTick is a running count of ticks on both branches. In this method
                    // it is only written into the IN and OUT log lines.
                    EOBDTimerTick++;
                    Global.getInstance("true").Log("EOBDPROCESS", "IN", "CURRENT EOBD TICK = " + EOBDTimerTick.ToString(), DateTime.Now);

                    // A null configuration or an srv_EOBDMsTimeDelay of 0 counts as unusable.
                    // Nothing is then handed to Global, and the timer falls back to
                    // defaultEOBDTimerDelay.
                    SOExec_Config sOExec_Config = Global.getInstance("true").getSOConfig();
                    if (sOExec_Config != null && sOExec_Config.srv_EOBDMsTimeDelay != 0)
                    {
                        // Packs the thirteen configuration values under fixed, distinct keys, so
                        // Dictionary.Add never meets a duplicate here. setSOConfigUtilities
                        // receives the whole set in one call, with the values passed as they are.
                        Dictionary<string, object> utilVariablesConfigInfoDict = new Dictionary<string, object>();

                        utilVariablesConfigInfoDict.Add("srv_RTMsTimeDelay"   , sOExec_Config.srv_RTMsTimeDelay);   
                        utilVariablesConfigInfoDict.Add("srv_EOWMsTimeDelay"  , sOExec_Config.srv_EOWMsTimeDelay);  
                        utilVariablesConfigInfoDict.Add("srv_EOBDMsTimeDelay" , sOExec_Config.srv_EOBDMsTimeDelay); 
                        utilVariablesConfigInfoDict.Add("srv_RecMsTimeDelay"  , sOExec_Config.srv_RecMsTimeDelay);  
                        utilVariablesConfigInfoDict.Add("srv_ScheduledMsTimeDelay", sOExec_Config.srv_ScheduledMsTimeDelay);  
                        utilVariablesConfigInfoDict.Add("srv_autoSwitch"      , sOExec_Config.srv_autoSwitch);      
                        utilVariablesConfigInfoDict.Add("EOWTime"             , sOExec_Config.EOWTime);             
                        utilVariablesConfigInfoDict.Add("EOBDTime"            , sOExec_Config.EOBDTime);             
                        utilVariablesConfigInfoDict.Add("ScheduledTime"     , sOExec_Config.ScheduledTime);     
                        utilVariablesConfigInfoDict.Add("EOWDay"              , sOExec_Config.EOWDay);             
                        utilVariablesConfigInfoDict.Add("ExtTrsfTime", sOExec_Config.ExtTrsfTime);
                        utilVariablesConfigInfoDict.Add("srv_minutesToNotifyMaintenance", sOExec_Config.srv_minutesToNotifyMaintenance);
                        utilVariablesConfigInfoDict.Add("ContactPhoneNumber", sOExec_Config.ContactPhoneNumber);

                        Global.getInstance("true").setSOConfigUtilities(utilVariablesConfigInfoDict);
                        // The interval is read back from Global after the dictionary is handed
                        // over, not taken from sOExec_Config. Setting a non-positive Interval on
                        // System.Timers.Timer throws, and the outer catch then answers with
                        // defaultEOBDTimerDelay.
                        EOBDTimer.Interval = Global.getInstance("true").srv_EOBDMsTimeDelay;
                        // The OUT line shows the next tick number and the delay. For example, tick
                        // 7 with a delay of 60000 logs NEXT TICK = 8 IN 60000 ms.
                        Global.getInstance("true").Log("EOBDPROCESS", "OUT", "TODAY IS NOT A BUSINESS DAY - NEXT TICK = " + ((EOBDTimerTick + 1)).ToString() + " IN " + EOBDTimer.Interval.ToString() +" ms", DateTime.Now);
                        EOBDTimer.Enabled = true;
                    }
                    else
                    {
                        // Without usable configuration the tick only reschedules itself with
                        // defaultEOBDTimerDelay and logs an ERROR. No other work is done on this
                        // path.
                        EOBDTimer.Interval = Global.getInstance("true").defaultEOBDTimerDelay;
                        Global.getInstance("true").Log("EOBDPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service  NEXT TICK = " + ((EOBDTimerTick + 1)).ToString() + " IN " + EOBDTimer.Interval.ToString() + " ms", DateTime.Now);
                        EOBDTimer.Enabled = true;
                    }
                }
                else
                {
                    // isProcessON, error and errorMessage collect the outcome of the business-day
                    // run for the closing log and for the choice of interval. error becomes true
                    // only when one of the configuration or data loads fails. An empty payment
                    // list or a wrong hour leaves it false.
                    bool isProcessON = false;
                    bool error = false;
                    string errorMessage = "";


                    EOBDTimer.Enabled = false;
                    EOBDTimerTick++;
                    Global.getInstance("true").Log("EOBDPROCESS","IN", "CURRENT EOBD TICK = " + EOBDTimerTick.ToString(), DateTime.Now);

                    // Same null and zero-delay rule as on non-business days. Failing it skips the
                    // payout entirely and goes to the fallback at the end of this branch.
                    SOExec_Config sOExec_Config = Global.getInstance("true").getSOConfig();
                    if (sOExec_Config != null && sOExec_Config.srv_EOBDMsTimeDelay != 0)
                    {
                        Dictionary<string, object> utilVariablesConfigInfoDict = new Dictionary<string, object>();

                        utilVariablesConfigInfoDict.Add("srv_RTMsTimeDelay", sOExec_Config.srv_RTMsTimeDelay);
                        utilVariablesConfigInfoDict.Add("srv_EOWMsTimeDelay", sOExec_Config.srv_EOWMsTimeDelay);
                        utilVariablesConfigInfoDict.Add("srv_EOBDMsTimeDelay", sOExec_Config.srv_EOBDMsTimeDelay);
                        utilVariablesConfigInfoDict.Add("srv_RecMsTimeDelay", sOExec_Config.srv_RecMsTimeDelay);
                        utilVariablesConfigInfoDict.Add("srv_ScheduledMsTimeDelay", sOExec_Config.srv_ScheduledMsTimeDelay);
                        utilVariablesConfigInfoDict.Add("srv_autoSwitch", sOExec_Config.srv_autoSwitch);
                        utilVariablesConfigInfoDict.Add("EOWTime", sOExec_Config.EOWTime);
                        utilVariablesConfigInfoDict.Add("EOBDTime", sOExec_Config.EOBDTime);
                        utilVariablesConfigInfoDict.Add("ScheduledTime", sOExec_Config.ScheduledTime);
                        utilVariablesConfigInfoDict.Add("EOWDay", sOExec_Config.EOWDay);
                        utilVariablesConfigInfoDict.Add("ExtTrsfTime", sOExec_Config.ExtTrsfTime);
                        utilVariablesConfigInfoDict.Add("srv_minutesToNotifyMaintenance", sOExec_Config.srv_minutesToNotifyMaintenance);
                        utilVariablesConfigInfoDict.Add("ContactPhoneNumber", sOExec_Config.ContactPhoneNumber);

                        Global.getInstance("true").setSOConfigUtilities(utilVariablesConfigInfoDict);
                        // The configured delay is restored here on every business-day tick. This
                        // undoes a defaultEOBDTimerDelay chosen by an earlier failed tick as soon
                        // as the configuration can be read again.
                        EOBDTimer.Interval = Global.getInstance("true").srv_EOBDMsTimeDelay;


                        // checkSrvMaintenanceAndProcess decides whether the payout part may run at
                        // all. When it returns false, none of the loads or payments happen, and
                        // the closing log reports isProcessON = False with the configured interval
                        // kept.
                        isProcessON = Global.getInstance("true").checkSrvMaintenanceAndProcess();

                        if (isProcessON)
                        {
                            // The payout runs only on ticks whose clock hour equals EOBDTime
                            // parsed as an integer. With EOBDTime "18", ticks at 18:00 and 18:59
                            // pass, while ticks at 17:59 and 19:00 wait. An interval longer than
                            // an hour can miss that window on a given day, and a shorter one lets
                            // several ticks in the same hour reach the payout steps. A non-numeric
                            // EOBDTime makes int.Parse throw into the outer catch.
                            if (DateTime.Now.Hour == int.Parse(Global.getInstance("true").EOBDTime))
                            {
                                // From here on each load depends on the one before it: system
                                // config, SMS config, system accounts, the production flag, then
                                // the API utilities. The first load that comes back missing sets
                                // error with a message naming it, and nothing after it runs on
                                // this tick.
                                SysConfig sysConfig = Global.getInstance("true").getSysConfig();
                                // A system config without mobileNbrsToAlert counts as missing.
                                // emailsToAlert is passed on even when empty, and the later alert
                                // mails are addressed to Global's emailsToAlert.
                                if (sysConfig != null && !string.IsNullOrEmpty(sysConfig.mobileNbrsToAlert))
                                {
                                    Dictionary<string, object> sysConfigInfoDict = new Dictionary<string, object>();
                                    sysConfigInfoDict.Add("mobileNbrsToAlert", sysConfig.mobileNbrsToAlert);
                                    sysConfigInfoDict.Add("emailsToAlert", sysConfig.emailsToAlert);
                                    Global.getInstance("true").setSysConfigUtilities(sysConfigInfoDict);

                                    SMSConfig sMSConfig = Global.getInstance("true").getSMSConfig();

                                    // The SMS config is accepted only with a non-empty SMSSender.
                                    // The sender ID, username and password are handed over with it
                                    // as they are.
                                    if (sMSConfig != null && !string.IsNullOrEmpty(sMSConfig.SMSSender))
                                    {

                                        Dictionary<string, string> SMSConfigInfoDict = new Dictionary<string, string>();
                                        SMSConfigInfoDict.Add("SMSSender", sMSConfig.SMSSender);
                                        SMSConfigInfoDict.Add("SMSSenderID", sMSConfig.SMSSenderID);
                                        SMSConfigInfoDict.Add("SMSUsername", sMSConfig.SMSUsername);
                                        SMSConfigInfoDict.Add("SMSPassword", sMSConfig.SMSPassword);
                                        Global.getInstance("true").setSMSConfigUtilities(SMSConfigInfoDict);


                                        // Any non-empty account list is accepted at this point.
                                        // The two lookups below, however, need at least one
                                        // account whose upper-cased Description contains IXRIRIO.
                                        List<SysAccount> sysAccounts = Global.getInstance("true").getSysAccounts();
                                        if (sysAccounts != null && sysAccounts.Count > 0)
                                        {

                                            // The account number and the description are handed
                                            // over together through setAccounts. The bank path
                                            // later reads IXRIRIOAccountNo back from Global.
                                            Dictionary<string, string> SysAccountConfigInfoDict = new Dictionary<string, string>();
                                            // Takes the first system account whose description
                                            // contains IXRIRIO. Its account number is used below
                                            // to detect wallet IBANs sent down the bank path.
                                            SysAccountConfigInfoDict.Add("IXRIRIOAccountNo", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).AccountNo);
                                            // This repeats the same search as the line above. If
                                            // no description matches, Find returns null, reading
                                            // the property throws, and the outer catch ends the
                                            // tick with the default delay. A null Description on
                                            // an account checked before the match also throws when
                                            // ToUpper runs on it.
                                            SysAccountConfigInfoDict.Add("IXRIRIODescription", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).Description); 
                                            Global.getInstance("true").setAccounts(SysAccountConfigInfoDict);

                                            // isServiceOnProduction answers with text. An empty
                                            // answer or "error" stops the run with an error
                                            // message. Anything else is parsed with bool.Parse,
                                            // which accepts true or false in any letter case and
                                            // throws for other text, which reaches the outer
                                            // catch.
                                            string isProduction = Global.getInstance("true").isServiceOnProduction();
                                            if (!string.IsNullOrEmpty(isProduction) && !isProduction.Equals("error"))
                                            {

                                                Dictionary<string, object> isProductioninfoDic = new Dictionary<string, object>();
                                                isProductioninfoDic.Add("isProduction", bool.Parse(isProduction));
                                                Global.getInstance("true").setServiceUtilities(isProductioninfoDic);

                                                List<Utility> utilities = Global.getInstance("true").getAppUtilities();
                                                if (utilities != null && utilities.Count > 0)
                                                {

                                                    Dictionary<string, string> utilInfoDic = new Dictionary<string, string>();
                                                    // Each of the eleven utility keys is read twice:
                                                    // once with isProduction false, and once with
                                                    // isProduction true stored under a PRODUCTION_
                                                    // prefixed key, giving twenty-two entries.
                                                    // utilityKey is matched with case-sensitive string
                                                    // equality. A key missing in either variant makes
                                                    // Find return null, reading utilityValue throws, and
                                                    // the outer catch ends the tick.
                                                    utilInfoDic.Add("astroBankApiURI", utilities.Find(u => u.utilityKey.Equals("astroBankApiURL")
                                                                                                        && u.isProduction == false).utilityValue);
                                                    utilInfoDic.Add("PRODUCTION_astroBankApiURI", utilities.Find(u => u.utilityKey.Equals("astroBankApiURL")
                                                                                                        && u.isProduction == true).utilityValue);
                                                    utilInfoDic.Add("client_id", utilities.Find(u => u.utilityKey.Equals("client_id")
                                                                                                          && u.isProduction == false).utilityValue);
                                                    utilInfoDic.Add("PRODUCTION_client_id", utilities.Find(u => u.utilityKey.Equals("client_id")
                                                                                                          && u.isProduction == true).utilityValue);
                                                    utilInfoDic.Add("client_secret", utilities.Find(u => u.utilityKey.Equals("client_secret")
                                                                                                        && u.isProduction == false).utilityValue);
                                                    utilInfoDic.Add("PRODUCTION_client_secret", utilities.Find(u => u.utilityKey.Equals("client_secret")
                                                                                                        && u.isProduction == true).utilityValue);
                                                    utilInfoDic.Add("grant_type", utilities.Find(u => u.utilityKey.Equals("grant_type")
                                                                                                      && u.isProduction == false).utilityValue);
                                                    utilInfoDic.Add("PRODUCTION_grant_type", utilities.Find(u => u.utilityKey.Equals("grant_type")
                                                                                                      && u.isProduction == true).utilityValue);
                                                    utilInfoDic.Add("scope", utilities.Find(u => u.utilityKey.Equals("scope")
                                                                                                  && u.isProduction == false).utilityValue);
                                                    utilInfoDic.Add("PRODUCTION_scope", utilities.Find(u => u.utilityKey.Equals("scope")
                                                                                                  && u.isProduction == true).utilityValue);
                                                    utilInfoDic.Add("username", utilities.Find(u => u.utilityKey.Equals("username")
                                                                                                    && u.isProduction == false).utilityValue);
                                                    utilInfoDic.Add("PRODUCTION_username", utilities.Find(u => u.utilityKey.Equals("username")
                                                                                                    && u.isProduction == true).utilityValue);
                                                    utilInfoDic.Add("password", utilities.Find(u => u.utilityKey.Equals("password")
                                                                                                    && u.isProduction == false).utilityValue);
                                                    utilInfoDic.Add("PRODUCTION_password", utilities.Find(u => u.utilityKey.Equals("password")
                                                                                                    && u.isProduction == true).utilityValue);
                                                    utilInfoDic.Add("POSTToken", utilities.Find(u => u.utilityKey.Equals("POSTToken")
                                                                                                     && u.isProduction == false).utilityValue);
                                                    utilInfoDic.Add("PRODUCTION_POSTToken", utilities.Find(u => u.utilityKey.Equals("POSTToken")
                                                                                                     && u.isProduction == true).utilityValue);
                                                    utilInfoDic.Add("POSTInitiatePayment", utilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment")
                                                                                                               && u.isProduction == false).utilityValue);
                                                    utilInfoDic.Add("PRODUCTION_POSTInitiatePayment", utilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment")
                                                                                                               && u.isProduction == true).utilityValue);
                                                    utilInfoDic.Add("POSTSubmitPayment", utilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment")
                                                                                                             && u.isProduction == false).utilityValue);
                                                    utilInfoDic.Add("PRODUCTION_POSTSubmitPayment", utilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment")
                                                                                                             && u.isProduction == true).utilityValue);
                                                    utilInfoDic.Add("GETPayment", utilities.Find(u => u.utilityKey.Equals("GETPayment")
                                                                                                      && u.isProduction == false).utilityValue);
                                                    utilInfoDic.Add("PRODUCTION_GETPayment", utilities.Find(u => u.utilityKey.Equals("GETPayment")
                                                                                                      && u.isProduction == true).utilityValue);

                                                    Global.getInstance("true").setUtilities(utilInfoDic);

                                                    // With isTrace on, the member values Global holds
                                                    // after all the set calls are written to the log
                                                    // once per run, before any payment is tried.
                                                    if (Global.getInstance("true").isTrace)
                                                    {
                                                        //DEBUGGING MEMBER VARIABLES
                                                        Global.getInstance("true").Log("EOBDPROCESS", "Class member variables", Global.getInstance("true").getMemberVariables(), DateTime.Now);
                                                    }


                                                    // Records are fetched for the "EOBD" type. A null
                                                    // list and an empty list are handled alike: a
                                                    // WARNING is logged, error stays false, and the
                                                    // configured interval is kept.
                                                    List<SOPaymentRecord> paymentRecords = Global.getInstance("true").getMerchantPaymentsHistory("EOBD");
                                                    if (paymentRecords != null && paymentRecords.Count > 0)
                                                    {

                                                        // The cumulations feed the commission computed in
                                                        // the grouping below. Groups with isStaticCommission
                                                        // true just add up their records' Commission values.
                                                        // Otherwise each record pays (Amount − Tips) × rate
                                                        // / 100, rounded up to the cent by Math.Ceiling(x ×
                                                        // 100) / 100. The rate is the record's Commission,
                                                        // or 0 when its CommissionLimit is non-zero and the
                                                        // merchant's cumulation exceeds it. Example: 100.00
                                                        // with tip 5 at rate 2.5 gives 95 × 0.025 = 2.375,
                                                        // charged as 2.38. A merchant missing from the
                                                        // cumulations throws, into the outer catch, only
                                                        // when a record has a limit.
                                                        Dictionary<string, decimal> commissionCumulations = Global.getInstance("true").getMerchantCommissionCumulation();
                                                        // A null or empty cumulation dictionary stops the
                                                        // run with an error, even when every group uses
                                                        // static commission.
                                                        if (commissionCumulations != null && commissionCumulations.Count > 0)
                                                        {
                                                            // Records that share all fourteen listed fields,
                                                            // compared by value, become one payout. GroupBy
                                                            // keeps the order in which each combination first
                                                            // appears, and groupIndex counts groups from 0 in
                                                            // that order. Amount becomes the text of the summed
                                                            // Amount − Tips, and Tips is summed separately. So
                                                            // "100.00" with tip 5 and "50.00" with tip 0 give
                                                            // Amount 145.00 and Tips 5. BankBIC, BankName,
                                                            // ReceiverPhone and isWalletSO are not in the key
                                                            // and come from the group's first record.
                                                            List<SOPaymentRecord> groupedRecords = paymentRecords.GroupBy(pr => new	{ pr.BeneficiaryAccount
                                                                                                                                          ,pr.BeneficiaryBank
                                                                                                                                          ,pr.BeneficiaryName
                                                                                                                                          ,pr.ChargingOption
                                                                                                                                          ,pr.Currency
                                                                                                                                          ,pr.Country
                                                                                                                                          ,pr.DebitAccountNumber
                                                                                                                                          ,pr.PurposeOfPaymentCode
                                                                                                                                          ,pr.ExecutionDateOfPayment
                                                                                                                                          ,pr.MerchantID
                                                                                                                                          ,pr.SOID
                                                                                                                                          ,pr.LastSOExecutionDate
                                                                                                                                          ,pr.SOMinAmount_LimitDays
                                                                                                                                          ,pr.isStaticCommission
                                                            }).Select((pr, groupIndex) => new SOPaymentRecord
                                                            {
                                                                SOID = pr.First().SOID
                                                                , MerchantID = pr.First().MerchantID
                                                                , DebitAccountNumber = pr.First().DebitAccountNumber
                                                                , BeneficiaryAccount = pr.First().BeneficiaryAccount
                                                                , BeneficiaryName = pr.First().BeneficiaryName
                                                                , BeneficiaryBank = pr.First().BeneficiaryBank
                                                                , Country = pr.First().Country
                                                                , Currency = pr.First().Currency
                                                                , ChargingOption = pr.First().ChargingOption
                                                                , PurposeOfPaymentCode = pr.First().PurposeOfPaymentCode
                                                                , ExecutionDateOfPayment = pr.First().ExecutionDateOfPayment
                                                                , isStaticCommission = pr.First().isStaticCommission
                                                                , Amount = pr.Sum(p => decimal.Parse(p.Amount) - p.Tips).ToString()
                                                                , Tips = pr.Sum(p => p.Tips)
                                                                , TransactionUniqueNumber = pr.First().MerchantID + DateTime.Now.ToString("HHmmssfff") + groupIndex
                                                                , BankBIC = pr.First().BankBIC
                                                                , BankName = pr.First().BankName
                                                                , ReceiverPhone = pr.First().ReceiverPhone
                                                                , Commission = (pr.First().isStaticCommission == true ? pr.Sum(p => p.Commission) : (pr.Sum(p => Math.Ceiling(((decimal.Parse(p.Amount) - p.Tips) * ((p.CommissionLimit == 0 ? p.Commission : (commissionCumulations[p.MerchantID.ToString()] > p.CommissionLimit ? 0 : p.Commission)) / 100)) * 100) / 100)))                                                                        
                                                                , isWalletSO = pr.First().isWalletSO
                                                                , LastSOExecutionDate = pr.First().LastSOExecutionDate
                                                                , SOMinAmount_LimitDays = pr.First().SOMinAmount_LimitDays
                                                                , SOType = "EOBD"
                                                            }).ToList();

                                                            // The paid amount of a group is Amount − Commission
                                                            // + Tips, so tips reach the beneficiary free of
                                                            // commission. Example: 145.00 − 3.63 + 5 = 146.37,
                                                            // with the 50.00 record charged 1.25. With a minimum
                                                            // of 200, that group stays only if
                                                            // LastSOExecutionDate plus SOMinAmount_LimitDays is
                                                            // not later than now, for instance a last run 10
                                                            // days ago with 7 limit days. A merchant missing
                                                            // from SOMinAmounts throws during the filter. A null
                                                            // or empty dictionary stops the run with an error.
                                                            Dictionary<string, decimal> SOMinAmounts = Global.getInstance("true").getSOMinAmounts();
                                                            if (SOMinAmounts != null && SOMinAmounts.Count > 0)
                                                            {
                                                                //keep records that reach the minimum amount or whose limit days have passed
                                                                groupedRecords = groupedRecords.Where(r => (decimal.Parse(r.Amount) - r.Commission + r.Tips) >= SOMinAmounts[r.MerchantID.ToString()] || r.LastSOExecutionDate.AddDays(r.SOMinAmount_LimitDays) <= DateTime.Now).ToList();

                                                                if (!error)
                                                                {
                                                                    decimal sumGroupedRecordsAmounts = groupedRecords.Select(r => decimal.Parse(r.Amount) - r.Commission + r.Tips).Sum();
                                                                    int nbrGroupedRecords = groupedRecords.Count();
                                                                    StandingOrder standingOrder = null;


                                                                    bool addSOResult = false;
                                                                    string addSOErrMessage = "";
                                                                    string addSOSuccessMessage = "";

                                                                    int i = 0;

                                                                    // No group left after the minimum filter means nothing
                                                                    // was executed, so the "executed" mail is not sent.
                                                                    bool generalResult = nbrGroupedRecords != 0;

                                                                    // The four counters feed the mixed-result mail and
                                                                    // the log after the loop. A group that ends in the
                                                                    // inner catch is added to none of them, so their sum
                                                                    // can be lower than the number of groups.
                                                                    int SOSuccessCount = 0;
                                                                    int PendingExternalTransferCount = 0;
                                                                    int DBFailureCount = 0;
                                                                    int APIFailureCount = 0;

                                                                    for (i = 0; i < groupedRecords.Count; i++)
                                                                    {
                                                                        // The per-group outcome values are reset at the
                                                                        // start of each pass. This keeps a message or
                                                                        // standing order from the previous group from being
                                                                        // reported for this one.
                                                                        standingOrder = null;
                                                                        addSOResult = false;
                                                                        addSOErrMessage = "";
                                                                        addSOSuccessMessage = "";
                                                                        try
                                                                        {
                                                                        // A group goes through now if its BankName contains
                                                                        // ASTRO in any letter case. Otherwise it goes
                                                                        // through only if the hour is not past ExtTrsfTime
                                                                        // and today is a business day. With ExtTrsfTime
                                                                        // "15", an other-bank group passes at 15:40 but is
                                                                        // held at 16:05. The single & operators evaluate all
                                                                        // three parts, so a non-numeric ExtTrsfTime sends
                                                                        // every group, ASTRO ones included, to the inner
                                                                        // catch. A null BankName does the same.
                                                                        bool isBankAstro = groupedRecords[i].BankName.ToUpper().Contains("ASTRO");
                                                                        bool isNonBankAstroValidTransferTime = !groupedRecords[i].BankName.ToUpper().Contains("ASTRO")
                                                                                                                & (DateTime.Now.Hour <= int.Parse(Global.getInstance("true").ExtTrsfTime))
                                                                                                                & Global.getInstance("true").IsBusinessDay(DateTime.Now);

                                                                                                            
                                                                        if (isBankAstro || isNonBankAstroValidTransferTime)
                                                                        {


                                                                            //Filtering the transactions for this grouped records
                                                                            Predicate<SOPaymentRecord> predicate = p => p.MerchantID == groupedRecords[i].MerchantID
                                                                                                                         && p.SOID == groupedRecords[i].SOID
                                                                                                                         && p.BeneficiaryAccount.ToLower().Trim().Equals(groupedRecords[i].BeneficiaryAccount.ToLower().Trim())
                                                                                                                         && p.ExecutionDateOfPayment == groupedRecords[i].ExecutionDateOfPayment;

                                                                            // Links the group back to its raw transactions by
                                                                            // merchant, SO, beneficiary IBAN and execution date.
                                                                            // The IBAN match ignores case and surrounding spaces.
                                                                            // These ids are what gets marked reconciled.
                                                                            List<SOPaymentRecord> MapToTransactions = paymentRecords.FindAll(predicate);
                                                                            // The ids of the matched raw records are joined with
                                                                            // commas and the trailing comma is trimmed, so T1
                                                                            // and T2 give "T1,T2" and no match gives an empty
                                                                            // string. The same text is stored on the group,
                                                                            // written into the standing order and sent to
                                                                            // updateTransactionReconciliationStatus.
                                                                            string mapToTransactionsIds = "";
                                                                            foreach (SOPaymentRecord record in MapToTransactions)
                                                                            {
                                                                                mapToTransactionsIds += record.TransactionUniqueNumber + ",";
                                                                            }

                                                                            groupedRecords[i].MapToTrans = mapToTransactionsIds.TrimEnd(',');

                                                                            string initiatePaymentResult = "";
                                                                            // isWalletSO, taken from the group's first record,
                                                                            // chooses between crediting a wallet through
                                                                            // reconcileWalletSO and making a bank transfer
                                                                            // through initiatePayment. Both paths only set
                                                                            // initiatePaymentResult, which is judged after the
                                                                            // branch.
                                                                            if (groupedRecords[i].isWalletSO)
                                                                            {

                                                                                // The wallet is looked up with user ID 0 and the
                                                                                // beneficiary IBAN encrypted by
                                                                                // encDec.AesEncryptString. A missing wallet and a
                                                                                // wallet whose MaxBalanceAmount is 0 both end with
                                                                                // the same wallet-details message and count as an
                                                                                // API failure.
                                                                                Wallet wallet = Global.getInstance("true").getUserWalletByUserIDOrIBAN(0, encDec.AesEncryptString(groupedRecords[i].BeneficiaryAccount, "<IBAN_KEY>"));
                                                                                if (wallet != null && !wallet.MaxBalanceAmount.Equals(0))
                                                                                {
                                                                                    string curBalance = Global.getInstance("true").getUserBalance(wallet.UserID, true);
                                                                                    if (!string.IsNullOrEmpty(curBalance) && !curBalance.ToLower().Trim().Equals("error"))
                                                                                    {
                                                                                        // An empty or "error" balance is refused before this
                                                                                        // line, and an unparseable one throws into the inner
                                                                                        // catch. The maximum-balance check is strict. With a
                                                                                        // balance of 900 and a maximum of 1000, a payout of
                                                                                        // 146.37 gives 1046.37 and is refused with an alert
                                                                                        // mail. A payout that lands exactly on 1000 goes on
                                                                                        // to the credit-limit check.
                                                                                        decimal userBalance = decimal.Parse(curBalance);
                                                                                        //First Validate Max Balance           
                                                                                        if ((userBalance + (decimal.Parse(groupedRecords[i].Amount) - groupedRecords[i].Commission + groupedRecords[i].Tips)) > wallet.MaxBalanceAmount)
                                                                                        {
                                                                                            initiatePaymentResult = "MerchantID " + groupedRecords[i].MerchantID + " reached max balance";
                                                                                            Global.getInstance("true").SendNewMailReport(Global.getInstance("true").emailsToAlert, "WalletSO MaxBalance Reached", "Merchant ID " + groupedRecords[i].MerchantID + " reached his maximum allowed balance. SO Wallet of EUR " + groupedRecords[i].Amount + " will not be executed", "", "");
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            //Second Validate Credit Limits
                                                                                            List<Transaction> credits = Global.getInstance("true").getCreditTransactionsByUserID(wallet.UserID);
                                                                                            // Only a null credit list stops the payout at this
                                                                                            // point. An empty list still goes to
                                                                                            // CheckCreditLimits.
                                                                                            if (credits != null)
                                                                                            {
                                                                                                // CheckCreditLimits answers with text. "error" means
                                                                                                // the check could not be made, the three limit texts
                                                                                                // refuse the payout with an alert mail, and an empty
                                                                                                // string means the payout is within limits. Any
                                                                                                // other text matches no case and leaves
                                                                                                // initiatePaymentResult empty, which then counts as
                                                                                                // an API failure with an empty message.
                                                                                                string transactionCreditLimitResult = Global.getInstance("true").CheckCreditLimits(credits, decimal.Parse(groupedRecords[i].Amount) - groupedRecords[i].Commission + groupedRecords[i].Tips, wallet);

                                                                                                if (!transactionCreditLimitResult.Equals("error"))
                                                                                                {
                                                                                                    switch (transactionCreditLimitResult)
                                                                                                    {
                                                                                                        case "monthly limit exceeded":
                                                                                                        case "weekly limit exceeded":
                                                                                                        case "daily limit exceeded":
                                                                                                            // The result names the limit without its last word.
                                                                                                            // "weekly limit exceeded" becomes "weekly limit",
                                                                                                            // giving for example "UserID 42 reached weekly
                                                                                                            // limit", where the number is the group's
                                                                                                            // MerchantID.
                                                                                                            initiatePaymentResult = "UserID " + groupedRecords[i].MerchantID + " reached " + transactionCreditLimitResult.Replace(" exceeded", "");
                                                                                                            Global.getInstance("true").SendNewMailReport(Global.getInstance("true").emailsToAlert, "WalletSO MaxBalance Reached", "Merchant ID " + groupedRecords[i].MerchantID + " reached his allowed " + transactionCreditLimitResult.Replace(" exceeded", "") + ". SO Wallet of EUR " + groupedRecords[i].Amount + " will not be executed", "", "");
                                                                                                            break;
                                                                                                        case "": //credit limits check was ok 
                                                                                                            // The wallet credit receives the group, the wallet's
                                                                                                            // UserID, FullName and MobileNo, the SO type and the
                                                                                                            // number of mapped raw records. Its result counts as
                                                                                                            // success only if it equals SUCCESS, ignoring letter
                                                                                                            // case.
                                                                                                            initiatePaymentResult = Global.getInstance("true").reconcileWalletSO(groupedRecords[i], wallet.UserID, "EOBD", wallet.FullName, wallet.MobileNo, MapToTransactions is null ? 0 : MapToTransactions.Count, "");                                                                                                                                  
                                                                                                            break;
                                                                                                    }

                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    initiatePaymentResult = "MerchantID  " + groupedRecords[i].MerchantID + ", Couldnt check limits";
                                                                                                }


                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                initiatePaymentResult = "MerchantID " + groupedRecords[i].MerchantID + ", Couldnt get user credits";
                                                                                            }
                                                                                        }

                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        initiatePaymentResult = "MerchantID " + groupedRecords[i].MerchantID + ", Couldnt get user balance";
                                                                                    }

                                                                                }
                                                                                else
                                                                                {
                                                                                    initiatePaymentResult = "MerchantID " + groupedRecords[i].MerchantID + ", Couldnt get user wallet details";
                                                                                }
                                                                                                                                                                                              
                                                                            }
                                                                            else
                                                                            {//astro bank transfer
                                                                                // The stored system account number is decrypted here
                                                                                // so that its tail can be compared with the plain
                                                                                // beneficiary IBAN below.
                                                                                string ixriRioAccountNo = encDec.AesDecryptString(Global.getInstance("true").IXRIRIOAccountNo, "");
                                                                                // Compares only the last 10 characters of the
                                                                                // decrypted system account and the beneficiary IBAN.
                                                                                // A match means the IBAN belongs to the system
                                                                                // account but was not flagged as a wallet SO, so no
                                                                                // transfer is made. Either string shorter than 10
                                                                                // characters makes Substring throw, and the group is
                                                                                // then reported as failed.
                                                                                if (!ixriRioAccountNo.Substring(ixriRioAccountNo.Length - 10).Equals(groupedRecords[i].BeneficiaryAccount.Substring(groupedRecords[i].BeneficiaryAccount.Length - 10)))
                                                                                {

                                                                                    // initiatePayment returns text. It counts as a
                                                                                    // completed transfer only when it contains "Payment
                                                                                    // Initiation And Submission Completed", and any
                                                                                    // other text counts as an API failure.
                                                                                    initiatePaymentResult = Global.getInstance("true").initiatePayment(groupedRecords[i],"EOBD");
                                                                                }
                                                                                else
                                                                                {
                                                                                    Global.getInstance("true").Log("EOBDPROCESS", "ERROR", "WALLET IBAN AND NOT CHECKED AS WALLET SO", DateTime.Now);
                                                                                    // "ERROR" then becomes the group's failure message
                                                                                    // and is counted as an API failure, besides the
                                                                                    // separate log line above.
                                                                                    initiatePaymentResult = "ERROR";
                                                                                }
                                                                            }


                                                                            // Two success forms are accepted: the bank
                                                                            // completion text, matched as a substring, and
                                                                            // SUCCESS, matched as the whole text ignoring case.
                                                                            // Every refusal or lookup message built above, and
                                                                            // "ERROR", goes to the API-failure branch.
                                                                            if (initiatePaymentResult.Contains("Payment Initiation And Submission Completed") || initiatePaymentResult.ToUpper().Equals("SUCCESS"))
                                                                            {
                                                                                string pushSOResult = "";

                                                                                // Both update results start as "true" because the
                                                                                // updates are only called for a completed bank
                                                                                // transfer. A SUCCESS result therefore shows
                                                                                // isReconciled : true and lastSOUpdated : true in
                                                                                // its success message without either update running
                                                                                // here.
                                                                                string updateMerchantLastSODateResult = "true";
                                                                                string updateTransactionReconciliationStatusResult = "true";

                                                                                //Create SO and push it to SO history
                                                                                if (initiatePaymentResult.Contains("Payment Initiation And Submission Completed"))
                                                                                {
                                                                                    // The standing order records the paid amount (Amount
                                                                                    // − Commission + Tips), the commission, the mapped
                                                                                    // raw ids and their count. XLSFilePath is left
                                                                                    // empty.
                                                                                    standingOrder = new StandingOrder();
                                                                                    standingOrder.IBAN = groupedRecords[i].BeneficiaryAccount;
                                                                                    standingOrder.MerchantID = groupedRecords[i].MerchantID;
                                                                                    standingOrder.MerchantSOID = groupedRecords[i].SOID;
                                                                                    standingOrder.SOType = "EOBD";
                                                                                    standingOrder.XLSFilePath = "";
                                                                                    standingOrder.TotalAmount = decimal.Parse(groupedRecords[i].Amount) - groupedRecords[i].Commission + groupedRecords[i].Tips;
                                                                                    standingOrder.MapToTrans = mapToTransactionsIds.TrimEnd(',');
                                                                                    standingOrder.TotalCommission = groupedRecords[i].Commission;
                                                                                    standingOrder.TotalNbrOfRecords = (MapToTransactions == null) ? 0 : MapToTransactions.Count;
                                                                                    // SOUniqueNumber reuses the group's
                                                                                    // TransactionUniqueNumber, built during grouping
                                                                                    // from the MerchantID, then the time as HHmmssfff,
                                                                                    // then the group index. Merchant 42 at 14:05:09.123
                                                                                    // with index 3 gives "421405091233". The index keeps
                                                                                    // apart groups built in the same millisecond.
                                                                                    standingOrder.SOUniqueNumber = groupedRecords[i].TransactionUniqueNumber;

                                                                                    // pushStandingOrder reports success as the text
                                                                                    // "true", compared trimmed and ignoring case. Only
                                                                                    // that answer leads to the merchant's last SO date
                                                                                    // update and to a success count.
                                                                                    pushSOResult = Global.getInstance("true").pushStandingOrder(standingOrder);

                                                                                    updateTransactionReconciliationStatusResult = Global.getInstance("true").updateTransactionReconciliationStatus(mapToTransactionsIds.TrimEnd(','), 1);
                                                                                    // The transfer has already gone out, so the mapped
                                                                                    // transactions are marked reconciled whether or not
                                                                                    // the SO was pushed. A failure is only logged.
                                                                                    if (string.IsNullOrEmpty(updateTransactionReconciliationStatusResult) || updateTransactionReconciliationStatusResult.Trim().ToLower().Equals("false") || updateTransactionReconciliationStatusResult.Trim().ToLower().Equals("error"))
                                                                                    { //just log, dont change isAdded because the transfer was sucessfull, the last call is just a notification
                                                                                        Global.getInstance("true").Log("EOBDPROCESS", "WARNING", "Failed to update isReconciled  for transaction transimids : " + mapToTransactionsIds.TrimEnd(',') + ". Check Why Could not update", DateTime.Now);
                                                                                    }

                                                                                    // The merchant's last SO date is updated only after
                                                                                    // the standing order was pushed. A failed update is
                                                                                    // logged as a WARNING and does not change the
                                                                                    // group's outcome.
                                                                                    if (pushSOResult.Trim().ToLower().Equals("true"))
                                                                                    {
                                                                                        updateMerchantLastSODateResult = Global.getInstance("true").updateMerchantLastSODate(standingOrder.MerchantID);
                                                                                        if (string.IsNullOrEmpty(updateMerchantLastSODateResult) || updateMerchantLastSODateResult.Trim().ToLower().Equals("false") || updateMerchantLastSODateResult.Trim().ToLower().Equals("error"))
                                                                                        { //just log, dont change isAdded because the transfer was sucessfull, the last call is just a notification
                                                                                            Global.getInstance("true").Log("EOBDPROCESS", "WARNING", "Failed to update lastSODate  for merchant id : " + standingOrder.MerchantID + ". Check Why Could not update", DateTime.Now);
                                                                                        }


                                                                                    }

                                                                                }

                                                                                // A bank transfer counts as a success only when its
                                                                                // standing order was pushed. A SUCCESS result counts
                                                                                // on its own.
                                                                                if ((pushSOResult.Trim().ToLower().Equals("true") && initiatePaymentResult.Contains("Payment Initiation And Submission Completed"))
                                                                                    || initiatePaymentResult.ToUpper().Equals("SUCCESS"))
                                                                                {
                                                                                    SOSuccessCount += 1;

                                                                                    addSOSuccessMessage = "SO  generated and pushed to SO History. isReconciled :  " + updateTransactionReconciliationStatusResult + " , lastSOUpdated : " + updateMerchantLastSODateResult ;

                                                                                }
                                                                                else
                                                                                {
                                                                                    // Here the bank transfer completed but the standing
                                                                                    // order was not pushed. The group is reported as "SO
                                                                                    // Not Added but " followed by the payment text, and
                                                                                    // counted as a DB failure.
                                                                                    generalResult = false;
                                                                                    addSOResult = true;
                                                                                    addSOErrMessage = "SO Not Added but " + initiatePaymentResult;
                                                                                    DBFailureCount += 1;
                                                                                }


                                                                            }
                                                                            else
                                                                            {
                                                                                // Every non-success result counts as an API failure,
                                                                                // including refusals for balance or limits. Its text
                                                                                // becomes the error log line and the notification
                                                                                // body.
                                                                                generalResult = false;
                                                                                addSOResult = true;
                                                                                addSOErrMessage = initiatePaymentResult;
                                                                                APIFailureCount += 1;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // Other-bank groups outside the allowed hour, or on
                                                                            // a non-business day, are only logged and counted as
                                                                            // PendingTrsf. They still clear generalResult, so
                                                                            // the plain executed mail is not sent, and no
                                                                            // back-office notification is raised for them.
                                                                            generalResult = false;
                                                                            error = false;
                                                                            //DO NOT ADD SOs IF IT IS OTHER BANKS AND THE CURRENT DATETIME.NOW IS GREATER THAN THE HOUR THERE BE INTER BANK TRANSFERS
                                                                            Global.getInstance("true").Log("EOBDPROCESS", "WARNING", "Inter Bank Transfer - Waiting for hour  : " + Global.getInstance("true").ExtTrsfTime + " and/or weekdays", DateTime.Now);
                                                                            PendingExternalTransferCount += 1;
                                                                        }
                                                                        }
                                                                        catch (Exception groupException)
                                                                        {
                                                                            // A group that cannot be handled is reported like a
                                                                            // failed one, and the next group is still attempted.
                                                                            generalResult = false;
                                                                            // The notification body names the merchant, then the
                                                                            // exception text, as in "MerchantID 42 : " followed
                                                                            // by the message.
                                                                            addSOResult = true;
                                                                            addSOErrMessage = "MerchantID " + groupedRecords[i].MerchantID + " : " + groupException.Message;
                                                                        }



                                                                        // Every failed or caught group is logged at ERROR
                                                                        // and pushed as a back-office notification with
                                                                        // subject "EOBD SO", module "Standing Order" and
                                                                        // priority 1. This block sits outside the per-group
                                                                        // try. An exception here therefore leaves the loop
                                                                        // and ends in the outer catch with the default
                                                                        // delay.
                                                                        if (addSOResult)
                                                                        {
                                                                            Global.getInstance("true").Log("EOBDPROCESS", "ERROR", addSOErrMessage, DateTime.Now);

                                                                            ModuleNotification errorNotification = new ModuleNotification();
                                                                            errorNotification.subject = "EOBD SO";
                                                                            errorNotification.body = addSOErrMessage;
                                                                            errorNotification.date = DateTime.Now;
                                                                            errorNotification.module_name = "Standing Order";
                                                                            errorNotification.priority = 1;
                                                                            string pushSOServiceNotificationRes = Global.getInstance("true").pushBOModuleNotification(errorNotification);
                                                                            // A notification result of false or error is logged
                                                                            // as NOT NOTIFIED, and anything else as NOTIFIED.
                                                                            // Both lines repeat the error text at ERROR level.
                                                                            if (pushSOServiceNotificationRes.ToLower().Trim().Equals("false") || pushSOServiceNotificationRes.ToLower().Equals("error"))
                                                                            {
                                                                                
                                                                                Global.getInstance("true").Log("EOBDPROCESS", "ERROR", "For Loop -NOT NOTIFIED => " + addSOErrMessage, DateTime.Now);
                                                                            }
                                                                            else
                                                                            {
                                                                                Global.getInstance("true").Log("EOBDPROCESS", "ERROR", "For Loop -NOTIFIED => " + addSOErrMessage, DateTime.Now);
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // A successful group logs its success message, whose
                                                                            // isReconciled and lastSOUpdated parts carry the
                                                                            // texts returned by the two updates.
                                                                            Global.getInstance("true").Log("EOBDPROCESS", "SUCCESS", addSOSuccessMessage, DateTime.Now);
                                                                        }

                                                                    }

                                                                    // The plain "executed" mail goes out only when every
                                                                    // group succeeded and at least one group passed
                                                                    // the minimum filter. A mixed result is mailed only
                                                                    // if at least one group succeeded. Otherwise the
                                                                    // counts are only logged.
                                                                    if (generalResult == true)
                                                                    {
                                                                        Global.getInstance("true").SendNewMailReport(Global.getInstance("true").emailsToAlert, "EOBD SO Executed", "EOBD SO executed", "", "");
                                                                    }
                                                                    else
                                                                    {
                                                                        if (SOSuccessCount > 0)
                                                                        {
                                                                            // Example of the mixed-result body: "EOBD SO results
                                                                            // : 3 executed, 1 DBFailure, 0 APIFailure, 2
                                                                            // PendingTrsf".
                                                                            Global.getInstance("true").SendNewMailReport(Global.getInstance("true").emailsToAlert, "EOBD SO executed", "EOBD SO results : " + SOSuccessCount + " executed, " + DBFailureCount + " DBFailure, " + APIFailureCount + " APIFailure, " + PendingExternalTransferCount + " PendingTrsf" , "", "");
                                                                        }
                                                                        else
                                                                        {
                                                                            Global.getInstance("true").Log("EOBDProcess", "LOG ERRORS", "EOBD SO  report : " + SOSuccessCount + " executed, " + DBFailureCount + " DBFailure, " + APIFailureCount + " APIFailure, " + PendingExternalTransferCount + " PendingTrsf", DateTime.Now);
                                                                        }
                                                                    }



                                                                }

                                                            }
                                                            else
                                                            {
                                                                error = true;
                                                                errorMessage = "Couldn't get SOMinAMounts";
                                                            }


                                                        }
                                                        else
                                                        {
                                                            error = true;
                                                            errorMessage = "Couldn't get CommissionCumulation";
                                                        }


                                                    }
                                                    else
                                                    {
                                                        error = false;
                                                        Global.getInstance("true").Log("EOBDPROCESS", "WARNING", "Merchant Transactions list empty or null", DateTime.Now);
                                                    }



                                                }
                                                else
                                                {
                                                    error = true;
                                                    errorMessage = "Couldn't get utilities from DB";
                                                }

                                            }
                                            else
                                            {
                                                error = true;
                                                errorMessage = "Couldn't check if service is on production from DB";
                                            }


                                        }
                                        else
                                        {
                                            error = true;
                                            errorMessage = "Couldn't get sys accounts from DB";
                                        }

                                    }
                                    else
                                    {
                                        error = true;
                                        errorMessage = "Couldn't get sms config from DB";
                                    }
                                }
                                else
                                {
                                    // Each load that fails in the chain ends in one of these else
                                    // branches with a message naming it. The message is logged,
                                    // and the interval is reset, after the hour check.
                                    error = true;
                                    errorMessage = "Couldn't get sys config from DB";
                                }
                            }
                            else
                            {

                                // Outside the EOBDTime hour the tick only logs a WARNING. error
                                // stays false, so the configured interval is kept and the next
                                // tick checks the hour again.
                                error = false;
                                Global.getInstance("true").Log("EOBDPROCESS", "WARNING", "Waiting for hour  : " + Global.getInstance("true").EOBDTime, DateTime.Now);
                            }


                            // Only a failed load switches the next tick to defaultEOBDTimerDelay.
                            // An empty payment list, a wrong hour or failed groups all keep the
                            // configured delay.
                            if (error == true)
                            {
                                Global.getInstance("true").Log("EOBDPROCESS", "ERROR", errorMessage, DateTime.Now);
                                EOBDTimer.Interval = Global.getInstance("true").defaultEOBDTimerDelay;
                            }
                            else
                            {
                                error = false;
                            }

                        }
                        // Every business-day tick with usable configuration ends with this OUT
                        // line, whether or not the payout ran. It shows isProcessON and the
                        // interval the next tick will use.
                        Global.getInstance("true").Log("EOBDPROCESS", "OUT", "isProcessON = " + isProcessON.ToString() + " NEXT TICK = " + ((EOBDTimerTick + 1)).ToString() + " IN " + EOBDTimer.Interval.ToString() + " ms", DateTime.Now);
                        EOBDTimer.Enabled = true;
                    }
                    else
                    {

                        // This is the same fallback as on non-business days. Without usable
                        // configuration, no maintenance, hour or payout check is made.
                        EOBDTimer.Interval = Global.getInstance("true").defaultEOBDTimerDelay;
                        Global.getInstance("true").Log("EOBDPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service  NEXT TICK = " + ((EOBDTimerTick + 1)).ToString() + " IN " + EOBDTimer.Interval.ToString() + " ms", DateTime.Now);
                        EOBDTimer.Enabled = true;
                    }
                }

                

            }
            catch (Exception ex)
            {
                

                // Any exception outside the per-group try lands here. That includes reading the
                // null result of a Find, failed parses, and missing dictionary keys hit while
                // grouping or filtering. The remaining groups are not processed, the message is
                // logged, and the next tick waits defaultEOBDTimerDelay.
                EOBDTimer.Interval = Global.getInstance("true").defaultEOBDTimerDelay;
                Global.getInstance("true").Log("EOBDPROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                EOBDTimer.Enabled = true;

            }
            finally
            {
                // The finally block runs after both the normal end and the catch. The timer is
                // therefore enabled even if the catch's own logging throws.
                EOBDTimer.Enabled = true;
            }

        }

        
    }
}
