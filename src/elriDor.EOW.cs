/*
 * Runs the end-of-week standing-order payout each time EOWTimer fires and then schedules the next
 * tick. On every tick it reloads the SO configuration into the shared "EOW" instance; on a
 * non-business day it stops there. On a business day it goes on only if the process is on and the
 * configured weekday and hour match. It then loads system, SMS, account, production-flag and API
 * settings one step at a time, and any failed step ends the run with the default delay. It then
 * groups the merchant payment records into one payout per standing order and filters them by
 * minimum amount. Each payout is initiated, saved and reconciled, then reported through logs,
 * back-office notifications and a mail, and a finally block always turns the timer back on.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Timers;
using elriDor.Model;
using System.Linq;

namespace elriDor
{
    public partial class elriDor : ServiceBase
    {
     
        /// <summary>
        /// Handles one tick of EOWTimer and uses the ElapsedEventHandler signature, but reads
        /// neither sender nor e. Every exit path leaves the timer enabled, with the interval chosen
        /// by the path that was taken.
        /// </summary>
        public void EOWWorkProcess(object sender, ElapsedEventArgs e)
        {
            // Any exception not caught by the per-group catch in the loop reaches the outer catch,
            // which retries after defaultEOWTimerDelay. This covers parse failures of configured
            // hours, missing dictionary keys and null results from the Find calls.
            try
            {
                // hasError and mesg carry the result of the configuration chain down to the check
                // after the day and hour tests, and mesg is logged only when hasError is true.
                bool hasError = false;
                string mesg = "";
                // The business-day test comes first. On a non-business day no payout runs; the
                // branch only refreshes the configuration so that the next interval follows the
                // current settings.
                if (!Global.getInstance("EOW").IsBusinessDay(DateTime.Now))
                {
                    // Disabling the timer stops it from raising further Elapsed events while this
                    // tick works through the records, and the finally block turns it back on.
                    EOWTimer.Enabled = false;
                    // EOWTimerTick only numbers the ticks in the IN and OUT log lines, which print
                    // EOWTimerTick + 1 as the next tick.
                    EOWTimerTick++;
                    Global.getInstance("EOW").Log("EOWPROCESS", "IN", "CURRENT EOW TICK = " + EOWTimerTick, DateTime.Now);
                    // The config is rejected when it is null or when srv_EOWMsTimeDelay is 0,
                    // because System.Timers.Timer does not accept zero as an Interval.
                    SOExec_Config SOConfig = Global.getInstance("EOW").getSOConfig();
                    if (SOConfig != null && SOConfig.srv_EOWMsTimeDelay != 0)
                    {
                        // The 13 settings go to the shared instance in one dictionary. The later
                        // code reads the delay, day and hours back from that instance, not from
                        // SOConfig.
                        Dictionary<string, object> soConfigUtilities = new Dictionary<string, object>();
                        soConfigUtilities.Add("srv_RTMsTimeDelay", SOConfig.srv_RTMsTimeDelay);
                        soConfigUtilities.Add("srv_EOWMsTimeDelay", SOConfig.srv_EOWMsTimeDelay);
                        soConfigUtilities.Add("srv_EOBDMsTimeDelay", SOConfig.srv_EOBDMsTimeDelay);
                        soConfigUtilities.Add("srv_RecMsTimeDelay", SOConfig.srv_RecMsTimeDelay);
                        soConfigUtilities.Add("srv_ScheduledMsTimeDelay", SOConfig.srv_ScheduledMsTimeDelay);
                        soConfigUtilities.Add("srv_autoSwitch", SOConfig.srv_autoSwitch);
                        soConfigUtilities.Add("EOWTime", SOConfig.EOWTime);
                        soConfigUtilities.Add("EOBDTime", SOConfig.EOBDTime);
                        soConfigUtilities.Add("ScheduledTime", SOConfig.ScheduledTime);
                        soConfigUtilities.Add("EOWDay", SOConfig.EOWDay);
                        soConfigUtilities.Add("ExtTrsfTime", SOConfig.ExtTrsfTime);
                        soConfigUtilities.Add("srv_minutesToNotifyMaintenance", SOConfig.srv_minutesToNotifyMaintenance);
                        soConfigUtilities.Add("ContactPhoneNumber", SOConfig.ContactPhoneNumber);
                        Global.getInstance("EOW").setSOConfigUtilities(soConfigUtilities);

                        // On a non-business day the next check comes after the configured EOW
                        // delay.
                        EOWTimer.Interval = Global.getInstance("EOW").srv_EOWMsTimeDelay;
                        Global.getInstance("EOW").Log("EOWPROCESS", "OUT", "TODAY IS NOT A BUSINESS DAY - NEXT TICK = " + (EOWTimerTick + 1) + " IN " + EOWTimer.Interval + " ms", DateTime.Now);
                        EOWTimer.Enabled = true;
                    }
                    else
                    {
                        // Without a usable config the retry falls back to defaultEOWTimerDelay.
                        EOWTimer.Interval = Global.getInstance("EOW").defaultEOWTimerDelay;
                        Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service" + "  NEXT TICK = " + (EOWTimerTick + 1) + " IN " + EOWTimer.Interval + " ms", DateTime.Now);
                        EOWTimer.Enabled = true;
                    }
                    // Returning here skips all business-day work, and the finally block still
                    // re-enables the timer.
                    return;
                }
                hasError = false;
                mesg = "";
                // The business-day path repeats the tick bookkeeping and config refresh of the
                // branch above, so a change to one copy usually needs the same change in the
                // other.
                EOWTimer.Enabled = false;
                EOWTimerTick++;
                Global.getInstance("EOW").Log("EOWPROCESS", "IN", "CURRENT EOW TICK = " + EOWTimerTick, DateTime.Now);
                SOExec_Config soConfig = Global.getInstance("EOW").getSOConfig();
                if (soConfig != null && soConfig.srv_EOWMsTimeDelay != 0)
                {
                    Dictionary<string, object> soConfigUtilities = new Dictionary<string, object>();
                    soConfigUtilities.Add("srv_RTMsTimeDelay", soConfig.srv_RTMsTimeDelay);
                    soConfigUtilities.Add("srv_EOWMsTimeDelay", soConfig.srv_EOWMsTimeDelay);
                    soConfigUtilities.Add("srv_EOBDMsTimeDelay", soConfig.srv_EOBDMsTimeDelay);
                    soConfigUtilities.Add("srv_RecMsTimeDelay", soConfig.srv_RecMsTimeDelay);
                    soConfigUtilities.Add("srv_ScheduledMsTimeDelay", soConfig.srv_ScheduledMsTimeDelay);
                    soConfigUtilities.Add("srv_autoSwitch", soConfig.srv_autoSwitch);
                    soConfigUtilities.Add("EOWTime", soConfig.EOWTime);
                    soConfigUtilities.Add("EOBDTime", soConfig.EOBDTime);
                    soConfigUtilities.Add("ScheduledTime", soConfig.ScheduledTime);
                    soConfigUtilities.Add("EOWDay", soConfig.EOWDay);
                    soConfigUtilities.Add("ExtTrsfTime", soConfig.ExtTrsfTime);
                    soConfigUtilities.Add("srv_minutesToNotifyMaintenance", soConfig.srv_minutesToNotifyMaintenance);
                    soConfigUtilities.Add("ContactPhoneNumber", soConfig.ContactPhoneNumber);
                    Global.getInstance("EOW").setSOConfigUtilities(soConfigUtilities);

                    // This interval applies to the tick by default. The hour wait below replaces
                    // it with one hour, and any configuration failure replaces it with
                    // defaultEOWTimerDelay.
                    EOWTimer.Interval = Global.getInstance("EOW").srv_EOWMsTimeDelay;
                    // When checkSrvMaintenanceAndProcess returns false, no day, hour or payout
                    // step runs. Only the OUT line is logged, and the next tick follows the EOW
                    // delay.
                    bool isProcessON = Global.getInstance("EOW").checkSrvMaintenanceAndProcess();
                    if (isProcessON)
                    {
                        // The day is matched by its English enum name in upper case, so an EOWDay
                        // of "friday" or "Friday" matches DayOfWeek.Friday ("FRIDAY"). Any other
                        // spelling never matches.
                        if (DateTime.Now.DayOfWeek.ToString().ToUpper() == Global.getInstance("EOW").EOWDay.ToUpper())
                        {
                            // EOWTime is a whole hour compared with the current hour, so "18" runs
                            // on any tick from 18:00 to 18:59. A value that is not a number makes
                            // int.Parse throw into the outer catch.
                            if (DateTime.Now.Hour == int.Parse(Global.getInstance("EOW").EOWTime))
                            {
                                // Each step below loads one more block of settings into the shared
                                // instance, and the next step runs only if the previous one
                                // succeeded. The first failure ends the chain with a message in
                                // mesg.
                                SysConfig sysConfig = Global.getInstance("EOW").getSysConfig();
                                // The sys config is usable only when mobileNbrsToAlert is
                                // non-empty. emailsToAlert is stored without a check, although the
                                // final mail report is sent to it.
                                if (sysConfig != null && !string.IsNullOrEmpty(sysConfig.mobileNbrsToAlert))
                                {
                                    Dictionary<string, object> sysConfigUtilities = new Dictionary<string, object>();
                                    sysConfigUtilities.Add("mobileNbrsToAlert", sysConfig.mobileNbrsToAlert);
                                    sysConfigUtilities.Add("emailsToAlert", sysConfig.emailsToAlert);
                                    Global.getInstance("EOW").setSysConfigUtilities(sysConfigUtilities);
                                    SMSConfig smsConfig = Global.getInstance("EOW").getSMSConfig();
                                    // The SMS settings are accepted when SMSSender is non-empty,
                                    // and the sender ID, username and password are stored as they
                                    // are.
                                    if (smsConfig != null && !string.IsNullOrEmpty(smsConfig.SMSSender))
                                    {
                                        Dictionary<string, string> smsConfigUtilities = new Dictionary<string, string>();
                                        smsConfigUtilities.Add("SMSSender", smsConfig.SMSSender);
                                        smsConfigUtilities.Add("SMSSenderID", smsConfig.SMSSenderID);
                                        smsConfigUtilities.Add("SMSUsername", smsConfig.SMSUsername);
                                        smsConfigUtilities.Add("SMSPassword", smsConfig.SMSPassword);
                                        Global.getInstance("EOW").setSMSConfigUtilities(smsConfigUtilities);

                                        List<SysAccount> sysAccounts = Global.getInstance("EOW").getSysAccounts();
                                        // The system accounts must be a non-empty list, because
                                        // the system account is looked up in it just below.
                                        if (sysAccounts != null && sysAccounts.Count != 0)
                                        {
                                            Dictionary<string, string> AccountValues = new Dictionary<string, string>();
                                            // The system account is the first one whose
                                            // description contains "IXRIRIO", ignoring case.
                                            AccountValues.Add("IXRIRIOAccountNo", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).AccountNo);
                                            // This repeats the same search, so the description
                                            // stored belongs to the same record as the account
                                            // number. If no description contains the text, Find
                                            // returns null, reading its property throws into the
                                            // outer catch, and the tick ends with the default
                                            // delay.
                                            AccountValues.Add("IXRIRIODescription", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).Description);
                                            // The account number stored here is later read back as
                                            // IXRIRIOAccountNo and decrypted in the loop, to
                                            // detect payouts addressed to the system account
                                            // itself.
                                            Global.getInstance("EOW").setAccounts(AccountValues);

                                            // isServiceOnProduction returns text, and an empty
                                            // value or "error" means the check failed. Any other
                                            // value must parse with bool.Parse, such as "True" or
                                            // "false" in any case; otherwise a FormatException
                                            // reaches the outer catch.
                                            string isProduction = Global.getInstance("EOW").isServiceOnProduction();
                                            if (!string.IsNullOrEmpty(isProduction) && !isProduction.Equals("error"))
                                            {
                                                Dictionary<string, object> ServiceUtilities = new Dictionary<string, object>();
                                                ServiceUtilities.Add("isProduction", bool.Parse(isProduction));
                                                Global.getInstance("EOW").setServiceUtilities(ServiceUtilities);
                                                List<Model.Utility> AppUtilities = Global.getInstance("EOW").getAppUtilities();
                                                if (AppUtilities != null && AppUtilities.Count != 0)
                                                {
                                                    Dictionary<string, string> utilities = new Dictionary<string, string>();
                                                    // Each of the 11 utility keys must exist twice: once
                                                    // with isProduction false under its own name, and
                                                    // once with isProduction true under a PRODUCTION_
                                                    // prefix, 22 entries in all. A missing entry makes
                                                    // Find return null and the tick fails in the outer
                                                    // catch. The value found for "astroBankApiURL" is
                                                    // stored as "astroBankApiURI".
                                                    utilities.Add("astroBankApiURI", AppUtilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_astroBankApiURI", AppUtilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction).utilityValue);
                                                    utilities.Add("client_id", AppUtilities.Find(u => u.utilityKey.Equals("client_id") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_client_id", AppUtilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction).utilityValue);
                                                    utilities.Add("client_secret", AppUtilities.Find(u => u.utilityKey.Equals("client_secret") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_client_secret", AppUtilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction).utilityValue);
                                                    utilities.Add("grant_type", AppUtilities.Find(u => u.utilityKey.Equals("grant_type") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_grant_type", AppUtilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction).utilityValue);
                                                    utilities.Add("scope", AppUtilities.Find(u => u.utilityKey.Equals("scope") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_scope", AppUtilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction).utilityValue);
                                                    utilities.Add("username", AppUtilities.Find(u => u.utilityKey.Equals("username") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_username", AppUtilities.Find(u => u.utilityKey.Equals("username") && u.isProduction).utilityValue);
                                                    utilities.Add("password", AppUtilities.Find(u => u.utilityKey.Equals("password") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_password", AppUtilities.Find(u => u.utilityKey.Equals("password") && u.isProduction).utilityValue);
                                                    utilities.Add("POSTToken", AppUtilities.Find(u => u.utilityKey.Equals("POSTToken") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_POSTToken", AppUtilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction).utilityValue);
                                                    utilities.Add("POSTInitiatePayment", AppUtilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_POSTInitiatePayment", AppUtilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction).utilityValue);
                                                    utilities.Add("POSTSubmitPayment", AppUtilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_POSTSubmitPayment", AppUtilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction).utilityValue);
                                                    utilities.Add("GETPayment", AppUtilities.Find(u => u.utilityKey.Equals("GETPayment") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_GETPayment", AppUtilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction).utilityValue);
                                                    Global.getInstance("EOW").setUtilities(utilities);

                                                    // With isTrace on, the instance's member variables
                                                    // are logged once per run, after every setting has
                                                    // been loaded.
                                                    if (Global.getInstance("EOW").isTrace)
                                                    {
                                                        Global.getInstance("EOW").Log("EOWPROCESS", "Class member variables", Global.getInstance("EOW").getMemberVariables(), DateTime.Now);
                                                    }
                                                    // The records are the merchant transactions fetched
                                                    // for the "EOW" type. An empty or null list is a
                                                    // normal outcome that logs a warning and keeps the
                                                    // EOW delay.
                                                    List<SOPaymentRecord> records = Global.getInstance("EOW").getMerchantPaymentsHistory("EOW");
                                                    if (records != null && records.Count != 0)
                                                    {
                                                        // commissionCumulations is indexed by
                                                        // MerchantID.ToString() only for records with a
                                                        // non-zero CommissionLimit in groups without static
                                                        // commission. A merchant missing from it throws
                                                        // KeyNotFoundException when ToList runs, and the
                                                        // tick ends in the outer catch.
                                                        Dictionary<string, decimal> commissionCumulations = Global.getInstance("EOW").getMerchantCommissionCumulation(); // merchant Commission condition
                                                        // Records that share all 14 key values become one
                                                        // payout group, and each group yields a new
                                                        // SOPaymentRecord. Fields outside the key, such as
                                                        // BankName, BankBIC, ReceiverPhone and isWalletSO,
                                                        // come from the group's first record. Amount is the
                                                        // sum of each record's Amount minus its Tips, kept
                                                        // as a string, and Tips is summed separately. For
                                                        // example, a record with Amount "500" and Tips 20
                                                        // adds 480 to Amount and 20 to Tips.
                                                        if (commissionCumulations != null && commissionCumulations.Count != 0)
                                                        {
                                                            // A static-commission group sums the records'
                                                            // Commission as amounts. Otherwise each record's
                                                            // Commission is a percentage of Amount minus Tips,
                                                            // set to 0 when CommissionLimit is non-zero and the
                                                            // merchant's cumulation exceeds it, and rounded up
                                                            // to the cent. For example, 33.33 at 1.5 gives
                                                            // 0.49995, times 100 gives 49.995, the ceiling is
                                                            // 50, so the commission is 0.50. isStaticCommission
                                                            // is in the key, so every record in a group shares
                                                            // it. TransactionUniqueNumber joins MerchantID, the
                                                            // clock as HHmmssfff and the group index: merchant
                                                            // 42 at 14:05:09.123 with index 3 gives
                                                            // "421405091233".
                                                            var groupedRecords =
                                                                  records.AsEnumerable().GroupBy(
                                                                  pr => new { pr.BeneficiaryAccount, pr.BeneficiaryBank, pr.BeneficiaryName, pr.ChargingOption, pr.Currency, pr.Country, pr.DebitAccountNumber, pr.PurposeOfPaymentCode, pr.ExecutionDateOfPayment, pr.MerchantID, pr.SOID, pr.LastSOExecutionDate, pr.SOMinAmount_LimitDays, pr.isStaticCommission })
                                                                  .Select((pr, groupIndex) => new SOPaymentRecord()
                                                                  {
                                                                      SOID = pr.First().SOID,
                                                                      MerchantID = pr.First().MerchantID,
                                                                      DebitAccountNumber = pr.First().DebitAccountNumber,
                                                                      BeneficiaryAccount = pr.First().BeneficiaryAccount,
                                                                      BeneficiaryName = pr.First().BeneficiaryName,
                                                                      BeneficiaryBank = pr.First().BeneficiaryBank,
                                                                      Country = pr.First().Country,
                                                                      Currency = pr.First().Currency,
                                                                      ChargingOption = pr.First().ChargingOption,
                                                                      PurposeOfPaymentCode = pr.First().PurposeOfPaymentCode,
                                                                      ExecutionDateOfPayment = pr.First().ExecutionDateOfPayment,
                                                                      isStaticCommission = pr.First().isStaticCommission,
                                                                      Amount = pr.Sum(p => (decimal.Parse(p.Amount) - p.Tips)).ToString(),
                                                                      Tips = pr.Sum(p => p.Tips),
                                                                      TransactionUniqueNumber = pr.First().MerchantID + DateTime.Now.ToString("HHmmssfff") + groupIndex,
                                                                      BankBIC = pr.First().BankBIC,
                                                                      BankName = pr.First().BankName,
                                                                      ReceiverPhone = pr.First().ReceiverPhone,
                                                                      Commission = pr.First().isStaticCommission ? pr.Sum(p => p.Commission)
                                                                                    : pr.Sum(p => (Math.Ceiling(((decimal.Parse(p.Amount) - p.Tips) * ((p.CommissionLimit == 0 ? p.Commission : (commissionCumulations[p.MerchantID.ToString()] > p.CommissionLimit ? 0 : p.Commission)) / 100) * 100)) / 100)),
                                                                      isWalletSO = pr.First().isWalletSO,
                                                                      LastSOExecutionDate = pr.First().LastSOExecutionDate,
                                                                      SOMinAmount_LimitDays = pr.First().SOMinAmount_LimitDays,
                                                                      SOType = "EOW"
                                                                  }).ToList();
                                                            // SOMinAmounts is indexed by MerchantID.ToString()
                                                            // for every group, so a merchant missing from it
                                                            // throws KeyNotFoundException, which reaches the
                                                            // outer catch.
                                                            Dictionary<string, decimal> SOMinAmounts = Global.getInstance("EOW").getSOMinAmounts();
                                                            if (SOMinAmounts != null && SOMinAmounts.Count != 0)
                                                            {
                                                                // A group is paid now when its net payout, Amount
                                                                // minus Commission plus Tips, reaches the merchant's
                                                                // minimum, or when SOMinAmount_LimitDays have passed
                                                                // since LastSOExecutionDate. For example, Amount
                                                                // 480, Commission 7.20 and Tips 20 give 492.80;
                                                                // against a minimum of 500 the group waits unless
                                                                // its limit date has been reached. Dropped groups
                                                                // are neither paid nor marked reconciled in this
                                                                // tick.
                                                                groupedRecords = groupedRecords.Where(r => (decimal.Parse(r.Amount) - r.Commission + r.Tips >= SOMinAmounts[r.MerchantID.ToString()]) || (r.LastSOExecutionDate.AddDays(r.SOMinAmount_LimitDays) <= DateTime.Now)).ToList();
                                                                if (!hasError)
                                                                {
                                                                    decimal totalAmount = groupedRecords.Select(r => decimal.Parse(r.Amount) - r.Commission + r.Tips).Sum();
                                                                    int totalNbrOfRecords = groupedRecords.Count;
                                                                    // standingOrder, paymentError and the two messages
                                                                    // are per-group state. The loop resets them for each
                                                                    // group so that one group's result never leaks into
                                                                    // the next group's log or notification.
                                                                    StandingOrder standingOrder = null;
                                                                    bool paymentError = false;
                                                                    string logMesg = "";
                                                                    string logMesgNull = "";
                                                                    var i = 0;
                                                                    // isSOError stays true only if every group was
                                                                    // transferred and saved. Any skipped, pending or
                                                                    // failed group sets it to false and switches to the
                                                                    // counted report, and so does having no group at all.
                                                                    bool isSOError = totalNbrOfRecords != 0;
                                                                    // to ignore when transaction between ixririo - ixririo account  : astro account condition only
                                                                    int pendingTransfer = 0;
                                                                    // These counters feed the counted report after the
                                                                    // loop. executedSO counts saved SOs,
                                                                    // failedTransactionProcess counts payments sent but
                                                                    // not saved, failedAPIPayment counts payments not
                                                                    // confirmed, and pendingTransfer counts groups held
                                                                    // for the transfer hour. Groups to the system
                                                                    // account and groups that threw are not counted, so
                                                                    // the four totals can add up to less than the number
                                                                    // of groups.
                                                                    int executedSO = 0;
                                                                    int failedAPIPayment = 0;
                                                                    int failedTransactionProcess = 0;
                                                                    // Send per merchant//SO group.
                                                                    for (i = 0; i < groupedRecords.Count; i++)
                                                                    {
                                                                        standingOrder = null;
                                                                        paymentError = false;
                                                                        logMesg = "";
                                                                        logMesgNull = "";
                                                                        try
                                                                        {
                                                                        // For each group the stored system account number is
                                                                        // decrypted and compared with the beneficiary
                                                                        // account on their last 10 characters only. Two
                                                                        // numbers that end the same therefore match even if
                                                                        // their prefixes differ. A value shorter than 10
                                                                        // characters makes Substring throw, and the group
                                                                        // catch reports it as a failed group.
                                                                        string decryptedAccount = encDec.AesDecryptString(Global.getInstance("EOW").IXRIRIOAccountNo, "");
                                                                        if (!decryptedAccount.Substring(decryptedAccount.Length - 10).Equals(groupedRecords[i].BeneficiaryAccount.Substring(groupedRecords[i].BeneficiaryAccount.Length - 10)))
                                                                        {
                                                                            // Transfers to the ASTRO bank always go ahead.
                                                                            // Transfers to other banks go only up to and
                                                                            // including hour ExtTrsfTime on a business day.
                                                                            // Otherwise they are counted as pending and left for
                                                                            // a later tick.
                                                                            if (groupedRecords[i].BankName.ToUpper().Contains("ASTRO") || (!groupedRecords[i].BankName.ToUpper().Contains("ASTRO") && DateTime.Now.Hour <= int.Parse(Global.getInstance("EOW").ExtTrsfTime) && Global.getInstance("EOW").IsBusinessDay(DateTime.Now)))
                                                                            {
                                                                                // The predicate finds the original records behind
                                                                                // this group by MerchantID, SOID,
                                                                                // ExecutionDateOfPayment and the beneficiary
                                                                                // account, compared trimmed and in lower case. These
                                                                                // are four of the 14 grouping fields. FindAll runs
                                                                                // the predicate at once, so the captured loop index
                                                                                // i still points at this group.
                                                                                Predicate<SOPaymentRecord> predicate = p => p.MerchantID == groupedRecords[i].MerchantID && p.SOID == groupedRecords[i].SOID && p.BeneficiaryAccount.ToLower().Trim().Equals(groupedRecords[i].BeneficiaryAccount.ToLower().Trim()) && p.ExecutionDateOfPayment == groupedRecords[i].ExecutionDateOfPayment;
                                                                                List<SOPaymentRecord> merchantSOTrans = records.FindAll(predicate);
                                                                                string strTransactions = "";
                                                                                foreach (SOPaymentRecord SOTran in merchantSOTrans)
                                                                                {
                                                                                    // This builds a list such as "T1,T2,T3," from the
                                                                                    // transaction numbers. The trailing comma is trimmed
                                                                                    // wherever the list is used, and an empty match
                                                                                    // gives an empty string.
                                                                                    strTransactions += (SOTran.TransactionUniqueNumber + ",");
                                                                                }
                                                                                // MapToTrans is filled in before the group record is
                                                                                // passed to initiatePayment.
                                                                                groupedRecords[i].MapToTrans = strTransactions.TrimEnd(new Char[] { ',' });
                                                                                string initiatePaymentMesg = Global.getInstance("EOW").initiatePayment(groupedRecords[i], "EOW");
                                                                                // Success is recognised only by this phrase inside
                                                                                // the returned message. Any other text, including an
                                                                                // error description, counts as an API failure and
                                                                                // becomes the body of the back-office notification.
                                                                                if (initiatePaymentMesg.Contains("Payment Initiation And Submission Completed"))
                                                                                {
                                                                                    // The SO record mirrors the group. TotalAmount uses
                                                                                    // the same net-payout formula as the minimum-amount
                                                                                    // filter, and TotalNbrOfRecords counts the matched
                                                                                    // original transactions, not groups.
                                                                                    standingOrder = new StandingOrder();
                                                                                    standingOrder.IBAN = groupedRecords[i].BeneficiaryAccount;
                                                                                    standingOrder.MerchantID = groupedRecords[i].MerchantID;
                                                                                    standingOrder.MerchantSOID = groupedRecords[i].SOID;
                                                                                    standingOrder.SOType = "EOW";
                                                                                    standingOrder.XLSFilePath = "";
                                                                                    standingOrder.TotalAmount = decimal.Parse(groupedRecords[i].Amount) - groupedRecords[i].Commission + groupedRecords[i].Tips;
                                                                                    standingOrder.TotalCommission = groupedRecords[i].Commission;
                                                                                    standingOrder.MapToTrans = strTransactions.TrimEnd(new Char[] { ',' });
                                                                                    standingOrder.TotalNbrOfRecords = merchantSOTrans == null ? 0 : merchantSOTrans.Count;
                                                                                    standingOrder.SOUniqueNumber = groupedRecords[i].TransactionUniqueNumber;

                                                                                    //save so & updateTransactionReconciliationStatus for the current sogroup
                                                                                    string addStandingOrderMsg = Global.getInstance("EOW").pushStandingOrder(standingOrder);
                                                                                    // Passing 1 marks every transaction in the comma
                                                                                    // list as reconciled, so these transactions should
                                                                                    // not be picked up again by
                                                                                    // getMerchantPaymentsHistory. The payment has gone
                                                                                    // out, so this runs whether or not the SO was saved.
                                                                                    string updateCountMsg = Global.getInstance("EOW").updateTransactionReconciliationStatus(strTransactions.TrimEnd(new Char[] { ',' }), 1);
                                                                                    // An empty reply, or "false" or "error" in any case
                                                                                    // with surrounding spaces ignored, counts as a
                                                                                    // failed update. It is only logged, and the group
                                                                                    // goes on to the SO save check.
                                                                                    if (string.IsNullOrEmpty(updateCountMsg) || updateCountMsg.Trim().ToLower().Equals("false") || updateCountMsg.Trim().ToLower().Equals("error"))
                                                                                    {
                                                                                        Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Failed to update isReconciled  for transaction transimids : " + strTransactions.TrimEnd(new Char[] { ',' }) + ". Check Why Could not update", DateTime.Now);
                                                                                    }

                                                                                    // Only a reply of "true", in any case and trimmed,
                                                                                    // counts as a saved SO. Anything else falls into the
                                                                                    // DBFailure case below, even though the payment was
                                                                                    // already initiated and the transactions marked.
                                                                                    if (addStandingOrderMsg.Trim().ToLower().Equals("true"))
                                                                                    {
                                                                                        executedSO++;
                                                                                        // The last-SO date update runs only after a
                                                                                        // successful save. A failure in it or in the
                                                                                        // reconciliation update is only logged as a warning
                                                                                        // and does not change executedSO.
                                                                                        string lastSODateUpdateMsg = Global.getInstance("EOW").updateMerchantLastSODate(standingOrder.MerchantID);
                                                                                        if (string.IsNullOrEmpty(lastSODateUpdateMsg) || lastSODateUpdateMsg.Trim().ToLower().Equals("false") || lastSODateUpdateMsg.Trim().ToLower().Equals("error"))
                                                                                        {
                                                                                            Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Failed to update lastSODate  for merchant id : " + standingOrder.MerchantID + ". Check Why Could not update", DateTime.Now);
                                                                                        }

                                                                                        // logMesg records the raw replies of both updates.
                                                                                        // The SUCCESS log line therefore shows, for example,
                                                                                        // "isReconciled :  true , lastSOUpdated : false"
                                                                                        // when only the date update failed.
                                                                                        logMesg += "SO generated and pushed to SO History. isReconciled :  " + updateCountMsg + " , lastSOUpdated : " + lastSODateUpdateMsg;
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // The payment went out but the SO row was not saved,
                                                                                        // and this is reported as a DBFailure in the counted
                                                                                        // mail.
                                                                                        isSOError = false;
                                                                                        paymentError = true;
                                                                                        logMesgNull = "SO Not Added";
                                                                                        failedTransactionProcess++;
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    // The payment API did not confirm, and the message
                                                                                    // it returned is what gets logged and sent as the
                                                                                    // notification body.
                                                                                    isSOError = false;
                                                                                    paymentError = true;
                                                                                    logMesgNull = initiatePaymentMesg;
                                                                                    failedAPIPayment++;
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                // The group is left unpaid and not reconciled, and
                                                                                // it is counted as pending. isSOError therefore
                                                                                // becomes false and the counted report is used.
                                                                                isSOError = false;
                                                                                hasError = false;
                                                                                Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Inter Bank Transfer - Waiting for hour  : " + Global.getInstance("EOW").ExtTrsfTime + " and/or weekdays", DateTime.Now);
                                                                                pendingTransfer++;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // A payout whose beneficiary is the system account
                                                                            // is not sent here. It is logged as an error,
                                                                            // counted in no counter and raises no notification,
                                                                            // and it clears isSOError.
                                                                            isSOError = false;
                                                                            hasError = false;
                                                                            Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "WALLET IBAN AND NOT REGISTERED AS EOBD SO", DateTime.Now);
                                                                        } // end of transfer between same wallet condition
                                                                        }
                                                                        catch (Exception groupException)
                                                                        {
                                                                            // A group that cannot be handled is reported like a
                                                                            // failed one, and the next group is still attempted.
                                                                            isSOError = false;
                                                                            paymentError = true;
                                                                            logMesgNull = "MerchantID " + groupedRecords[i].MerchantID + " : " + groupException.Message;
                                                                        }
                                                                        // Each failed group is logged and pushed to the back
                                                                        // office as a priority 1 "Standing Order"
                                                                        // notification carrying logMesgNull. The result of
                                                                        // that push changes only the wording of a second log
                                                                        // line.
                                                                        if (paymentError)
                                                                        {
                                                                            Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", logMesgNull, DateTime.Now);
                                                                            ModuleNotification moduleNotification = new ModuleNotification();
                                                                            moduleNotification.subject = "EOW SO";
                                                                            moduleNotification.body = logMesgNull;
                                                                            moduleNotification.date = DateTime.Now;
                                                                            moduleNotification.module_name = "Standing Order";
                                                                            moduleNotification.priority = 1;
                                                                            string bo_Notification = Global.getInstance("EOW").pushBOModuleNotification(moduleNotification);
                                                                            // The push counts as not delivered when the reply is
                                                                            // "false" or "error", ignoring case. Either way the
                                                                            // loop moves on to the next group.
                                                                            if (bo_Notification.ToLower().Trim().Equals("false") || bo_Notification.ToLower().Equals("error"))
                                                                            {
                                                                                Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "For Loop -NOT NOTIFIED => " + logMesgNull, DateTime.Now);
                                                                            }
                                                                            else
                                                                            {
                                                                                Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "For Loop -NOTIFIED => " + logMesgNull, DateTime.Now);
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // A group that needed no report, such as a pending
                                                                            // group or one addressed to the system account, also
                                                                            // reaches this line and logs SUCCESS with an empty
                                                                            // logMesg.
                                                                            Global.getInstance("EOW").Log("EOWPROCESS", "SUCCESS", logMesg, DateTime.Now);
                                                                        }
                                                                    }
                                                                    // The plain "executed" mail is sent only when every
                                                                    // group succeeded and at least one group passed the
                                                                    // minimum-amount filter.
                                                                    if (isSOError)
                                                                    {
                                                                        Global.getInstance("EOW").SendNewMailReport(Global.getInstance("EOW").emailsToAlert, "EOW SO Execution", "EOW SO executed", "", "");
                                                                    }
                                                                    else
                                                                    {
                                                                        // With mixed results a mail is sent only when at
                                                                        // least one SO was saved, for example "EOW SO
                                                                        // results : 3 executed, 1 DBFailure, 0 APIFailure, 2
                                                                        // PendingTrsf". The mail goes to emailsToAlert.
                                                                        if (executedSO > 0)
                                                                        {
                                                                            string messge = string.Format("EOW SO results : {0} executed, {1} DBFailure, {2} APIFailure, {3} PendingTrsf", executedSO, failedTransactionProcess, failedAPIPayment, pendingTransfer);
                                                                            Global.getInstance("EOW").SendNewMailReport(Global.getInstance("EOW").emailsToAlert, "EOW SO executed", messge, "", "");
                                                                        }
                                                                        else
                                                                        {

                                                                            // When nothing was executed, including when no group
                                                                            // passed the minimum-amount filter, the counts are
                                                                            // only logged and no mail is sent.
                                                                            string messge = string.Format("EOW SO  report : {0} executed, {1} DBFailure, {2} APIFailure, {3} PendingTrsf", executedSO, failedTransactionProcess, failedAPIPayment, pendingTransfer);
                                                                            Global.getInstance("EOW").Log("EOWProcess", "LOG ERRORS", messge, DateTime.Now);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Each failure below names the missing block in
                                                                // mesg. The shared check after the day test logs
                                                                // that message and sets the default delay.
                                                                hasError = true;
                                                                mesg = "Couldn't get SOMinAMounts";
                                                            }
                                                        }
                                                        else
                                                        {
                                                            hasError = true;
                                                            mesg = "Couldn't get CommissionCumulation";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // An empty transaction list is not an error, and the
                                                        // tick ends normally with the EOW delay.
                                                        hasError = false;
                                                        Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Merchant Transactions list empty or null", DateTime.Now);
                                                    }
                                                }
                                                else
                                                {
                                                    hasError = true;
                                                    mesg = "Couldn't get utilities from DB";
                                                }
                                            }
                                            else
                                            {
                                                hasError = true;
                                                mesg = "Couldn't check if service is on production from DB";
                                            }
                                        }
                                        else
                                        {
                                            hasError = true;
                                            mesg = "Couldn't get sys accounts from DB";
                                        }
                                    }
                                    else
                                    {
                                        hasError = true;
                                        mesg = "Couldn't get sms config from DB";
                                    }
                                }
                                else
                                {
                                    hasError = true;
                                    mesg = "Couldn't get sys config from DB";
                                }
                            }
                            else
                            {
                                // On the right day but the wrong hour, the next check comes in one
                                // hour (3,600,000 ms). The hour must match exactly, so with
                                // EOWTime "18" a tick at 15:20 is followed by 16:20, 17:20 and
                                // 18:20, and the run happens at 18:20.
                                EOWTimer.Interval = 3600000;
                                hasError = false;
                                Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Waiting for hour  : " + Global.getInstance("EOW").EOWTime, DateTime.Now);
                            }
                        }
                        else
                        {
                            // On the wrong weekday nothing runs, and the next check follows the
                            // EOW delay set above.
                            hasError = false;
                            Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Waiting for day  : " + Global.getInstance("EOW").EOWDay, DateTime.Now);
                        }
                        // All configuration failures meet here. The error is logged, and the retry
                        // uses defaultEOWTimerDelay instead of the EOW delay.
                        if (hasError)
                        {
                            Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", mesg, DateTime.Now);
                            EOWTimer.Interval = Global.getInstance("EOW").defaultEOWTimerDelay;
                        }
                        else
                        {
                            hasError = false;
                        }
                    }
                    // This line is logged for every business-day tick that had a usable config,
                    // whatever isProcessON was, and shows the interval that will apply.
                    Global.getInstance("EOW").Log("EOWPROCESS", "OUT", "isProcessON = " + isProcessON + " NEXT TICK = " + (EOWTimerTick + 1) + " IN " + EOWTimer.Interval + " ms", DateTime.Now);
                    EOWTimer.Enabled = true;
                }
                else
                {
                    // This is the same fallback as in the non-business-day branch, used when the
                    // config is missing or its EOW delay is 0.
                    EOWTimer.Interval = Global.getInstance("EOW").defaultEOWTimerDelay;
                    Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service" + "  NEXT TICK = " + (EOWTimerTick + 1) + " IN " + EOWTimer.Interval + " ms", DateTime.Now);
                    EOWTimer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere outside the group loop's own catch lands here. The tick is
                // abandoned and retried after defaultEOWTimerDelay.
                EOWTimer.Interval = Global.getInstance("EOW").defaultEOWTimerDelay;
                Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                EOWTimer.Enabled = true;
            }
            finally
            {
                // This runs on every exit, including the early return and the catch, so the timer
                // always ends enabled. Enabled is set even when it is already true.
                EOWTimer.Enabled = true;
            }
        }
    }
}
