/*
 * Runs one reconciliation pass for standing-order payments each time a timer fires. It reloads
 * configuration from several sources into the shared Global object and reads the pending standing
 * orders. For each order it asks a payment API for the status and stores it; executed payments are
 * then reconciled and get a report that is customized per merchant and emailed. Cancelled or
 * failed orders are gathered into one alert sent after the loop. The timer is off while a pass
 * runs and on again at the end, with the configured delay after a clean pass and a default delay
 * after any error.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Script.Serialization;
using System.ServiceProcess;
using System.Timers;
using System.Net;
using elriDor.Model;
using System.Linq.Expressions;
using System.Web.Helpers;

namespace elriDor
{
    public partial class elriDor : ServiceBase
    {
        /// <summary>
        /// Elapsed handler for RecTimer; sender and e are not read. Each call increments
        /// RecTimerTick and walks a chain of guards in a fixed order: SO config, process switch,
        /// system config, SMS config, system accounts, production flag, utilities, then the pending
        /// orders. The first guard that fails records a message in strError and skips the rest of
        /// the tick. The chain is ordered so that every Global setter call happens before the later
        /// steps read Global's properties, such as the delay, the production flag and the endpoint
        /// URLs.
        /// </summary>
        public void RecWorkProcess(object sender, ElapsedEventArgs e)
        {
            // Everything, including the setup steps, is inside this try. An exception anywhere
            // outside the per-order and per-report handlers below ends the whole tick in the outer
            // catch, which resets the interval to the default delay.
            try

            {
                // bError and strError carry the outcome of the setup guards to the check after the
                // process block. Only those guards set bError to true; per-order problems are
                // logged on the spot and leave it false.
                bool bError = false;
                string strError = "";

                // Disabling the timer first stops it raising more Elapsed events while this pass
                // runs, so a slow pass does not overlap the next one. Every exit path turns it
                // back on, at the latest in the finally block.
                RecTimer.Enabled = false;
               
                // RecTimerTick only counts passes for the log lines. The OUT message reports
                // RecTimerTick + 1 as the next tick, e.g. tick 7 logs NEXT TICK = 8.
                RecTimerTick++;
                Global.getInstance().Log("RecPROCESS", "IN", "CURRENT Rec TICK = " + RecTimerTick, DateTime.Now);
                // A null SO config skips all work and schedules the next tick after
                // defaultRecTimerDelay, through the else branch near the end.
                SOExec_Config SOConfig = Global.getInstance().getSOConfig();
                if (SOConfig != null)
                {
                    // A delay of zero is treated like a missing config: nothing is stored in
                    // Global, the interval falls back to defaultRecTimerDelay and the same
                    // "Couldnt get so configuration" error is logged.
                    if (SOConfig.srv_RecMsTimeDelay != 0)
                    {
                        // The SO config values are copied into a dictionary keyed by their
                        // property names and handed to Global in one call. Dictionary.Add throws
                        // on a repeated key, so each literal key here must stay unique.
                        Dictionary<string, Object> sOConfigUtilities = new Dictionary<string, Object>();
                        sOConfigUtilities.Add("srv_RTMsTimeDelay", SOConfig.srv_RTMsTimeDelay);
                        sOConfigUtilities.Add("srv_EOWMsTimeDelay", SOConfig.srv_EOWMsTimeDelay);
                        sOConfigUtilities.Add("srv_EOBDMsTimeDelay", SOConfig.srv_EOBDMsTimeDelay);
                        sOConfigUtilities.Add("srv_RecMsTimeDelay", SOConfig.srv_RecMsTimeDelay);
                        sOConfigUtilities.Add("srv_ScheduledMsTimeDelay", SOConfig.srv_ScheduledMsTimeDelay);
                        sOConfigUtilities.Add("srv_autoSwitch", SOConfig.srv_autoSwitch);
                        sOConfigUtilities.Add("EOWTime", SOConfig.EOWTime);
                        sOConfigUtilities.Add("EOBDTime", SOConfig.EOBDTime);
                        sOConfigUtilities.Add("ScheduledTime", SOConfig.ScheduledTime);
                        sOConfigUtilities.Add("EOWDay", SOConfig.EOWDay);
                        sOConfigUtilities.Add("ExtTrsfTime", SOConfig.ExtTrsfTime);
                        sOConfigUtilities.Add("srv_minutesToNotifyMaintenance", SOConfig.srv_minutesToNotifyMaintenance);
                        sOConfigUtilities.Add("ContactPhoneNumber", SOConfig.ContactPhoneNumber);
                        Global.getInstance().setSOConfigUtilities(sOConfigUtilities);


                        // The interval comes from Global's srv_RecMsTimeDelay, not straight from
                        // SOConfig, so it reflects whatever Global holds after
                        // setSOConfigUtilities has run. The timer is disabled, so the new interval
                        // only takes effect when it is enabled again. The next tick then fires
                        // that many milliseconds after this pass ends.
                        RecTimer.Interval = Global.getInstance().srv_RecMsTimeDelay;
                        // When checkSrvMaintenanceAndProcess returns false the whole process block
                        // is skipped without setting bError. The interval then stays at the
                        // configured delay and only the OUT line is logged.
                        bool isProcessON = Global.getInstance().checkSrvMaintenanceAndProcess();
                        if (isProcessON)
                        {

                            SysConfig sysConfig = Global.getInstance().getSysConfig();
                            // The system config counts as loaded only when mobileNbrsToAlert is
                            // non-empty. emailsToAlert is copied as it is, even if empty; the
                            // failure alert after the order loop later reads Global's
                            // emailsToAlert.
                            if (sysConfig != null && !String.IsNullOrEmpty(sysConfig.mobileNbrsToAlert))
                            {
                                Dictionary<string, Object> sysConfigUtilities = new Dictionary<string, Object>();
                                sysConfigUtilities.Add("mobileNbrsToAlert", sysConfig.mobileNbrsToAlert);
                                sysConfigUtilities.Add("emailsToAlert", sysConfig.emailsToAlert);
                                Global.getInstance().setSysConfigUtilities(sysConfigUtilities);

                                SMSConfig SMSConfig = Global.getInstance().getSMSConfig();
                                // The SMS config is accepted only when SMSSender is non-empty.
                                // Sender id, user name and password are passed on without checks.
                                if (SMSConfig != null && !String.IsNullOrEmpty(SMSConfig.SMSSender))
                                {
                                    Dictionary<string, string> SMSConfigUtilities = new Dictionary<string, string>();
                                    SMSConfigUtilities.Add("SMSSender", SMSConfig.SMSSender);
                                    SMSConfigUtilities.Add("SMSSenderID", SMSConfig.SMSSenderID);
                                    SMSConfigUtilities.Add("SMSUsername", SMSConfig.SMSUsername);
                                    SMSConfigUtilities.Add("SMSPassword", SMSConfig.SMSPassword);
                                    Global.getInstance().setSMSConfigUtilities(SMSConfigUtilities);
                                    // An empty or null account list is a setup error. A non-empty
                                    // list is searched for one specific account two lines down.
                                    List<SysAccount> accountList = Global.getInstance().getSysAccounts();
                                    if (accountList != null && accountList.Count != 0)
                                    {
                                        Dictionary<string, string> accountUtilities = new Dictionary<string, string>();
                                        // A description containing IXRIRIO (matched in upper case)
                                        // must exist among the system accounts. Find returns the
                                        // first match, and if there is none, reading its
                                        // properties throws and the outer catch ends the tick.
                                        accountUtilities.Add("IXRIRIOAccountNo", accountList.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).AccountNo);
                                        // The same predicate runs twice, so both entries come from
                                        // the same first match. The description is stored as
                                        // found, not upper-cased.
                                        accountUtilities.Add("IXRIRIODescription", accountList.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).Description);

                                        Global.getInstance().setAccounts(accountUtilities);

                                        //check if the service is on production
                                        string isProduction = Global.getInstance().isServiceOnProduction();
                                        // isServiceOnProduction reports through a string: null,
                                        // empty or the literal "error" (an exact, case-sensitive
                                        // match) count as failure. Any other text goes to
                                        // Boolean.Parse, which accepts "true" or "false" in any
                                        // case with surrounding spaces. A value such as "1" or
                                        // "yes" throws FormatException and ends the tick in the
                                        // outer catch.
                                        if (!string.IsNullOrEmpty(isProduction) && !isProduction.Equals("error"))
                                        {

                                            Dictionary<string, Object> serviceUtilities = new Dictionary<string, Object>();
                                            serviceUtilities.Add("isProduction", Boolean.Parse(isProduction));
                                            // The parsed flag is stored in Global. The order loop
                                            // reads Global's isProduction to choose between the
                                            // test values and their PRODUCTION_ counterparts, such
                                            // as the endpoint and the client id.
                                            Global.getInstance().setServiceUtilities(serviceUtilities);
                                            // getAppUtilities supplies the rows for the API
                                            // settings; an empty or null list is a setup error
                                            // handled in the else branch below.
                                            List<Utility> UtilitiesFromDB = Global.getInstance().getAppUtilities();

                                            // Each utility key is looked up twice: once for the
                                            // test row (isProduction false) and once for the
                                            // production row (true). utilityKey.Equals is
                                            // case-sensitive, and Find returns null when a row is
                                            // missing. Reading utilityValue then throws
                                            // NullReferenceException and the outer catch ends the
                                            // tick, so the database must hold both rows for every
                                            // key below.
                                            if (UtilitiesFromDB != null && UtilitiesFromDB.Count != 0)
                                            {
                                                Dictionary<string, string> utilities = new Dictionary<string, string>();
                                                // The base-URL row is found under a database key
                                                // ending in URL but stored under a dictionary key
                                                // ending in URI. The PRODUCTION_ prefix marks the
                                                // production copy of each value.
                                                utilities.Add("astroBankApiURI", UtilitiesFromDB.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction == false).utilityValue);
                                                utilities.Add("PRODUCTION_astroBankApiURI", UtilitiesFromDB.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction == true).utilityValue);

                                                utilities.Add("client_id", UtilitiesFromDB.Find(u => u.utilityKey.Equals("client_id") && u.isProduction == false).utilityValue);
                                                utilities.Add("PRODUCTION_client_id", UtilitiesFromDB.Find(u => u.utilityKey.Equals("client_id") && u.isProduction == true).utilityValue);

                                                utilities.Add("client_secret", UtilitiesFromDB.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction == false).utilityValue);
                                                utilities.Add("PRODUCTION_client_secret", UtilitiesFromDB.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction == true).utilityValue);

                                                utilities.Add("grant_type", UtilitiesFromDB.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction == false).utilityValue);
                                                utilities.Add("PRODUCTION_grant_type", UtilitiesFromDB.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction == true).utilityValue);

                                                utilities.Add("scope", UtilitiesFromDB.Find(u => u.utilityKey.Equals("scope") && u.isProduction == false).utilityValue);
                                                utilities.Add("PRODUCTION_scope", UtilitiesFromDB.Find(u => u.utilityKey.Equals("scope") && u.isProduction == true).utilityValue);

                                                utilities.Add("username", UtilitiesFromDB.Find(u => u.utilityKey.Equals("username") && u.isProduction == false).utilityValue);
                                                utilities.Add("PRODUCTION_username", UtilitiesFromDB.Find(u => u.utilityKey.Equals("username") && u.isProduction == true).utilityValue);

                                                utilities.Add("password", UtilitiesFromDB.Find(u => u.utilityKey.Equals("password") && u.isProduction == false).utilityValue);
                                                utilities.Add("PRODUCTION_password", UtilitiesFromDB.Find(u => u.utilityKey.Equals("password") && u.isProduction == true).utilityValue);

                                                // The endpoint entries such as GETPayment hold URL
                                                // templates. The order loop reads Global's
                                                // GETPayment or PRODUCTION_GETPayment and
                                                // substitutes the payment id into it.
                                                utilities.Add("POSTToken", UtilitiesFromDB.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction == false).utilityValue);
                                                utilities.Add("PRODUCTION_POSTToken", UtilitiesFromDB.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction == true).utilityValue);

                                                utilities.Add("POSTInitiatePayment", UtilitiesFromDB.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction == false).utilityValue);
                                                utilities.Add("PRODUCTION_POSTInitiatePayment", UtilitiesFromDB.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction == true).utilityValue);

                                                utilities.Add("POSTSubmitPayment", UtilitiesFromDB.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction == false).utilityValue);
                                                utilities.Add("PRODUCTION_POSTSubmitPayment", UtilitiesFromDB.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction == true).utilityValue);

                                                utilities.Add("GETPayment", UtilitiesFromDB.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction == false).utilityValue);
                                                utilities.Add("PRODUCTION_GETPayment", UtilitiesFromDB.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction == true).utilityValue);

                                                // setUtilities is called once with all the keys. It
                                                // runs before the tracing dump and the order loop,
                                                // which read Global's properties.
                                                Global.getInstance().setUtilities(utilities);


                                                // With tracing on, Global's member variables are
                                                // written to the log as one entry before any order
                                                // is processed.
                                                if (Global.getInstance().isTrace)
                                                {
                                                    Global.getInstance().Log("RecPROCESS", "Class member variables", Global.getInstance().getMemberVariables(), DateTime.Now);
                                                }
                                                // An empty or null list is not a setup error: bError
                                                // stays false, a warning is logged and the next tick
                                                // keeps the configured delay.
                                                List<StandingOrder> soList = Global.getInstance().getPendingStandingOrders();
                                                if (soList != null && soList.Count != 0)
                                                {
                                                    // failedSOList gathers the SOUniqueNumber of every
                                                    // cancelled or failed order in this pass, so one
                                                    // alert can cover them all after the loop.
                                                    string failedSOList = "";
                                                    // Orders are handled one at a time in list order.
                                                    // Problems with a single order are logged and the
                                                    // loop moves on. Exceptions thrown before the inner
                                                    // try, such as from getExistingToken or
                                                    // callWebService, instead end the whole pass.
                                                    for (int i = 0; i < soList.Count; i++)
                                                    {
                                                        string getPaymentId = soList[i].PaymentId;
                                                        // getExistingToken is called once per order. A null
                                                        // token or an empty access_token skips only this
                                                        // order. A token whose access_token is null throws
                                                        // in the check below, outside the per-order try, and
                                                        // ends the pass.
                                                        Token tkn = Global.getInstance().getExistingToken();
                                                        if (tkn != null && !tkn.access_token.Equals(""))
                                                        {
                                                            PaymentResponse getPayment = null;

                                                            RestAPIRequest getPaymentRequest = new RestAPIRequest();
                                                            getPaymentRequest.methodType = "GET";
                                                            getPaymentRequest.headers = new Dictionary<string, string>();
                                                            getPaymentRequest.requireAuthorization = true;
                                                            // The Authorization header is token_type and
                                                            // access_token joined by one space, e.g. token_type
                                                            // "Bearer" and access_token "abc" give "Bearer abc".
                                                            getPaymentRequest.headers.Add("Authorization", tkn.token_type + " " + tkn.access_token);
                                                            // The client-id header, like the URL on the next
                                                            // lines, follows Global's isProduction flag.
                                                            getPaymentRequest.headers.Add("X-IBM-Client-Id", (Global.getInstance().isProduction) ?
                                                                   Global.getInstance().PRODUCTION_client_id : Global.getInstance().client_id);

                                                            getPaymentRequest.URL = (Global.getInstance().isProduction) ? Global.getInstance().PRODUCTION_GETPayment : Global.getInstance().GETPayment;
                                                            // The GET template must contain the literal text
                                                            // PaymentID, matched case-sensitively, and every
                                                            // occurrence is replaced with this order's id. For
                                                            // example, a template ending in /payments/PaymentID
                                                            // with id 123 gives /payments/123. A template
                                                            // without that text is called unchanged.
                                                            getPaymentRequest.URL = getPaymentRequest.URL.Replace("PaymentID", getPaymentId);

                                                            // callWebService takes the request by ref, and the
                                                            // body is read afterwards from
                                                            // getPaymentRequest.response. The call sits outside
                                                            // the try below, so an exception from it is not
                                                            // caught per order.
                                                            Global.getInstance().callWebService(ref getPaymentRequest);
                                                            try
                                                            {
                                                                // Everything from parsing onward is handled per
                                                                // order. A response that cannot be deserialized, a
                                                                // null result (reading its PaymentStatus then
                                                                // throws), or an exception from the status update or
                                                                // reconciliation is caught below. It is logged under
                                                                // the not-parsable message and the loop continues.
                                                                getPayment = Global.getInstance().deserializeJSON<PaymentResponse>(getPaymentRequest.response);
                                                                // An empty or null status is logged as an error and
                                                                // nothing is stored for this order.
                                                                if (!String.IsNullOrEmpty(getPayment.PaymentStatus))
                                                                {
                                                                    // Statuses are compared after upper-casing and
                                                                    // trimming, so " executed " or "Executed" match
                                                                    // EXECUTED. Any status outside these five is logged
                                                                    // as unknown and not stored.
                                                                    if (getPayment.PaymentStatus.ToUpper().Trim().Equals("EXECUTED") ||
                                                                        getPayment.PaymentStatus.ToUpper().Trim().Equals("CANCELLED") ||
                                                                        getPayment.PaymentStatus.ToUpper().Trim().Equals("FAILED") ||
                                                                        getPayment.PaymentStatus.ToUpper().Trim().Equals("PENDING EXECUTION") ||
                                                                        getPayment.PaymentStatus.ToUpper().Trim().Equals("PENDING AUTHORIZATION")
                                                                        )
                                                                    {
                                                                        // The status is stored before any branching, so
                                                                        // pending statuses are saved too. The raw
                                                                        // PaymentStatus is passed, not the normalized form.
                                                                        string updatePaymentStatus = Global.getInstance().updatePaymentStatus(getPaymentId, getPayment.PaymentStatus);
                                                                        // Only a result that reads "true" after trimming and
                                                                        // lower-casing, such as "True ", counts as saved.
                                                                        // Any other text logs an error and skips
                                                                        // reconciliation and alerting for this order. A null
                                                                        // result throws and is handled by the catch below.
                                                                        if (updatePaymentStatus.Trim().ToLower().Equals("true"))
                                                                        {
                                                                            // The switch normalizes with Trim then ToUpper,
                                                                            // which gives the same text as the filter above, so
                                                                            // each admitted status reaches its matching case.
                                                                            switch (getPayment.PaymentStatus.Trim().ToUpper())
                                                                            {
                                                                                // Pending statuses only log a warning. The order is
                                                                                // neither reconciled nor counted as failed in this
                                                                                // pass.
                                                                                case "PENDING EXECUTION":
                                                                                case "PENDING AUTHORIZATION":
                                                                                    {
                                                                                        Global.getInstance().Log("RecPROCESS", "WARNING", "SO " + soList[i].PaymentId + " status is  : " + getPayment.PaymentStatus, DateTime.Now);
                                                                                        break;
                                                                                    }
                                                                                case "EXECUTED":
                                                                                    {
                                                                                        // Reconciliation is keyed by the order's MapToTrans
                                                                                        // value, not by its payment id.
                                                                                        string reconciliationStatus = Global.getInstance().reconcileStandingOrder(soList[i].MapToTrans);
                                                                                        // Success means the result, upper-cased and trimmed,
                                                                                        // ends with SUCCESS. "Reconciliation success "
                                                                                        // passes, while "SUCCESSFUL" fails because it ends
                                                                                        // with FUL. A failure is logged and mailed to the
                                                                                        // developer, and no report is built.
                                                                                        if (reconciliationStatus.ToUpper().Trim().EndsWith("SUCCESS"))
                                                                                        {
                                                                                            // Report rows are loaded by payment id. The list is
                                                                                            // then changed in place by the merchant
                                                                                            // customizations and passed as it is to the report
                                                                                            // generator.
                                                                                            var soReport = new SOReportDetails
                                                                                            {
                                                                                                SOPaymentDetails = Global.getInstance().getSOPaymentDetails(getPaymentId)
                                                                                            };
                                                                                            // reporting holds the outcome text. Afterwards only
                                                                                            // the exact value "Sent" counts as success; any
                                                                                            // other value triggers a mail to the developer.
                                                                                            string reporting = "";
                                                                                            // This try covers the merchant lookup, every JSON
                                                                                            // decode and field conversion in the customizations,
                                                                                            // report generation and sending.
                                                                                            try
                                                                                            {
                                                                                            if (soReport.SOPaymentDetails != null && soReport.SOPaymentDetails.Count > 0)
                                                                                            {
                                                                                                // A null merchant list makes the Find below throw,
                                                                                                // which lands in the report catch. A list with no
                                                                                                // matching merchant leaves every row uncustomized.
                                                                                                List<CustomizedMerchant> listSOReportCustomization = Global.getInstance().getCustomizedMerchants();

                                                                                                // The predicate is a method on SOReportDetails, so the
                                                                                                // merchant is chosen using the payment details
                                                                                                // loaded into soReport. Find returns the first matching
                                                                                                // merchant, or null when none matches.
                                                                                                CustomizedMerchant customizedMerchant = listSOReportCustomization.Find(soReport.FindCustomizedMerchant);
                                                                                                // Each key in SOReportCustomizations names a report
                                                                                                // column to fill, and its value is the field name to
                                                                                                // read from a row's AdditionalInfo JSON. The blocks
                                                                                                // below are independent, so any combination of keys
                                                                                                // may apply, except that Branch and BranchCode
                                                                                                // exclude each other.
                                                                                                if (customizedMerchant != null && customizedMerchant.SOReportCustomizations != null)
                                                                                                {
                                                                                                    // Branch takes precedence: when both Branch and
                                                                                                    // BranchCode are configured, only Branch is used.
                                                                                                    // Unlike the PA blocks, this one fills every row
                                                                                                    // whatever its type.
                                                                                                    if (customizedMerchant.SOReportCustomizations.Keys.Contains("Branch"))
                                                                                                    {
                                                                                                        foreach (var row in soReport.SOPaymentDetails)
                                                                                                        {
                                                                                                            // AdditionalInfo is wrapped as the value of a fields
                                                                                                            // property before decoding, so it must be a valid
                                                                                                            // JSON value on its own. For example, AdditionalInfo
                                                                                                            // {"BR":"North"} with a configured field name BR
                                                                                                            // gives Branch "North". An empty AdditionalInfo
                                                                                                            // yields text that does not parse, and the exception
                                                                                                            // goes to the report catch.
                                                                                                            var result = Json.Decode("{\"fields\":" + row.AdditionalInfo + "}");
                                                                                                            var key = customizedMerchant.SOReportCustomizations["Branch"];
                                                                                                            string branch = result.fields[key];
                                                                                                            row.Branch = branch;
                                                                                                        }
                                                                                                    }
                                                                                                    else if (customizedMerchant.SOReportCustomizations.Keys.Contains("BranchCode"))
                                                                                                    {
                                                                                                        foreach (var row in soReport.SOPaymentDetails)
                                                                                                        {
                                                                                                            // The branch code is read from the JSON as in the
                                                                                                            // Branch case and then turned into a branch through
                                                                                                            // a lookup that also takes a merchant id.
                                                                                                            var result = Json.Decode("{\"fields\":" + row.AdditionalInfo + "}");
                                                                                                            var key = customizedMerchant.SOReportCustomizations["BranchCode"];
                                                                                                            string branchCode = result.fields[key];
                                                                                                            // The merchant id always comes from the first detail
                                                                                                            // row, which assumes every row in this report
                                                                                                            // belongs to one merchant. int.Parse throws on a
                                                                                                            // non-numeric id, and the report is then flagged to
                                                                                                            // the developer.
                                                                                                            row.Branch = Global.getInstance().getMerchantBranchByBranchCode(int.Parse(soReport.SOPaymentDetails[0].MerchantID), branchCode);
                                                                                                        }
                                                                                                    }

                                                                                                    // The PA blocks split rows by type. Rows whose
                                                                                                    // upper-cased type equals WALLETTOUTILITIES get the
                                                                                                    // configured field from AdditionalInfo, and rows
                                                                                                    // whose type contains WALLETTOMERCH get the literal
                                                                                                    // OTHER. Any other type is left untouched, and a
                                                                                                    // null type throws into the report catch.
                                                                                                    if (customizedMerchant.SOReportCustomizations.Keys.Contains("PAClass"))
                                                                                                    {
                                                                                                        foreach (var row in soReport.SOPaymentDetails)
                                                                                                        {
                                                                                                            if (row.type.ToUpper().Equals("WALLETTOUTILITIES"))
                                                                                                            {
                                                                                                                var result = Json.Decode("{\"fields\":" + row.AdditionalInfo + "}");
                                                                                                                var key = customizedMerchant.SOReportCustomizations["PAClass"];
                                                                                                                string paClass = result.fields[key];
                                                                                                                row.PAClass = paClass;
                                                                                                            }
                                                                                                            else if (row.type.ToUpper().Contains("WALLETTOMERCH"))
                                                                                                            {
                                                                                                                row.PAClass = "OTHER";
                                                                                                            }
                                                                                                        }
                                                                                                    }
                                                                                                    // PAEvent follows the same three-way rule as
                                                                                                    // PAClass, with its own field name from the
                                                                                                    // customization.
                                                                                                    if (customizedMerchant.SOReportCustomizations.Keys.Contains("PAEvent"))
                                                                                                    {
                                                                                                        foreach (var row in soReport.SOPaymentDetails)
                                                                                                        {
                                                                                                            if (row.type.ToUpper().Equals("WALLETTOUTILITIES"))
                                                                                                            {
                                                                                                                var result = Json.Decode("{\"fields\":" + row.AdditionalInfo + "}");
                                                                                                                var key = customizedMerchant.SOReportCustomizations["PAEvent"];
                                                                                                                string paEvent = result.fields[key];
                                                                                                                row.PAEvent = paEvent;
                                                                                                            }
                                                                                                            else if (row.type.ToUpper().Contains("WALLETTOMERCH"))
                                                                                                            {
                                                                                                                row.PAEvent = "OTHER";
                                                                                                            }
                                                                                                        }
                                                                                                    }
                                                                                                    // The student name column uses the same three-way
                                                                                                    // rule, again with its own configured field name.
                                                                                                    if (customizedMerchant.SOReportCustomizations.Keys.Contains("PAStudentFLName"))
                                                                                                    {
                                                                                                        foreach (var row in soReport.SOPaymentDetails)
                                                                                                        {
                                                                                                            if (row.type.ToUpper().Equals("WALLETTOUTILITIES"))
                                                                                                            {
                                                                                                                var result = Json.Decode("{\"fields\":" + row.AdditionalInfo + "}");
                                                                                                                var key = customizedMerchant.SOReportCustomizations["PAStudentFLName"];
                                                                                                                string paStudentFLName = result.fields[key];
                                                                                                                row.PAStudentFLName = paStudentFLName;
                                                                                                            }
                                                                                                            else if (row.type.ToUpper().Contains("WALLETTOMERCH"))
                                                                                                            {
                                                                                                                row.PAStudentFLName = "OTHER";
                                                                                                            }
                                                                                                        }
                                                                                                    }
                                                                                                    // PAAmount differs: it overwrites the existing
                                                                                                    // Amount only for WALLETTOUTILITIES rows whose field
                                                                                                    // is non-empty. WALLETTOMERCH rows keep their amount
                                                                                                    // instead of getting OTHER.
                                                                                                    if (customizedMerchant.SOReportCustomizations.Keys.Contains("PAAmount"))
                                                                                                    {
                                                                                                        foreach (var row in soReport.SOPaymentDetails)
                                                                                                        {
                                                                                                            if (row.type.ToUpper().Equals("WALLETTOUTILITIES"))
                                                                                                            {
                                                                                                                var result = Json.Decode("{\"fields\":" + row.AdditionalInfo + "}");
                                                                                                                var key = customizedMerchant.SOReportCustomizations["PAAmount"];
                                                                                                                string paAmount = result.fields[key];
                                                                                                                if (!String.IsNullOrEmpty(paAmount))
                                                                                                                {
                                                                                                                    row.Amount = paAmount;
                                                                                                                }
                                                                                                            }
                                                                                                        }
                                                                                                    }
                                                                                                    // PAQuantity is the only field read under its own
                                                                                                    // try, so a failing lookup or conversion to string
                                                                                                    // is tolerated for this column.
                                                                                                    if (customizedMerchant.SOReportCustomizations.Keys.Contains("PAQuantity"))
                                                                                                    {
                                                                                                        foreach (var row in soReport.SOPaymentDetails)
                                                                                                        {
                                                                                                            if (row.type.ToUpper().Equals("WALLETTOUTILITIES"))
                                                                                                            {
                                                                                                                var result = Json.Decode("{\"fields\":" + row.AdditionalInfo + "}");
                                                                                                                var key = customizedMerchant.SOReportCustomizations["PAQuantity"];
                                                                                                                string paQuantity = "";
                                                                                                                try
                                                                                                                {
                                                                                                                    paQuantity = result.fields[key];
                                                                                                                }
                                                                                                                catch
                                                                                                                {
                                                                                                                    // The warning is logged only when tracing is on;
                                                                                                                    // either way the row still gets the default below.
                                                                                                                    if (Global.getInstance().isTrace)
                                                                                                                    {
                                                                                                                        Global.getInstance().Log("RecPROCESS", "WARNING", "SO " + soList[i].PaymentId + ", quantity field n/a", DateTime.Now);
                                                                                                                    }

                                                                                                                }
                                                                                                                // A missing or empty quantity defaults to "1": a
                                                                                                                // field value "3" gives "3", while an empty value or
                                                                                                                // a failed read gives "1".
                                                                                                                row.PAQuantity = String.IsNullOrEmpty(paQuantity) ? "1" : paQuantity;

                                                                                                            }
                                                                                                            else if (row.type.ToUpper().Contains("WALLETTOMERCH"))
                                                                                                            {
                                                                                                                row.PAQuantity = "OTHER";
                                                                                                            }
                                                                                                        }
                                                                                                    }
                                                                                                }
                                                                                                // The report is generated from the customized rows.
                                                                                                // The returned string is passed on as the attachment
                                                                                                // paths, and null, empty or "error" in any case
                                                                                                // counts as failure.
                                                                                                string reportFilePaths = Global.getInstance().generateRdlcReport(soReport.SOPaymentDetails);

                                                                                                if (!String.IsNullOrEmpty(reportFilePaths) && !reportFilePaths.ToLower().Equals("error"))
                                                                                                {
                                                                                                    string merchantEmails = "";
                                                                                                    // The recipient comes from the first detail row only
                                                                                                    // when sendEmailToMerchant is set; otherwise the
                                                                                                    // report goes to DeveloperEmail.
                                                                                                    if (Global.getInstance().sendEmailToMerchant)
                                                                                                    {
                                                                                                        merchantEmails = soReport.SOPaymentDetails[0].MerchantEmail;
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        merchantEmails = Global.getInstance().DeveloperEmail;
                                                                                                    }

                                                                                                    // Attachment names are built from the first row's
                                                                                                    // SOReference as a comma-separated pair, e.g.
                                                                                                    // SOReference SO77 gives
                                                                                                    // "SO77_Report.pdf,SO77_Report.xls". They are passed
                                                                                                    // alongside reportFilePaths.
                                                                                                    string standingOrderReportAttachmentNames = soReport.SOPaymentDetails[0].SOReference + "_Report.pdf," + soReport.SOPaymentDetails[0].SOReference + "_Report.xls";
                                                                                                    // The boolean result decides between "Sent" and the
                                                                                                    // generated-but-not-sent message, and the mail is
                                                                                                    // not retried in this pass.
                                                                                                    bool soReportSent = Global.getInstance().SendNewMailReport(merchantEmails, "Merchant Standing Order Payment Report", "", reportFilePaths, standingOrderReportAttachmentNames);
                                                                                                    if (soReportSent)
                                                                                                    {
                                                                                                        reporting = "Sent";
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        reporting = "Report Generated but couldnt send it by email";
                                                                                                    }

                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    reporting = "Couldnt generate rdlc Report";
                                                                                                }


                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                reporting = "Couldnt get SOPAymentDetails";
                                                                                            }
                                                                                            }
                                                                                            catch (Exception reportException)
                                                                                            {
                                                                                                // The order is already reconciled, so a report that cannot be
                                                                                                // built is reported to the developer below, like one not sent.
                                                                                                reporting = "Couldnt build report : " + reportException.Message;
                                                                                            }

                                                                                            // The comparison with "Sent" is exact and
                                                                                            // case-sensitive. Every other outcome, including
                                                                                            // build failures, is logged as a warning and mailed
                                                                                            // to the developer with the status text.
                                                                                            if (reporting.Equals("Sent"))
                                                                                            {
                                                                                                Global.getInstance().Log("RecPROCESS", "SUCCESS", "SO " + soList[i].PaymentId + " reconciled, Report Status : " + reporting, DateTime.Now);
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                Global.getInstance().Log("RecPROCESS", "WARNING", "SO " + soList[i].PaymentId + " reconciled, Report Status : " + reporting, DateTime.Now);
                                                                                                Global.getInstance().SendNewMailReport(Global.getInstance().DeveloperEmail, "SOReport not sent", "SO " + soList[i].PaymentId + " Report Status : " + reporting, "", "");
                                                                                            }
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            // An unsuccessful reconciliation is logged and
                                                                                            // mailed to the developer with the returned text.
                                                                                            // The payment status was already stored at the start
                                                                                            // of this order.
                                                                                            Global.getInstance().Log("RecPROCESS", "WARNING", "SO " + soList[i].PaymentId + " reconciliationStatus: " + reconciliationStatus, DateTime.Now);
                                                                                            Global.getInstance().SendNewMailReport(Global.getInstance().DeveloperEmail, "SO Not Reconciled", "SO " + soList[i].PaymentId + " reconciliationStatus: " + reconciliationStatus, "", "");
                                                                                        }
                                                                                        break;
                                                                                    }
                                                                                case "CANCELLED":
                                                                                case "FAILED":
                                                                                    {
                                                                                        // Cancelled and failed orders are logged one by one
                                                                                        // but alerted together after the loop.
                                                                                        Global.getInstance().Log("RecPROCESS", "WARNING", "SO " + soList[i].PaymentId + " status is  : " + getPayment.PaymentStatus, DateTime.Now);
                                                                                        // Each SOUniqueNumber is appended with a trailing
                                                                                        // comma, e.g. orders 12 and 15 give "12,15,".
                                                                                        failedSOList = failedSOList + soList[i].SOUniqueNumber + ",";
                                                                                        break;
                                                                                    }
                                                                                default:
                                                                                    {
                                                                                        break;
                                                                                    }
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // When the status could not be saved, reconciliation
                                                                            // and alerts for this order are skipped.
                                                                            Global.getInstance().Log("RecPROCESS", "ERROR", "payment Id : " + soList[i].PaymentId + ", Couldnt Update Payment Status -This transaction will not be reconciled", DateTime.Now);
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        Global.getInstance().Log("RecPROCESS", "ERROR", "payment Id : " + soList[i].PaymentId + ",GETPaymentByID API returned unknown status : " + getPayment.PaymentStatus, DateTime.Now);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // PaymentStatus is null or empty here, so nothing
                                                                    // follows the colon in this message.
                                                                    Global.getInstance().Log("RecPROCESS", "ERROR", "payment Id : " + soList[i].PaymentId + ",GETPaymentByID API returned empty payment status : " + getPayment.PaymentStatus, DateTime.Now);
                                                                }
                                                            }
                                                            catch (Exception exceptionofDeserialization)
                                                            {
                                                                // The message carries the payment id, and the loop
                                                                // continues with the next order.
                                                                Global.getInstance().Log("RecPROCESS", "ERROR", "GetPayment response not parsable, payment Id : " + soList[i].PaymentId + ", Exception Message: " + exceptionofDeserialization.Message, DateTime.Now);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Only this order is skipped; a later order in the
                                                            // same pass fetches a token again.
                                                            Global.getInstance().Log("RecPROCESS", "ERROR", "Token Null - SO  : " + soList[i].PaymentId, DateTime.Now);
                                                        }
                                                    }
                                                    // After the loop, one alert lists every cancelled or
                                                    // failed order, and TrimEnd drops the trailing
                                                    // comma, e.g. "12,15," becomes "12,15". It goes to
                                                    // Global's emailsToAlert, not to the developer
                                                    // address.
                                                    if (!String.IsNullOrEmpty(failedSOList))
                                                    {
                                                        Global.getInstance().SendNewMailReport(Global.getInstance().emailsToAlert, "SO Failure", "SOUN : " + failedSOList.TrimEnd(new char[] { ',' }) + " failed execution", "", "");
                                                    }

                                                }//SO List != null
                                                else
                                                {
                                                    bError = false;
                                                    Global.getInstance().Log("RecPROCESS", "WARNING", "StandingOrders list empty or null", DateTime.Now);
                                                }
                                            }
                                            else
                                            {
                                                // A missing utilities list is a setup error. Gaps
                                                // for single keys in a non-empty list throw earlier
                                                // instead.
                                                bError = true;
                                                strError = "Couldn't get utilities from DB";
                                            }
                                        }
                                        else
                                        {
                                            bError = true;
                                            strError = "Couldn't check if service is on production from DB";
                                        }
                                    }
                                    else
                                    {
                                        bError = true;
                                        strError = "Couldn't get sys accounts from DB";
                                    }
                                }
                                else
                                {
                                    bError = true;
                                    strError = "Couldn't get sms config from DB";
                                }

                            }
                            else
                            {

                                bError = true;
                                strError = "Couldn't get sys config from DB";

                            }
                            // Any setup failure is logged once with its message. The next tick
                            // then moves to defaultRecTimerDelay, overriding the configured delay
                            // set at the start of the block.
                            if (bError)
                            {
                                Global.getInstance().Log("RecPROCESS", "ERROR", strError, DateTime.Now);
                                RecTimer.Interval = Global.getInstance().defaultRecTimerDelay;
                            }
                            else
                            {
                                bError = false;
                            }
                        }//isProcessON
                        // The OUT line reports the interval now in force: the default delay after
                        // a setup error, the configured delay otherwise.
                        Global.getInstance().Log("RecPROCESS", "OUT", "isProcessON = " + isProcessON + " NEXT TICK = " + (RecTimerTick + 1) + " IN " + RecTimer.Interval + " ms", DateTime.Now);
                        // Re-enabling starts the countdown for the next tick from this moment.
                        RecTimer.Enabled = true;
                    }
                    else
                    {

                        // Reached when srv_RecMsTimeDelay is zero; the log text is the same as for
                        // a missing config.
                        RecTimer.Interval = Global.getInstance().defaultRecTimerDelay;
                        Global.getInstance().Log("RecPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service " + " NEXT TICK = " + (RecTimerTick + 1) + " IN " + RecTimer.Interval + " ms", DateTime.Now);
                        RecTimer.Enabled = true;

                    }

                }//SO config != null
                else
                {
                    // Reached when getSOConfig returns null.
                    RecTimer.Interval = Global.getInstance().defaultRecTimerDelay;
                    Global.getInstance().Log("RecPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service " + " NEXT TICK = " + (RecTimerTick + 1) + " IN " + RecTimer.Interval + " ms", DateTime.Now);
                    RecTimer.Enabled = true;
                }
            }//try
            catch (Exception exc)
            {
                // Any exception not handled per order or per report lands here. The interval falls
                // back to defaultRecTimerDelay and only the message, not the stack trace, is
                // logged. If Global itself throws here, the finally still re-enables the timer.
                RecTimer.Interval = Global.getInstance().defaultRecTimerDelay;
                Global.getInstance().Log("RecPROCESS", "ERROR", "Exception Message : " + exc.Message, DateTime.Now);
                RecTimer.Enabled = true;
            }//catch
            finally
            {
                // finally runs on every exit from the try, even when the catch itself throws, so
                // the timer is turned back on after every pass.
                RecTimer.Enabled = true;
            }//finally
        }
    }
}
