/*
 * Runs one tick of a timer-driven payout cycle for a Windows service. Each Elapsed event pauses
 * the timer and reloads the service configuration through Global.getInstance("Scheduled"). Then,
 * on a business day and during the configured hour, it loads system, SMS, account, production and
 * API settings before paying out merchant standing orders. WALLETTOVELTAVEL rows are first
 * collapsed into one record carrying a discount-based commission. All records are then grouped per
 * merchant, SO and beneficiary, given a commission and filtered against each merchant's minimum
 * amount. Each remaining group is paid, stored, reconciled and reported, and every setup step must
 * succeed before the next one runs.
 */
using elriDor.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using Timer = System.Timers.Timer;

namespace elriDor
{
    public partial class elriDor : ServiceBase
    {
        /// <summary>
        /// Elapsed handler of ScheduledTimer. It chooses the next Interval on every path:
        /// srv_ScheduledMsTimeDelay after a normal run, or defaultScheduledTimerDelay when
        /// configuration, setup or any step throws. Every branch and the finally block re-enable
        /// the timer, so the schedule keeps going after failures. All settings are read from and
        /// written to the shared Global instance named "Scheduled", so later steps depend on
        /// earlier setters having run during the same tick.
        /// </summary>
        public void ScheduledWorkProcess(object sender, ElapsedEventArgs e)
        {
            // Everything that can throw sits inside this try. That includes int.Parse, bool.Parse
            // and decimal.Parse, Find results that are null, and dictionary lookups by MerchantID.
            // An exception thrown outside the per-group try further down ends the whole tick here.
            try
            {
                #region Process
                // On a day that is not a business day, the tick only refreshes the SO
                // configuration and the timer interval; no payment work is done. The business-day
                // test uses the local clock, DateTime.Now.
                if (!Global.getInstance("Scheduled").IsBusinessDay(DateTime.Now))
                {
                    // System.Timers.Timer raises Elapsed on thread-pool threads. Disabling it for
                    // the duration of the work keeps a slow tick from overlapping the next one,
                    // and it is switched back on when the tick ends.
                    ScheduledTimer.Enabled = false;
                    // The tick counter exists only to number the IN and OUT log lines, so one
                    // tick's entries can be paired; nothing else reads it here.
                    ScheduledTimerTick++;
                    Global.getInstance("Scheduled").Log("ScheduledPROCESS", "IN", "CURRENT Scheduled TICK = " + ScheduledTimerTick, DateTime.Now);
                    // getSOConfig may return null, which is treated the same as a zero scheduled
                    // delay and leads to the configuration-error branch below.
                    SOExec_Config soConfig = Global.getInstance("Scheduled").getSOConfig();
                    // A zero srv_ScheduledMsTimeDelay counts as missing configuration. Assigning
                    // zero to Timer.Interval would throw ArgumentException, because the interval
                    // must be greater than zero.
                    if (soConfig != null && (soConfig.srv_ScheduledMsTimeDelay != 0))
                    {
                        // The configuration is copied into a dictionary keyed by the field names
                        // and handed to setSOConfigUtilities. The same thirteen keys are built
                        // again in the business-day branch, so a new SO setting needs adding in
                        // both places.
                        Dictionary<string, Object> soConfigs = new Dictionary<string, object>();
                        soConfigs.Add("srv_RTMsTimeDelay", soConfig.srv_RTMsTimeDelay);
                        soConfigs.Add("srv_EOWMsTimeDelay", soConfig.srv_EOWMsTimeDelay);
                        soConfigs.Add("srv_EOBDMsTimeDelay", soConfig.srv_EOBDMsTimeDelay);
                        soConfigs.Add("srv_RecMsTimeDelay", soConfig.srv_RecMsTimeDelay);
                        soConfigs.Add("srv_ScheduledMsTimeDelay", soConfig.srv_ScheduledMsTimeDelay);
                        soConfigs.Add("srv_autoSwitch", soConfig.srv_autoSwitch);
                        soConfigs.Add("EOWTime", soConfig.EOWTime);
                        soConfigs.Add("EOBDTime", soConfig.EOBDTime);
                        soConfigs.Add("ScheduledTime", soConfig.ScheduledTime);
                        soConfigs.Add("EOWDay", soConfig.EOWDay);
                        soConfigs.Add("ExtTrsfTime", soConfig.ExtTrsfTime);
                        soConfigs.Add("srv_minutesToNotifyMaintenance", soConfig.srv_minutesToNotifyMaintenance);
                        soConfigs.Add("ContactPhoneNumber", soConfig.ContactPhoneNumber);
                        Global.getInstance("Scheduled").setSOConfigUtilities(soConfigs);
                        // The interval is read back from the Global instance, not from soConfig,
                        // right after the values were passed to it; it sets when the next tick
                        // fires.
                        ScheduledTimer.Interval = Global.getInstance("Scheduled").srv_ScheduledMsTimeDelay;

                        // The OUT log reports the tick number plus one and the interval just set,
                        // so the reader can see when the next tick is due.
                        Global.getInstance("Scheduled").Log("ScheduledPROCESS", "OUT", "TODAY IS NOT A BUSINESS DAY - NEXT TICK = " + (ScheduledTimerTick + 1) + " IN " + ScheduledTimer.Interval + " ms", DateTime.Now);
                        ScheduledTimer.Enabled = true;
                    }
                    else
                    {
                        // Without usable configuration, the fallback defaultScheduledTimerDelay
                        // sets when the next attempt is made.
                        ScheduledTimer.Interval = Global.getInstance("Scheduled").defaultScheduledTimerDelay;
                        Global.getInstance("Scheduled").Log("ScheduledPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service " + " NEXT TICK = " + (ScheduledTimerTick + 1) + " IN " + ScheduledTimer.Interval + " ms", DateTime.Now);
                        ScheduledTimer.Enabled = true;
                    }
                }
                else
                {
                    // stopProcessingSchedule holds the reason a setup step failed, and
                    // hasException marks that a failure happened. Both are read once after the
                    // processing region, where the reason is logged and the interval drops to the
                    // default delay.
                    string stopProcessingSchedule = "";
                    bool hasException = false;
                    ScheduledTimer.Enabled = false;
                    ScheduledTimerTick++;
                    Global.getInstance("Scheduled").Log("ScheduledPROCESS", "IN", "CURRENT Scheduled TICK = " + ScheduledTimerTick, DateTime.Now);
                    // The business-day branch repeats the configuration refresh of the other
                    // branch before doing any payment work, so every tick runs on freshly read
                    // values.
                    SOExec_Config soConfig = Global.getInstance("Scheduled").getSOConfig();
                    if (soConfig != null && (soConfig.srv_ScheduledMsTimeDelay != 0))
                    {
                        Dictionary<string, Object> soConfigs = new Dictionary<string, object>();
                        soConfigs.Add("srv_RTMsTimeDelay", soConfig.srv_RTMsTimeDelay);
                        soConfigs.Add("srv_EOWMsTimeDelay", soConfig.srv_EOWMsTimeDelay);
                        soConfigs.Add("srv_EOBDMsTimeDelay", soConfig.srv_EOBDMsTimeDelay);
                        soConfigs.Add("srv_RecMsTimeDelay", soConfig.srv_RecMsTimeDelay);
                        soConfigs.Add("srv_ScheduledMsTimeDelay", soConfig.srv_ScheduledMsTimeDelay);
                        soConfigs.Add("srv_autoSwitch", soConfig.srv_autoSwitch);
                        soConfigs.Add("EOWTime", soConfig.EOWTime);
                        soConfigs.Add("EOBDTime", soConfig.EOBDTime);
                        soConfigs.Add("ScheduledTime", soConfig.ScheduledTime);
                        soConfigs.Add("EOWDay", soConfig.EOWDay);
                        soConfigs.Add("ExtTrsfTime", soConfig.ExtTrsfTime);
                        soConfigs.Add("srv_minutesToNotifyMaintenance", soConfig.srv_minutesToNotifyMaintenance);
                        soConfigs.Add("ContactPhoneNumber", soConfig.ContactPhoneNumber);
                        Global.getInstance("Scheduled").setSOConfigUtilities(soConfigs);
                        // This interval is kept unless a setup step fails later in the tick, in
                        // which case it is replaced by defaultScheduledTimerDelay.
                        ScheduledTimer.Interval = Global.getInstance("Scheduled").srv_ScheduledMsTimeDelay;
                        // checkSrvMaintenanceAndProcess gates all payment work. When it returns
                        // false, the tick only logs isProcessON = False and keeps the scheduled
                        // interval.
                        bool checkOut = Global.getInstance("Scheduled").checkSrvMaintenanceAndProcess();
                        if (checkOut)
                        {
                            #region Process

                            // Work runs only while the current hour equals ScheduledTime read as
                            // an integer. For example, "9" matches 09:00 to 09:59. A value that is
                            // not numeric makes int.Parse throw, and the outer catch then applies
                            // the default delay.
                            if (DateTime.Now.Hour == int.Parse(Global.getInstance("Scheduled").ScheduledTime))
                            {
                                // The system configuration must exist and name at least one mobile
                                // number. emailsToAlert is copied along with it because the
                                // summary mail at the end of the run is sent to those addresses.
                                SysConfig sysConfig = Global.getInstance("Scheduled").getSysConfig();
                                if (sysConfig != null && !String.IsNullOrEmpty(sysConfig.mobileNbrsToAlert))
                                {
                                    Dictionary<string, Object> sysConfigs = new Dictionary<string, object>();
                                    sysConfigs.Add("mobileNbrsToAlert", sysConfig.mobileNbrsToAlert);
                                    sysConfigs.Add("emailsToAlert", sysConfig.emailsToAlert);
                                    Global.getInstance("Scheduled").setSysConfigUtilities(sysConfigs);
                                    // The SMS settings are required, and the sender must not be
                                    // empty. The four values are passed on to
                                    // setSMSConfigUtilities unchanged.
                                    SMSConfig smsConfig = Global.getInstance("Scheduled").getSMSConfig();
                                    if (smsConfig != null && !String.IsNullOrEmpty(smsConfig.SMSSender))
                                    {
                                        Dictionary<string, string> smsConfigs = new Dictionary<string, string>();
                                        smsConfigs.Add("SMSSender", smsConfig.SMSSender);
                                        smsConfigs.Add("SMSSenderID", smsConfig.SMSSenderID);
                                        smsConfigs.Add("SMSUsername", smsConfig.SMSUsername);
                                        smsConfigs.Add("SMSPassword", smsConfig.SMSPassword);
                                        Global.getInstance("Scheduled").setSMSConfigUtilities(smsConfigs);
                                        // An empty or null account list stops the tick with a
                                        // logged reason. The account chosen below provides the
                                        // number that beneficiary IBANs are later compared with.
                                        List<SysAccount> sysAccounts = Global.getInstance("Scheduled").getSysAccounts();
                                        if (sysAccounts != null && sysAccounts.Count != 0)
                                        {
                                            Dictionary<string, string> accounts = new Dictionary<string, string>();
                                            // Find returns null when no account description
                                            // contains "IXRIRIO". Reading .AccountNo then throws,
                                            // and the catch handles it.
                                            accounts.Add("IXRIRIOAccountNo", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).AccountNo);
                                            // The same search runs a second time for the
                                            // description. Both calls return the first account
                                            // whose upper-cased description contains "IXRIRIO", so
                                            // the two values come from one account.
                                            accounts.Add("IXRIRIODescription", sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).Description);
                                            // setAccounts stores the account number. It is read
                                            // back as IXRIRIOAccountNo and decrypted during
                                            // payment routing.
                                            Global.getInstance("Scheduled").setAccounts(accounts);
                                            // isServiceOnProduction returns a string, and "error"
                                            // is its failure value. Any other value goes through
                                            // bool.Parse, which accepts only "True" or "False" in
                                            // any letter case and throws on anything else.
                                            string isProduction = Global.getInstance("Scheduled").isServiceOnProduction();
                                            if (!String.IsNullOrEmpty(isProduction) && (!isProduction.Equals("error")))
                                            {
                                                Dictionary<string, Object> ScheduledServiceOptions = new Dictionary<string, Object>();
                                                ScheduledServiceOptions.Add("isProduction", bool.Parse(isProduction));
                                                Global.getInstance("Scheduled").setServiceUtilities(ScheduledServiceOptions);
                                                // Each setting must exist twice, once with
                                                // isProduction false and once with it true. A
                                                // missing entry makes Find return null, and reading
                                                // utilityValue then throws into the outer catch, so
                                                // the tick stops there.
                                                List<Utility> appUtilities = Global.getInstance("Scheduled").getAppUtilities();
                                                if (appUtilities != null && appUtilities.Count != 0)
                                                {
                                                    Dictionary<string, string> utilities = new Dictionary<string, string>();
                                                    // The API address is stored under a key ending in
                                                    // URI although the lookup key ends in URL, so code
                                                    // reading the dictionary must use the stored names.
                                                    utilities.Add("astroBankApiURI", appUtilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_astroBankApiURI", appUtilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction).utilityValue);
                                                    utilities.Add("client_id", appUtilities.Find(u => u.utilityKey.Equals("client_id") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_client_id", appUtilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction).utilityValue);
                                                    utilities.Add("client_secret", appUtilities.Find(u => u.utilityKey.Equals("client_secret") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_client_secret", appUtilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction).utilityValue);
                                                    utilities.Add("grant_type", appUtilities.Find(u => u.utilityKey.Equals("grant_type") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_grant_type", appUtilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction).utilityValue);
                                                    utilities.Add("scope", appUtilities.Find(u => u.utilityKey.Equals("scope") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_scope", appUtilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction).utilityValue);
                                                    utilities.Add("username", appUtilities.Find(u => u.utilityKey.Equals("username") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_username", appUtilities.Find(u => u.utilityKey.Equals("username") && u.isProduction).utilityValue);
                                                    utilities.Add("password", appUtilities.Find(u => u.utilityKey.Equals("password") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_password", appUtilities.Find(u => u.utilityKey.Equals("password") && u.isProduction).utilityValue);
                                                    utilities.Add("POSTToken", appUtilities.Find(u => u.utilityKey.Equals("POSTToken") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_POSTToken", appUtilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction).utilityValue);
                                                    utilities.Add("POSTInitiatePayment", appUtilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_POSTInitiatePayment", appUtilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction).utilityValue);
                                                    utilities.Add("POSTSubmitPayment", appUtilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_POSTSubmitPayment", appUtilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction).utilityValue);
                                                    utilities.Add("GETPayment", appUtilities.Find(u => u.utilityKey.Equals("GETPayment") && !u.isProduction).utilityValue);
                                                    utilities.Add("PRODUCTION_GETPayment", appUtilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction).utilityValue);
                                                    // The stored keys pair each test value with a
                                                    // PRODUCTION_ copy. The isProduction flag set just
                                                    // above decides which one applies.
                                                    Global.getInstance("Scheduled").setUtilities(utilities);
                                                    // When tracing is on, the member-variable dump logs
                                                    // every setting loaded so far in this tick.
                                                    if (Global.getInstance("Scheduled").isTrace) Global.getInstance("Scheduled").Log("ScheduledPROCESS", "Class member variables", Global.getInstance("Scheduled").getMemberVariables(), DateTime.Now);
                                                    // This list is changed in place below, by RemoveAll
                                                    // and Add. A separate copy is taken first so the
                                                    // original rows can still be matched later.
                                                    List<SOPaymentRecord> dbMerchantPaymentRecorsToExec = Global.getInstance("Scheduled").getMerchantPaymentsHistory("Scheduled");
                                                    // Only WALLETTOVELTAVEL records are pre-grouped
                                                    // here. They are split per card type and transaction
                                                    // date so that each sub-group's PhiloDiscount is
                                                    // applied to its own total.
                                                    List<SOPaymentRecord> realMerchantPaymentRecorsToExec = (from s in dbMerchantPaymentRecorsToExec
                                                                                                             where s.TranType.ToUpper().Equals("WALLETTOVELTAVEL")
                                                                                                             group s by new
                                                                                                             {
                                            // The first key fields are PhiloCardType and TrxDate.
                                            // Rows that agree on every key field are merged into
                                            // one record. TranType is upper-cased before the where
                                            // test, so a row with a null TranType throws.
                                            s.PhiloCardType,
                                                                                                             s.TrxDate,
                                                                                                             s.BeneficiaryAccount,
                                                                                                             s.BeneficiaryBank,
                                                                                                             s.BeneficiaryName,
                                                                                                             s.ChargingOption,
                                                                                                             s.Currency,
                                                                                                             s.Country,
                                                                                                             s.DebitAccountNumber,
                                                                                                             s.PurposeOfPaymentCode,
                                                                                                             s.ExecutionDateOfPayment,
                                                                                                             s.MerchantID,
                                                                                                             s.SOID,
                                                                                                             s.LastSOExecutionDate,
                                                                                                             s.SOMinAmount_LimitDays,
                                                                                                             s.isStaticCommission
                                                                                                             } into g
                                                                                                             select new SOPaymentRecord()
                                                                                                             {
                                                                                                                 // Descriptive fields are copied from the group's
                                                                                                                 // first row. Amount is the decimal sum of the parsed
                                                                                                                 // row amounts, which uses the current culture's
                                                                                                                 // number format. The unique number is MerchantID
                                                                                                                 // followed by the time as HHmmssfff: merchant 42 at
                                                                                                                 // 13:05:07.123 gives "42130507123". Commission is
                                                                                                                 // the total minus that total scaled by (1 -
                                                                                                                 // PhiloDiscount / 100) and rounded to two places
                                                                                                                 // with Math.Round.
                                                                                                                 SOID = (g.First()).SOID,
                                                                                                                 PhiloCardType=(g.First()).PhiloCardType,
                                                                                                                 TrxDate=(g.First()).TrxDate,
                                                                                                                 MerchantID=(g.First()).MerchantID,
                                                                                                                 DebitAccountNumber = (g.First()).DebitAccountNumber,
                                                                                                                 BeneficiaryAccount = (g.First()).BeneficiaryAccount,
                                                                                                                 BeneficiaryName = (g.First()).BeneficiaryName,
                                                                                                                 BeneficiaryBank = (g.First()).BeneficiaryBank,
                                                                                                                 Country = (g.First()).Country,
                                                                                                                 Currency = (g.First()).Currency,
                                                                                                                 ChargingOption = (g.First()).ChargingOption,
                                                                                                                 PurposeOfPaymentCode = (g.First()).PurposeOfPaymentCode,
                                                                                                                 ExecutionDateOfPayment = (g.First()).ExecutionDateOfPayment,
                                                                                                                 isStaticCommission = (g.First()).isStaticCommission,
                                                                                                                 Amount = (g.Sum(p => decimal.Parse(p.Amount))).ToString(),
                                                                                                                 Tips = 0,
                                                                                                                 TransactionUniqueNumber = (g.First()).MerchantID + DateTime.Now.ToString("HHmmssfff"),
                                                                                                                 BankBIC = (g.First()).BankBIC,
                                                                                                                 BankName = (g.First()).BankName,
                                                                                                                 ReceiverPhone = (g.First()).ReceiverPhone,
                                                                                                                 Commission = (g.Sum(p => decimal.Parse(p.Amount)) - (Math.Round(g.Sum(p => decimal.Parse(p.Amount)) * (1 - ((g.First()).PhiloDiscount / 100)), 2))),
                                                                                                                 isWalletSO = (g.First()).isWalletSO,
                                                                                                                 LastSOExecutionDate=(g.First()).LastSOExecutionDate,
                                                                                                                 SOMinAmount_LimitDays=(g.First()).SOMinAmount_LimitDays,
                                                                                                                 SOType="SCHEDULED"
                                                                                                             }
                                                                                 ).ToList();

                                                    // This second grouping drops PhiloCardType and
                                                    // TrxDate. The card-type and date sub-groups of one
                                                    // order collapse back into a single record, and
                                                    // their commissions are summed. FirstOrDefault keeps
                                                    // only the first resulting group, so any further
                                                    // groups are not added back below.
                                                    SOPaymentRecord ixriRioPayment = (from s in realMerchantPaymentRecorsToExec
                                                                                    group s by new
                                                                                    {
                                                                                        // This key list matches the first grouping minus
                                                                                        // card type and date, and the final grouping further
                                                                                        // down uses the same fields.
                                                                                        s.BeneficiaryAccount,
                                                                                        s.BeneficiaryBank,
                                                                                        s.BeneficiaryName,
                                                                                        s.ChargingOption,
                                                                                        s.Currency,
                                                                                        s.Country,
                                                                                        s.DebitAccountNumber,
                                                                                        s.PurposeOfPaymentCode,
                                                                                        s.ExecutionDateOfPayment,
                                                                                        s.MerchantID,
                                                                                        s.SOID,
                                                                                        s.LastSOExecutionDate,
                                                                                        s.SOMinAmount_LimitDays,
                                                                                        s.isStaticCommission
                                                                                    } into g
                                                                                    select new SOPaymentRecord()
                                                                                    {
                                                                                        // Tips is set to 0 here, so in the final grouping
                                                                                        // this record's Amount is not reduced by tips.
                                                                                        // Commission already holds an amount rather than a
                                                                                        // rate, which is why the isStaticCommission path in
                                                                                        // the final grouping is the one that sums it
                                                                                        // unchanged.
                                                                                        SOID = (g.First()).SOID,
                                                                                        MerchantID = (g.First()).MerchantID,
                                                                                        DebitAccountNumber = (g.First()).DebitAccountNumber,
                                                                                        BeneficiaryAccount = (g.First()).BeneficiaryAccount,
                                                                                        BeneficiaryName = (g.First()).BeneficiaryName,
                                                                                        BeneficiaryBank = (g.First()).BeneficiaryBank,
                                                                                        Country = (g.First()).Country,
                                                                                        Currency = (g.First()).Currency,
                                                                                        ChargingOption = (g.First()).ChargingOption,
                                                                                        PurposeOfPaymentCode = (g.First()).PurposeOfPaymentCode,
                                                                                        ExecutionDateOfPayment = (g.First()).ExecutionDateOfPayment,
                                                                                        isStaticCommission = (g.First()).isStaticCommission,
                                                                                        Amount = (g.Sum(p => decimal.Parse(p.Amount))).ToString(),
                                                                                        Tips = 0,
                                                                                        TransactionUniqueNumber = (g.First()).MerchantID + DateTime.Now.ToString("HHmmssfff"),
                                                                                        BankBIC = (g.First()).BankBIC,
                                                                                        BankName = (g.First()).BankName,
                                                                                        ReceiverPhone = (g.First()).ReceiverPhone,
                                                                                        Commission = (g.Sum(p => p.Commission)),
                                                                                        isWalletSO = (g.First()).isWalletSO,
                                                                                        LastSOExecutionDate=(g.First()).LastSOExecutionDate,
                                                                                        SOMinAmount_LimitDays=(g.First()).SOMinAmount_LimitDays,
                                                                                        SOType="SCHEDULED"
                                                                                    }
                                                                                     ).FirstOrDefault();

                                                    // The copy is taken before RemoveAll. It still holds
                                                    // the original WALLETTOVELTAVEL rows, which the loop
                                                    // below needs in order to collect the transaction
                                                    // numbers for each order.
                                                    List<SOPaymentRecord> allRealEntries = new List<SOPaymentRecord>(dbMerchantPaymentRecorsToExec);
                                                    // The raw WALLETTOVELTAVEL rows are replaced by the
                                                    // single aggregated record. Without this they would
                                                    // be counted twice in the grouping below.
                                                    dbMerchantPaymentRecorsToExec.RemoveAll(p => p.TranType.ToUpper().Equals("WALLETTOVELTAVEL"));
                                                    // A null result means no WALLETTOVELTAVEL rows
                                                    // existed, and the list then holds only the other
                                                    // transaction types.
                                                    if (ixriRioPayment != null) dbMerchantPaymentRecorsToExec.Add(ixriRioPayment);
                                                    // An empty list after the swap is not an error.
                                                    // hasException stays false, a warning is logged, and
                                                    // the normal scheduled interval is kept.
                                                    if (dbMerchantPaymentRecorsToExec != null && dbMerchantPaymentRecorsToExec.Count != 0)
                                                    {
                                                        // Commission totals per merchant so far, keyed by
                                                        // MerchantID as a string. They are read only for
                                                        // non-static commissions with a nonzero
                                                        // CommissionLimit, to decide whether the merchant
                                                        // has passed that limit.
                                                        Dictionary<string, decimal> commissionCumulations = Global.getInstance("Scheduled").getMerchantCommissionCumulation();
                                                        if (commissionCumulations != null && commissionCumulations.Count != 0)
                                                        {
                                                            // This grouping makes one order per merchant, SO and
                                                            // beneficiary. Amount is the net of tips, and Tips
                                                            // is carried separately so it can be added back to
                                                            // the paid total.
                                                            // The group's index keeps apart the unique numbers of
                                                            // groups built in the same millisecond.
                                                            int groupIndex = 0;
                                                            // Each group in this final grouping becomes one
                                                            // payment order. Amount sums each row's parsed
                                                            // amount minus its tips. For example, rows of 60
                                                            // with tips 5 and 40 with tips 0 give Amount "95"
                                                            // and Tips 5.
                                                            List<SOPaymentRecord> groupedRecords = (from pr in dbMerchantPaymentRecorsToExec
                                                                                                    group pr by new
                                                                                                    {
                                                                                                        pr.BeneficiaryAccount,
                                                                                                        pr.BeneficiaryBank,
                                                                                                        pr.BeneficiaryName,
                                                                                                        pr.ChargingOption,
                                                                                                        pr.Currency,
                                                                                                        pr.Country,
                                                                                                        pr.DebitAccountNumber,
                                                                                                        pr.PurposeOfPaymentCode,
                                                                                                        pr.ExecutionDateOfPayment,
                                                                                                        pr.MerchantID,
                                                                                                        pr.SOID,
                                                                                                        pr.LastSOExecutionDate,
                                                                                                        pr.SOMinAmount_LimitDays,
                                                                                                        pr.isStaticCommission
                                                                                                    } into g
                                                                                                    select new SOPaymentRecord()
                                                                                                    {
                                                                                                        // groupIndex++ runs once per group while ToList
                                                                                                        // evaluates the query, so suffixes go 0, 1, 2 in
                                                                                                        // group order. For example, "42130507123" becomes
                                                                                                        // "421305071230". The numbers stay distinct even
                                                                                                        // when several groups get the same millisecond.
                                                                                                        SOID = (g.First()).SOID,
                                                                                                        MerchantID = (g.First()).MerchantID,
                                                                                                        DebitAccountNumber = (g.First()).DebitAccountNumber,
                                                                                                        BeneficiaryAccount = (g.First()).BeneficiaryAccount,
                                                                                                        BeneficiaryName = (g.First()).BeneficiaryName,
                                                                                                        BeneficiaryBank = (g.First()).BeneficiaryBank,
                                                                                                        Country = (g.First()).Country,
                                                                                                        Currency = (g.First()).Currency,
                                                                                                        ChargingOption = (g.First()).ChargingOption,
                                                                                                        PurposeOfPaymentCode = (g.First()).PurposeOfPaymentCode,
                                                                                                        ExecutionDateOfPayment = (g.First()).ExecutionDateOfPayment,
                                                                                                        isStaticCommission = (g.First()).isStaticCommission,
                                                                                                        Amount = (g.Sum(p => decimal.Parse(p.Amount) - p.Tips)).ToString(),
                                                                                                        Tips = (g.Sum(p => p.Tips)),
                                                                                                        TransactionUniqueNumber = (g.First()).MerchantID + DateTime.Now.ToString("HHmmssfff") + groupIndex++,
                                                                                                        BankBIC = (g.First()).BankBIC,
                                                                                                        BankName = (g.First()).BankName,
                                                                                                        ReceiverPhone = (g.First()).ReceiverPhone,
                                                                                                        Commission = (g.First()).isStaticCommission ? (g.Sum(p => p.Commission)) :
                                                                                                                (g.Sum(p => (Math.Ceiling((decimal.Parse(p.Amount) - p.Tips) * ((p.CommissionLimit!=0 ?
                                                                                                                  (commissionCumulations[p.MerchantID.ToString()]>p.CommissionLimit? 0 : p.Commission) : p.Commission) / 100) * 100) / 100)
                                                                                                                )),
                                                                                                        isWalletSO = (g.First()).isWalletSO,
                                                                                                        LastSOExecutionDate=(g.First()).LastSOExecutionDate,
                                                                                                        SOMinAmount_LimitDays=(g.First()).SOMinAmount_LimitDays,
                                                                                                        SOType="SCHEDULED"
                                                                                                    }
                                                                                 ).ToList();

                                                            // The minimum payout per merchant, keyed by
                                                            // MerchantID as a string. An empty or null result
                                                            // stops the tick with a logged reason, and the
                                                            // default delay is used.
                                                            Dictionary<string, decimal> SOMinAmounts = Global.getInstance("Scheduled").getSOMinAmounts();
                                                            if (SOMinAmounts != null && SOMinAmounts.Count != 0)
                                                            {
                                                                // A group is kept when its payable total, Amount
                                                                // minus Commission plus Tips, reaches the merchant's
                                                                // minimum, or when LastSOExecutionDate plus
                                                                // SOMinAmount_LimitDays is already past. For
                                                                // example, 95 - 1.43 + 5 = 98.57 misses a minimum of
                                                                // 100. It still goes out if the last SO was ten days
                                                                // ago and the limit is seven days. A merchant
                                                                // missing from SOMinAmounts throws into the outer
                                                                // catch.
                                                                groupedRecords= groupedRecords.Where(r => (((decimal.Parse(r.Amount)-r.Commission+r.Tips) >= SOMinAmounts[r.MerchantID.ToString()] || r.LastSOExecutionDate.AddDays(r.SOMinAmount_LimitDays)<= DateTime.Now))).ToList();
                                                                if (!hasException)
                                                                {
                                                                    // Only the count is read below: with no order left
                                                                    // after the filter, the run is not reported as executed.
                                                                    decimal totalOfAmounts = groupedRecords.Select(r => decimal.Parse(r.Amount) - r.Commission + r.Tips).Sum();
                                                                    // totalNbrOfRecords is the group count after
                                                                    // filtering, and it sets the starting value of
                                                                    // isSuccessful.
                                                                    int totalNbrOfRecords = groupedRecords.Count;
                                                                    StandingOrder standingOrder = null;
                                                                    bool hasAnyError = false;
                                                                    string error = "";
                                                                    string success = "";
                                                                    // isSuccessful starts true only when at least one
                                                                    // order is left. Any failed, thrown or waiting group
                                                                    // sets it to false, which decides which report is
                                                                    // sent at the end.
                                                                    bool isSuccessful = totalNbrOfRecords != 0;
                                                                    // These four counters feed the summary text: orders
                                                                    // waiting for the transfer window, orders paid but
                                                                    // not stored, failed payments, and completed orders.
                                                                    // A group that throws is logged and notified but is
                                                                    // not added to any counter.
                                                                    int PendingExternalTransferCount = 0;
                                                                    int DBFailureCount = 0;
                                                                    int SOSuccessCount = 0;
                                                                    int APIFailureCount = 0;
                                                                    // Each group is handled on its own. The per-group
                                                                    // try lets a failure in one order be reported while
                                                                    // the loop goes on to the next order.
                                                                    for (int i = 0; i < groupedRecords.Count; i++)
                                                                    {
                                                                        #region Logic
                                                                        // The per-order state is cleared at the start of
                                                                        // each pass, so the previous order's response,
                                                                        // message or StandingOrder cannot leak into the log
                                                                        // and notification of this one.
                                                                        standingOrder = null;
                                                                        hasAnyError = false;
                                                                        error = "";
                                                                        success = "";
                                                                        try
                                                                        {
                                                                        // Orders go to a wallet when BankName contains the
                                                                        // checked marker, and such orders are paid at any
                                                                        // time. Other banks are paid only up to the
                                                                        // ExtTrsfTime hour and on a business day. For
                                                                        // example, with "14" a run at 14:59 passes but one
                                                                        // at 15:00 waits. A null BankName throws and goes to
                                                                        // the per-group catch.
                                                                        bool checkWalletsEntries = ((groupedRecords[i].BankName.ToUpper().Contains("ASTRO")));
                                                                        bool checkBankEntries = (!groupedRecords[i].BankName.ToUpper().Contains("ASTRO"));
                                                                        bool checkTimeBankEntries = (DateTime.Now.Hour <= int.Parse(Global.getInstance("Scheduled").ExtTrsfTime));
                                                                        // The business day is checked again for each order
                                                                        // because the clock is read anew for every group in
                                                                        // the loop.
                                                                        bool checkBusinessDayEntries = Global.getInstance("Scheduled").IsBusinessDay(DateTime.Now);
                                                                        // A bank order outside the window is neither paid
                                                                        // nor failed. It is counted as pending, and it stays
                                                                        // in the payment history for a later tick to pick
                                                                        // up.
                                                                        if (checkWalletsEntries || (checkBankEntries && checkTimeBankEntries && checkBusinessDayEntries))
                                                                        {
                                                                            #region GetUniqueRecords
                                                                            // The delegate captures the loop variable i. FindAll
                                                                            // uses it straight away in the same pass, so it
                                                                            // always compares against the current group.
                                                                            Predicate<SOPaymentRecord> predicate = delegate (SOPaymentRecord p)
                                                                            {
                                                                                return p.MerchantID == groupedRecords[i].MerchantID && p.SOID == groupedRecords[i].SOID && (p.BeneficiaryAccount.ToLower().Trim().Equals(groupedRecords[i].BeneficiaryAccount.ToLower().Trim())) && p.ExecutionDateOfPayment == groupedRecords[i].ExecutionDateOfPayment;
                                                                            };
                                                                            // The transaction numbers are matched against the
                                                                            // pre-aggregation copy, so they point to the
                                                                            // original rows. The match is on merchant, SO, a
                                                                            // trimmed, case-insensitive IBAN and the execution date.
                                                                            List<SOPaymentRecord> uniqueRecords = allRealEntries.FindAll(predicate);

                                                                            // The matched rows' unique numbers are joined with
                                                                            // commas, and the trailing comma is then trimmed.
                                                                            // For example, rows A1, A2 and A3 give "A1,A2,A3",
                                                                            // and no matching rows give "".
                                                                            string uniqueTransIDs = "";
                                                                            foreach (SOPaymentRecord sp in uniqueRecords)
                                                                            {
                                                                                uniqueTransIDs += sp.TransactionUniqueNumber + ",";
                                                                            }
                                                                            // MapToTrans is stored on the order before payment
                                                                            // so that initiatePayment receives the list of
                                                                            // original transactions with the group.
                                                                            groupedRecords[i].MapToTrans = uniqueTransIDs.TrimEnd(',');

                                                                            #endregion
                                                                            string performedResponse = "";
                                                                            // Wallet SOs are not paid on this scheduled path.
                                                                            // The fixed reply fails the success test below, so
                                                                            // the order is counted as an API failure and a
                                                                            // notification is sent.
                                                                            if (groupedRecords[i].isWalletSO)
                                                                            {
                                                                                performedResponse = "Feature not available for scheduled SOs";
                                                                            }
                                                                            else
                                                                            {
                                                                                // IXRIRIOAccountNo was stored by setAccounts earlier
                                                                                // in this tick. The decrypted value is used only for
                                                                                // the last-ten-characters comparison that follows.
                                                                                string ixriRioAccountNo = encDec.AesDecryptString(Global.getInstance("Scheduled").IXRIRIOAccountNo, "");
                                                                                // The last 10 characters of the decrypted IXRIRIO
                                                                                // account are compared with those of the
                                                                                // beneficiary. A match means a wallet IBAN that was
                                                                                // not flagged as a wallet SO, and it is refused.
                                                                                // Substring throws if either value is shorter than
                                                                                // 10 characters.
                                                                                if (!(ixriRioAccountNo.Substring(ixriRioAccountNo.Length - 10)).Equals(groupedRecords[i].BeneficiaryAccount.Substring(groupedRecords[i].BeneficiaryAccount.Length - 10)))
                                                                                {
                                                                                    // initiatePayment returns a status string and does
                                                                                    // not throw for a refused payment. The text of that
                                                                                    // string alone decides the outcome below.
                                                                                    performedResponse = Global.getInstance("Scheduled").initiatePayment(groupedRecords[i], "Scheduled");
                                                                                }
                                                                                else
                                                                                {
                                                                                    Global.getInstance("Scheduled").Log("ScheduledPROCESS", "ERROR", "WALLET IBAN AND NOT CHECKED AS WALLET SO", DateTime.Now);
                                                                                    performedResponse = "ERROR";
                                                                                }
                                                                            }

                                                                            // There are two success forms: a reply containing
                                                                            // the completion phrase, or a reply exactly equal to
                                                                            // "SUCCESS" in any letter case. Only the completion
                                                                            // phrase leads to storing the order and reconciling
                                                                            // its transactions.
                                                                            if (performedResponse.Contains("Payment Initiation And Submission Completed") || performedResponse.ToUpper().Equals("SUCCESS"))
                                                                            {
                                                                                // isReconciled and lastSOUpdated start at "true", so
                                                                                // the success message reads true when the steps that
                                                                                // would set them were skipped. isPushed starts empty
                                                                                // and stays empty on the "SUCCESS" path.
                                                                                string isPushed = "";
                                                                                string isReconciled = "true";
                                                                                string lastSOUpdated = "true";
                                                                                if (performedResponse.Contains("Payment Initiation And Submission Completed"))
                                                                                {
                                                                                    standingOrder = new StandingOrder();
                                                                                    standingOrder.IBAN = groupedRecords[i].BeneficiaryAccount;
                                                                                    standingOrder.MerchantID = groupedRecords[i].MerchantID;
                                                                                    standingOrder.MerchantSOID = groupedRecords[i].SOID;
                                                                                    standingOrder.SOType = "Scheduled";
                                                                                    standingOrder.XLSFilePath = "";
                                                                                    // TotalAmount is the amount paid out, net amount
                                                                                    // minus commission plus tips. For example, 95 - 1.43
                                                                                    // + 5 = 98.57. TotalCommission keeps the commission
                                                                                    // separately.
                                                                                    standingOrder.TotalAmount = decimal.Parse(groupedRecords[i].Amount) - groupedRecords[i].Commission + groupedRecords[i].Tips;
                                                                                    standingOrder.MapToTrans = uniqueTransIDs.TrimEnd(',');
                                                                                    standingOrder.TotalCommission = groupedRecords[i].Commission;
                                                                                    // TotalNbrOfRecords counts the original transaction
                                                                                    // rows behind the order, not the aggregated records.
                                                                                    standingOrder.TotalNbrOfRecords = uniqueRecords != null ? uniqueRecords.Count : 0;
                                                                                    standingOrder.SOUniqueNumber = groupedRecords[i].TransactionUniqueNumber;
                                                                                    // The last-SO date is only updated after the order
                                                                                    // is stored. If it or the reconciliation status
                                                                                    // fails, a warning is logged but the order still
                                                                                    // counts as executed.
                                                                                    isPushed = Global.getInstance("Scheduled").pushStandingOrder(standingOrder);
                                                                                    // Passing 1 marks every transaction listed in
                                                                                    // uniqueTransIDs as reconciled in a single call. The
                                                                                    // payment has gone out, so this runs whether or not
                                                                                    // the order was stored.
                                                                                    isReconciled = Global.getInstance("Scheduled").updateTransactionReconciliationStatus(uniqueTransIDs.TrimEnd(','), 1);
                                                                                    if (String.IsNullOrEmpty(isReconciled) || isReconciled.Trim().ToLower().Equals("false") || isReconciled.Trim().ToLower().Equals("error"))
                                                                                    {
                                                                                        Global.getInstance("Scheduled").Log("ScheduledPROCESS", "WARNING", "Failed to update isReconciled " + " for transaction transimids : " + uniqueTransIDs.TrimEnd(',') + ". Check Why Could not update", DateTime.Now);
                                                                                    }
                                                                                    // Only an exact "true", ignoring case and
                                                                                    // surrounding spaces, counts as stored. An empty
                                                                                    // isPushed never matches, and the same test is used
                                                                                    // again in the success check just below.
                                                                                    if (isPushed.Trim().ToLower().Equals("true"))
                                                                                    {
                                                                                        lastSOUpdated = Global.getInstance("Scheduled").updateMerchantLastSODate(standingOrder.MerchantID);
                                                                                        if (String.IsNullOrEmpty(lastSOUpdated) || lastSOUpdated.Trim().ToLower().Equals("false") || lastSOUpdated.Trim().ToLower().Equals("error"))
                                                                                        {
                                                                                            Global.getInstance("Scheduled").Log("ScheduledPROCESS", "WARNING", "Failed to update lastSODate " + " for merchant id : " + standingOrder.MerchantID + ". Check Why Could not update", DateTime.Now);
                                                                                        }
                                                                                    }
                                                                                }
                                                                                // Success needs either a stored order after the
                                                                                // completion phrase, or the plain "SUCCESS" reply. A
                                                                                // payment that completed but whose order was not
                                                                                // stored counts as a database failure, and its
                                                                                // message begins "SO Not Added but".
                                                                                if ((isPushed.Trim().ToLower().Equals("true") && performedResponse.Contains("Payment Initiation And Submission Completed")) || performedResponse.ToUpper().Equals("SUCCESS"))
                                                                                {
                                                                                    SOSuccessCount++;
                                                                                    success = "SO  generated and pushed to SO History. isReconciled :  " + isReconciled + " , lastSOUpdated : " + lastSOUpdated;
                                                                                }
                                                                                else
                                                                                {
                                                                                    isSuccessful = false;
                                                                                    hasAnyError = true;
                                                                                    // The payment reply is put into the error text so
                                                                                    // the notification shows what the payment side
                                                                                    // returned, even though the failure was in storing
                                                                                    // the order.
                                                                                    error = "SO Not Added but " + performedResponse;
                                                                                    DBFailureCount++;
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                // Any other reply, including the wallet-SO message
                                                                                // and the refused wallet IBAN, counts as a payment
                                                                                // failure, and the reply itself becomes the error
                                                                                // text.
                                                                                isSuccessful = false;
                                                                                hasAnyError = true;
                                                                                error = performedResponse;
                                                                                APIFailureCount++;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            isSuccessful = false;
                                                                            hasException = false;
                                                                            // The log gives the ExtTrsfTime hour so the operator
                                                                            // can see when inter-bank orders will next be
                                                                            // attempted.
                                                                            Global.getInstance("Scheduled").Log("ScheduledPROCESS", "WARNING", "Inter Bank Transfer - Waiting for hour  : " + Global.getInstance("Scheduled").ExtTrsfTime + " and/or weekdays", DateTime.Now);
                                                                            PendingExternalTransferCount++;
                                                                        }
                                                                        }
                                                                        catch (Exception groupException)
                                                                        {
                                                                            // A group that cannot be handled is reported like a
                                                                            // failed one, and the next group is still attempted.
                                                                            isSuccessful = false;
                                                                            hasAnyError = true;
                                                                            // The message begins with the MerchantID, so the
                                                                            // notification shows which merchant's order failed.
                                                                            error = "MerchantID " + groupedRecords[i].MerchantID + " : " + groupException.Message;
                                                                        }

                                                                        // Notification runs outside the per-group try. An
                                                                        // exception here, such as a null response being
                                                                        // read, ends the loop through the outer catch
                                                                        // instead of moving on to the next group.
                                                                        if (hasAnyError)
                                                                        {
                                                                            Global.getInstance("Scheduled").Log("ScheduledPROCESS", "ERROR", error, DateTime.Now);
                                                                            // A priority-1 notification for the standing-order
                                                                            // module is sent with the error text as its body,
                                                                            // one notification per failed order.
                                                                            ModuleNotification newNotification = new ModuleNotification();
                                                                            newNotification.subject = "Scheduled SO";
                                                                            newNotification.body = error;
                                                                            newNotification.date = DateTime.Now;
                                                                            newNotification.module_name = "Standing Order";
                                                                            newNotification.priority = 1;
                                                                            string notificationResponse = Global.getInstance("Scheduled").pushBOModuleNotification(newNotification);
                                                                            // A response of "false" or "error" means the
                                                                            // notification was not delivered, and the log
                                                                            // records whether it went out.
                                                                            if (notificationResponse.ToLower().Trim().Equals("false") || notificationResponse.ToLower().Equals("error"))
                                                                            {
                                                                                Global.getInstance("Scheduled").Log("ScheduledPROCESS", "ERROR", "For Loop -NOT NOTIFIED => " + error, DateTime.Now);
                                                                            }
                                                                            else
                                                                            {
                                                                                Global.getInstance("Scheduled").Log("ScheduledPROCESS", "ERROR", "For Loop -NOTIFIED => " + error, DateTime.Now);
                                                                            }

                                                                        }
                                                                        else
                                                                        {
                                                                            Global.getInstance("Scheduled").Log("ScheduledPROCESS", "SUCCESS", success, DateTime.Now);
                                                                        }
                                                                        #endregion
                                                                    }
                                                                    // The success mail goes out only if no record failed
                                                                    // or waited, and at least one was left to pay.
                                                                    // Otherwise a summary mail is sent when at least one
                                                                    // order succeeded, and the counts are just logged
                                                                    // when none did.
                                                                    if (isSuccessful)
                                                                    {
                                                                        // The all-clear mail goes to emailsToAlert from the
                                                                        // system configuration. It says nothing about
                                                                        // counts, since every order left after filtering
                                                                        // succeeded.
                                                                        Global.getInstance("Scheduled").SendNewMailReport(Global.getInstance("Scheduled").emailsToAlert, "Scheduled SO Executed", "Scheduled SO executed", "", "");
                                                                    }
                                                                    else
                                                                    {
                                                                        if (SOSuccessCount > 0)
                                                                        {
                                                                            // A partial run sends the four counters in a single
                                                                            // line. For example: "3 executed, 1 DBFailure, 0
                                                                            // APIFailure, 2 PendingTrsf".
                                                                            Global.getInstance("Scheduled").SendNewMailReport(Global.getInstance("Scheduled").emailsToAlert, "Scheduled SO executed", "Scheduled SO results : " + SOSuccessCount + " executed, "
                                                                            + DBFailureCount + " DBFailure, " + APIFailureCount + " APIFailure, " + PendingExternalTransferCount + " PendingTrsf", "", "");
                                                                        }
                                                                        else
                                                                        {
                                                                            // With no completed order, no mail is sent and the
                                                                            // same counts are only logged. This includes runs
                                                                            // where every order was pending or where nothing
                                                                            // passed the minimum-amount filter.
                                                                            Global.getInstance("Scheduled").Log("ScheduledProcess", "LOG ERRORS", "Scheduled SO  report : " + SOSuccessCount + " executed, " + DBFailureCount + " DBFailure, " + APIFailureCount + " APIFailure, " + PendingExternalTransferCount + " PendingTrsf", DateTime.Now);
                                                                        }
                                                                    }
                                                                }

                                                            }
                                                            else
                                                            {
                                                                // From here outward, each else records which setup
                                                                // step failed. The timer keeps ticking and the run
                                                                // is tried again after the default delay.
                                                                hasException = true;
                                                                stopProcessingSchedule = "Couldn't get SOMinAMounts";
                                                            }
                                                        }
                                                        else
                                                        {
                                                            hasException = true;
                                                            stopProcessingSchedule = "Couldn't get CommissionCumulation";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // An empty payment list is a normal result and keeps
                                                        // the scheduled interval instead of the default
                                                        // delay.
                                                        hasException = false;
                                                        Global.getInstance("Scheduled").Log("ScheduledPROCESS", "WARNING", "Merchant Transactions list empty or null", DateTime.Now);
                                                    }
                                                }
                                                else
                                                {
                                                    hasException = true;
                                                    stopProcessingSchedule = "Couldn't get utilities from DB";
                                                }
                                            }
                                            else
                                            {
                                                hasException = true;
                                                stopProcessingSchedule = "Couldn't check if service is on production from DB";
                                            }
                                        }
                                        else
                                        {
                                            hasException = true;
                                            stopProcessingSchedule = "Couldn't get sys accounts from DB";
                                        }
                                    }
                                    else
                                    {
                                        hasException = true;
                                        stopProcessingSchedule = "Couldn't get sms config from DB";
                                    }
                                }
                                else
                                {
                                    hasException = true;
                                    stopProcessingSchedule = "Couldn't get sys config from DB";
                                }
                            }
                            else
                            {
                                // Outside the scheduled hour the tick is not a failure. It logs
                                // the hour it is waiting for and keeps srv_ScheduledMsTimeDelay as
                                // the next interval.
                                hasException = false;
                                Global.getInstance("Scheduled").Log("ScheduledPROCESS", "WARNING", "Waiting for hour  : " + Global.getInstance("Scheduled").ScheduledTime, DateTime.Now);
                            }
                            #endregion Process

                            // A failed setup step writes its reason once and moves the next tick
                            // to defaultScheduledTimerDelay instead of the scheduled delay.
                            if (hasException)
                            {
                                Global.getInstance("Scheduled").Log("ScheduledPROCESS", "ERROR", stopProcessingSchedule, DateTime.Now);
                                ScheduledTimer.Interval = Global.getInstance("Scheduled").defaultScheduledTimerDelay;
                            }
                            else
                            {
                                hasException = false;
                            }
                        }
                        // isProcessON reports the maintenance check's result, and the next tick
                        // number and interval are logged with it.
                        Global.getInstance("Scheduled").Log("ScheduledPROCESS", "OUT", "isProcessON = " + checkOut.ToString() + " NEXT TICK = " + (ScheduledTimerTick + 1) + " IN " + ScheduledTimer.Interval + " ms", DateTime.Now);
                        ScheduledTimer.Enabled = true;
                    }
                    else
                    {
                        // Without usable SO configuration, even on a business day, the default
                        // delay applies and no maintenance check or payment work runs.
                        ScheduledTimer.Interval = Global.getInstance("Scheduled").defaultScheduledTimerDelay;
                        Global.getInstance("Scheduled").Log("ScheduledPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service " + " NEXT TICK = " + (ScheduledTimerTick + 1) + " IN " + ScheduledTimer.Interval + " ms", DateTime.Now);
                        ScheduledTimer.Enabled = true;
                    }
                }
                #endregion Process
            }
            catch (Exception ex)
            {
                // Any exception the per-group try does not catch ends here. The rest of the tick
                // is abandoned, its message is logged, and the next tick uses the default delay.
                ScheduledTimer.Interval = Global.getInstance("Scheduled").defaultScheduledTimerDelay;
                Global.getInstance("Scheduled").Log("ScheduledPROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                ScheduledTimer.Enabled = true;
            }
            finally
            {
                // The finally block re-enables the timer on every path, including when the catch
                // block itself throws, so no failure leaves the schedule stopped.
                ScheduledTimer.Enabled = true;
            }
        }
    }
}
