/*
 * Global bundles the configuration and every operation that the standing-order execution services
 * use. Its operations read and write SQL Server tables and stored procedures, obtain and cache an
 * API token, and initiate and submit payments through the bank REST API. They also send SMS and
 * mail, render payment reports to PDF and Excel, and coordinate several service instances through
 * a heartbeat table. Callers get an instance from getInstance and must fill it through the set...
 * methods before any API call, because endpoints, credentials and isProduction come only from
 * those setters. A payment runs from initiatePayment through token refresh, callWebService and
 * pushPaymentToDB, then submitPayment and updatePaymentResponse. Every database method opens its
 * own SqlConnection, closes it in finally, records START, END and ERROR rows through Log, and
 * signals failure by returning null, false or the text "error" instead of throwing.
 */
using Microsoft.Reporting.WinForms;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using elriDor.Model;
using System;
using System.Configuration;
using System.Net;
using System.Data.SqlClient;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using elriDor.SMSService;


namespace elriDor
{
    /// <summary>
    /// Holds configuration as public mutable fields next to the methods that use them, so the state
    /// of one instance is shared by every call made on it. Instances are created only inside
    /// getInstance, one for each service mode.
    /// </summary>
    class Global
    {

        /// <summary>
        /// Base URI for non-production calls. callWebService puts this value or
        /// PRODUCTION_astroBankApiURI in front of every relative request URL, choosing by
        /// isProduction. Only setUtilities assigns it.
        /// </summary>
        public string astroBankApiURI;
        /// <summary>
        /// client_id through password are the form fields that createAPIToken posts to the token
        /// endpoint when isProduction is false. client_id is also sent as a client-id header by
        /// initiatePayment and submitPayment.
        /// </summary>
        public string client_id;
        public string client_secret;
        public string grant_type;
        public string scope;
        public string username;
        public string password;
        /// <summary>
        /// Relative endpoint paths, appended to the base URI by callWebService. The submit path
        /// must contain the literal text PaymentID, which submitPayment replaces with the real
        /// payment id.
        /// </summary>
        public string POSTToken;
        public string POSTInitiatePayment;
        public string POSTSubmitPayment;

        /// <summary>
        /// Production counterparts of the fields above. Each request builder picks between the two
        /// sets with isProduction, so both sets must be loaded even when only one is used.
        /// </summary>
        public string PRODUCTION_astroBankApiURI;
        public string PRODUCTION_client_id;
        public string PRODUCTION_client_secret;
        public string PRODUCTION_grant_type;
        public string PRODUCTION_scope;
        public string PRODUCTION_username;
        public string PRODUCTION_password;
        public string PRODUCTION_POSTToken;
        public string PRODUCTION_POSTInitiatePayment;
        public string PRODUCTION_POSTSubmitPayment;
        /// <summary>
        /// Payment-lookup path pair, loaded by setUtilities together with the other endpoints.
        /// </summary>
        public string GETPayment;
        public string PRODUCTION_GETPayment;
        /// <summary>
        /// Filled during a PDF export. CreateStream appends one MemoryStream for each rendered
        /// page, and Export replaces the list before each format, so each export starts from an
        /// empty list.
        /// </summary>
        public List<Stream> renderedReportStreams;
        /// <summary>
        /// Export increments this once for each page image it draws into a PDF.
        /// </summary>
        public int reportCurrentPageIndex = 0;
        /// <summary>
        /// Chooses between the PRODUCTION_ and plain endpoint and credential sets wherever a
        /// request is built. setServiceUtilities assigns it, so it reads false until that method
        /// has run.
        /// </summary>
        public bool isProduction;
        /// <summary>
        /// SMS settings copied by setSMSConfigUtilities. SendDirectSMS uses SMSSender as the web
        /// service Url and decrypts SMSPassword with an empty key before authenticating, so the
        /// password is expected in encrypted form.
        /// </summary>
        public string SMSUsername;
        public string SMSPassword;
        public string SMSSender;
        public string SMSSenderID;
        /// <summary>
        /// Timer periods for each mode, copied by setSOConfigUtilities from the SOExec
        /// configuration map and parsed as 64-bit integers.
        /// </summary>
        public long srv_RTMsTimeDelay;
        public long srv_EOBDMsTimeDelay;
        public long srv_RecMsTimeDelay;
        public long srv_EOWMsTimeDelay;
        public long srv_ScheduledMsTimeDelay;
        /// <summary>
        /// Staleness threshold in minutes. checkSrvMaintenanceAndProcess treats a service as not
        /// running when its last srv_dateProcessed plus this many minutes is at or before now.
        /// </summary>
        public double srv_minutesToNotifyMaintenance;
        /// <summary>
        /// When true, checkSrvMaintenanceAndProcess may switch this service ON and a stale one OFF.
        /// When false it only pushes maintenance notifications.
        /// </summary>
        public bool srv_autoSwitch;

        /// <summary>
        /// Schedule times kept as text, exactly as setSOConfigUtilities receives them. getSOConfig
        /// substitutes the text 00 when the column is NULL.
        /// </summary>
        public string EOBDTime;
        public string EOWTime;
        public string ScheduledTime;
        public string ExtTrsfTime;

        /// <summary>
        /// Day name for the end-of-week run, kept as text. getSOConfig defaults it to FRIDAY when
        /// the column is NULL.
        /// </summary>
        public string EOWDay;
        /// <summary>
        /// Sent as ContactPhoneNumber in every PaymentRequest that initiatePayment builds.
        /// </summary>
        public string ContactPhoneNumber;

        /// <summary>
        /// Alert recipients copied from SysConfig by setSysConfigUtilities.
        /// </summary>
        public string mobileNbrsToAlert;
        public string emailsToAlert;

        /// <summary>
        /// Stored encrypted. getMerchantPaymentsHistory decrypts it with an empty key and keeps its
        /// last 10 characters as the debit account, while initiatePayment sends the whole decrypted
        /// value as PaymentIBAN.
        /// </summary>
        public string IXRIRIOAccountNo;
        public string IXRIRIODescription;

        #region Singleton
        /// <summary>
        /// Decrypted connection strings. conString serves the business tables, and LogConString
        /// serves the log, API-request and notification inserts, so these writes can go to a
        /// separate database.
        /// </summary>
        public string conString = null;
        public string LogConString = null;
        /// <summary>
        /// One lazily created instance for each service mode, picked by the key passed to
        /// getInstance. Each instance keeps its own configuration and its own cached APIToken.
        /// </summary>
        private static Global EOBDSelfInstance = null;
        private static Global RTSelfInstance = null;
        private static Global RecSelfInstance = null;
        private static Global EOWSelfInstance = null;
        private static Global ScheduledSelfInstance = null;

        #endregion Singleton

        /// <summary>
        /// Shared serializer behind serializeToJSON and deserializeJSON. It is created in the
        /// constructor, so both helpers work on any instance that getInstance returns.
        /// </summary>
        JavaScriptSerializer JSONserializer;
        /// <summary>
        /// Cached bearer token. Its expires_in holds an absolute local time in yyyyMMddHHmmssfff
        /// form, because createAPIToken converts the API's seconds count into that form.
        /// getExistingToken, initiatePayment and submitPayment parse it back and compare it with
        /// DateTime.Now.
        /// </summary>
        public Model.Token APIToken;
        public double defaultEOBDTimerDelay;
        public double defaultRTTimerDelay;
        public double defaultRecTimerDelay;
        public double defaultEOWTimerDelay;
        public double defaultScheduledTimerDelay;

        /// <summary>
        /// Name of the running service. Every log row is tagged with it, and it selects this
        /// service's row in SOExec_SrvDetails for updateService and isServiceOnProduction.
        /// </summary>
        public string srvName;
        /// <summary>
        /// When true, methods write extra log rows for each connection open and close and for full
        /// payloads. The operations themselves behave the same either way.
        /// </summary>
        public bool isTrace;
        public bool sendEmailToMerchant;
        /// <summary>
        /// Path of the external program that encryptFile starts to encrypt generated CSV files.
        /// </summary>
        public string encryptionAppPath;
        /// <summary>
        /// Content-Type strings from app.config. createAPIToken sends URLEncodedContent, and the
        /// payment calls send JSONContent.
        /// </summary>
        public string JSONContent;
        public string URLEncodedContent;
        /// <summary>
        /// Read from app.config and kept for callers.
        /// </summary>
        public string DeveloperEmail;

        /// <summary>
        /// Private, so instances come only from getInstance. A missing connection-string entry
        /// throws a NullReferenceException here, which getInstance passes on to its caller. Missing
        /// appSettings become 0, false or null, because Convert maps a null string to the default
        /// value.
        /// </summary>
        private Global()
        {
            AESEncDecryption lobjAES = new AESEncDecryption();

            // Both stored connection strings are encrypted and are decrypted with the same key
            // literal before any SqlConnection uses them.
            conString = lobjAES.AesDecryptString(System.Configuration.ConfigurationManager.ConnectionStrings["SOExecConnectionString"].ConnectionString, "<CONNECTION_STRING_KEY>");
            LogConString = lobjAES.AesDecryptString(System.Configuration.ConfigurationManager.ConnectionStrings["LogsConnectionString"].ConnectionString, "<CONNECTION_STRING_KEY>");

            defaultRTTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultRTTimerDelay"]);
            DeveloperEmail = Convert.ToString(ConfigurationManager.AppSettings["DeveloperEmail"]);
            defaultEOBDTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultEOBDTimerDelay"]);
            defaultEOWTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultEOWTimerDelay"]);
            defaultRecTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultRecTimerDelay"]);
            defaultScheduledTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultScheduledTimerDelay"]);
            srvName = Convert.ToString(ConfigurationManager.AppSettings["srvName"]);
            isTrace = Convert.ToBoolean(ConfigurationManager.AppSettings["isTrace"]);
            sendEmailToMerchant = Convert.ToBoolean(ConfigurationManager.AppSettings["sendEmailToMerchant"]);
            JSONserializer = new JavaScriptSerializer();
            JSONContent = Convert.ToString(ConfigurationManager.AppSettings["JSONContent"]);
            URLEncodedContent = Convert.ToString(ConfigurationManager.AppSettings["URLEncodedContent"]);
            encryptionAppPath = Convert.ToString(ConfigurationManager.AppSettings["encryptionAppPath"]);
        }

        /// <summary>
        /// Converts standing-order records into semicolon-separated CSV rows with no header line
        /// and writes them to filePath. The amount column is recomputed from Amount, Tips and
        /// Commission and does not copy Amount. Returns true on success. On any exception it logs
        /// the error and returns false.
        /// </summary>
        public bool writeFile(List<SOPaymentRecord> payments, string filePath, string SOType)
        {
            TextWriter tw = null;
            try
            {
                // The whole payment list is serialized into the START log row, so large batches
                // produce large log descriptions.
                Log("writeFile", "START", "SOType:" + SOType + ", filePath:" + filePath + ", Payments : " + serializeToJSON(payments), DateTime.Now);

                // PaymentRecord is the CSV shape. Its property order, as CsvHelper maps it,
                // decides the column order of the file.
                List<PaymentRecord> pays = new List<PaymentRecord>();

                foreach (SOPaymentRecord so in payments)
                {
                    // Tips are taken out before commission is applied, so the percentage is
                    // charged only on the base amount, and the tips are added back whole
                    // afterwards.
                    decimal amountAfterTips = decimal.Parse(so.Amount) - so.Tips;
                    // Percentage commission rounded up to the cent. With Amount 100.00, Tips 10
                    // and Commission 2.5, amountAfterTips is 90, and 90 × 0.025 = 2.25 stays 2.25
                    // after ceiling. With 90.10 the result is 2.2525, which becomes 225.25, then
                    // ceiling 226, then 2.26.
                    decimal realCommission = Math.Ceiling((amountAfterTips * (so.Commission / 100)) * 100) / 100;
                    // Net base amount after commission. The RT branch below adds the tips back to
                    // it.
                    decimal amountAfterCommission = amountAfterTips - realCommission;
                    decimal tips = so.Tips;
                    
                    // Only RT records use the percentage result, so the example above gives 90 −
                    // 2.25 + 10 = 97.75. Every other SOType subtracts Commission as a plain
                    // amount: 100 − 2.5 + 10 = 107.5. decimal.Parse throws on an empty or
                    // non-numeric Amount before the file is created.
                    decimal newAmount = SOType.Equals("RT") ? amountAfterCommission + tips : decimal.Parse(so.Amount) - so.Commission + so.Tips;
                    
                    // Only these fields move into the CSV record. Amount is written with
                    // decimal.ToString, so the decimal separator follows the current culture.
                    pays.Add(new PaymentRecord
                    {
                        DebitAccountNumber = so.DebitAccountNumber,
                        BeneficiaryAccount = so.BeneficiaryAccount,
                        Amount = newAmount.ToString(),
                        PaymentDetails = so.PaymentDetails,
                        BeneficiaryName = so.BeneficiaryName,
                        BeneficiaryBank = so.BeneficiaryBank,
                        Country = so.Country,
                        Currency = so.Currency,
                        ChargingOption = so.ChargingOption,
                        PurposeOfPaymentCode = so.PurposeOfPaymentCode,
                        TransactionUniqueNumber = so.TransactionUniqueNumber,
                        ExecutionDateOfPayment = so.ExecutionDateOfPayment

                    });

                }
                // File.CreateText creates the file or overwrites an existing one at filePath. It
                // is opened only after every amount has been computed, so a parse error leaves any
                // previous file untouched.
                tw = File.CreateText(filePath);

                var csv = new CsvHelper.CsvWriter(tw);
                // The reader of this file must know the fixed column order, because no header row
                // is written and fields are separated by semicolons.
                csv.Configuration.Delimiter = ";";
                csv.Configuration.HasHeaderRecord = false;
                csv.WriteRecords(pays);
                // The explicit Flush pushes buffered rows to disk before the END log row is
                // written.
                tw.Flush();
                Log("writeFile", "END", "Payments written on " + filePath, DateTime.Now);
                return true;

            }
            catch (Exception err)
            {
                // Only the exception message is logged, and the caller sees false with no detail.
                Log("writeFile", "ERROR", "Exception message : " + err.Message, DateTime.Now);
                return false;
            }
            finally
            {
                // Closes the writer on both success and failure, which releases the file handle
                // even when CsvHelper throws part-way through.
                if (tw != null)
                {                    
                    tw.Close();
                }
            }

        }

        /// <summary>
        /// Starts the external encryption program on the CSV at filePath, waits at most two
        /// seconds, then force-kills every process named PayAllEncr. The encrypted file is expected
        /// beside the input with _ENCR inserted before the extension. The method returns true
        /// whether or not that file appears, and the missing case only logs a warning. It returns
        /// false only when an exception is thrown, for example when encryptionAppPath does not
        /// exist.
        /// </summary>
        public bool encryptFile(string filePath)
        {
            try
            {
                bool isEncrypted = false;
                Log("encryptFile", "START", "FilePath : " + filePath + ", EncryptionAppPath : " + encryptionAppPath, DateTime.Now);
                Process objProcess = new Process();
                ProcessStartInfo objPinfo = new ProcessStartInfo();
                objPinfo.WindowStyle = ProcessWindowStyle.Hidden;
                objPinfo.FileName = encryptionAppPath;
                // The switch names and the /K: value are fixed text, and filePath follows /S:
                // directly without quotes.
                objPinfo.Arguments = "/T:csv /S:" + filePath + " /K:2018";
                objProcess.StartInfo = objPinfo;
                objProcess.Start();
                // WaitForExit(2000) returns after two seconds even if the program is still
                // running. Close only releases this Process object and does not end the program,
                // which is why the kill loop follows.
                objProcess.WaitForExit(2000);//wait 2 seconds
                objProcess.Close();
                // Ends every running process with this image name, including ones this call did
                // not start.
                foreach (var process in Process.GetProcessesByName("PayAllEncr"))
                {
                    process.Kill();
                }
                
                // Assumes a four-character extension, so pay.csv in a folder becomes pay_ENCR.csv
                // in the same folder. A filePath shorter than four characters makes Substring
                // throw, and the method returns false.
                var lstrResFilePath = filePath.Substring(0,filePath.Length-4) + "_ENCR.csv";
                if (File.Exists(lstrResFilePath)){
                    isEncrypted = true;
                }
                else
                {
                    isEncrypted = true;
                    Log("encryptFile", "WARNING", "File : " + lstrResFilePath + " was not found after 2 seconds but the process will continue because no exception was thrown", DateTime.Now);
                }
                // File.Exists is checked again here, so the END row records whether the output
                // existed at that moment.
                Log("encryptFile", "END", "Encryption : " + File.Exists(lstrResFilePath) + " on " + lstrResFilePath, DateTime.Now);
                return isEncrypted;

            }
            catch (Exception err)
            {
                // Exceptions from Process.Start, such as a missing or non-executable program, end
                // up here, and false is returned.
                Log("encryptFile", "ERROR", "Exception message : " + err.Message , DateTime.Now);
                return false;
            }
            finally
            {

            }
        }

        /// <summary>
        /// Sends one HTTP request described by api and writes the response body and status text
        /// back into it. api is passed by ref, and callers read api.response and api.httpStatus
        /// afterwards. Each request is first recorded in ExPay_API_Requests and later updated with
        /// its response. HTTP error statuses arrive as WebException and still fill both fields. Any
        /// other exception is only logged and leaves the fields as they were.
        /// </summary>
        public void callWebService(ref RestAPIRequest api)
        {
            HttpWebRequest newReq = null;
            String apiRequestDBId = "";
            try
            {
                // Requests flagged requireAuthorization are logged in full. Others log only their
                // URL, which keeps the token request's credential body out of the log table.
                Log("callWebService", "START", "Parameters : " + (api.requireAuthorization ? serializeToJSON(api) : "URL : " + api.URL), DateTime.Now);

                // api.URL is a relative path. For example, a base URI ending in a slash plus a
                // path without a leading slash gives one joined address, so the two configured
                // parts must agree on the separator.
                newReq = (HttpWebRequest)WebRequest.Create((isProduction ? PRODUCTION_astroBankApiURI : astroBankApiURI) + api.URL);
                // A fresh request with no reuse of the connection. The long timeout covers slow
                // payment endpoints, and exceeding it raises a WebException with no response.
                newReq.Timeout = 180000; // Set Connection timeout to 3 mins
                // Each call opens and closes its own connection instead of reusing a kept-alive
                // one.
                newReq.KeepAlive = false;
                newReq.Method = api.methodType;

                // Each header goes through Headers.Add. Restricted headers such as Content-Type or
                // Content-Length would throw there, which is why the content type is set through
                // ContentType below.
                if (api.headers != null)
                {

                    foreach (var entry in api.headers)
                    {
                        newReq.Headers.Add(entry.Key, entry.Value);
                    }
                }

                // Adds the Windows credentials of the service account to authorized requests. The
                // bearer token itself travels in api.headers.
                if (api.requireAuthorization)
                {
                    newReq.UseDefaultCredentials = true;
                }

                // Any method except GET, compared after trimming and ignoring case, sends a body.
                // api.body must not be null here, because Encoding.GetBytes(null) throws and lands
                // in the general catch.
                if (!api.methodType.Trim().ToLower().Equals("get"))
                {
                    // ContentLength uses the UTF-8 byte count rather than the character count, so
                    // non-ASCII text such as Greek names is measured correctly.
                    byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(api.body);

                    newReq.ContentLength = bodyBytes.Length;
                    newReq.ContentType = api.contentType;

                    // GetRequestStream opens the connection. A failure here throws before the
                    // request is recorded, so apiRequestDBId is still empty in the catch blocks.
                    Stream requestStream = newReq.GetRequestStream();
                    requestStream.Write(bodyBytes, 0, bodyBytes.Length);
                    requestStream.Close();
                }
                //update API Request in DB and set value of apiRequestDBId
                apiRequestDBId = pushAPIRequestToDB(api);
                // The audit row is inserted before sending, so it exists even if the call fails.
                // GetResponse throws WebException for 4xx and 5xx statuses, which moves control to
                // the first catch with apiRequestDBId already set.
                HttpWebResponse tempResp = newReq.GetResponse() as HttpWebResponse;

                // The response body is always decoded as UTF-8, whatever charset the response
                // declares.
                var objReader = new StreamReader(tempResp.GetResponseStream(), Encoding.GetEncoding("UTF-8"));

                string apiResponse = objReader.ReadToEnd();
                // pushAPIRequestToDB returns the new row id, or "error" on failure. An empty value
                // and "0" also count as no row, so the response update is skipped and only a trace
                // row notes it.
                if (!string.IsNullOrEmpty(apiRequestDBId) && !apiRequestDBId.Equals("0") && !apiRequestDBId.Equals("error"))
                {
                    //Update API Request Response in DB
                    updateAPIRequestResponse(apiResponse, int.Parse(apiRequestDBId), tempResp.StatusCode.ToString());
                }
                else
                {
                    if (isTrace)
                    {
                        Log("callWebService", "addingRequestToDB", "APIRequest not added", DateTime.Now); 

                    }
                }

                // These two assignments are what callers read back. The status is the
                // HttpStatusCode name, such as OK, not its number.
                api.response = apiResponse;
                api.httpStatus = tempResp.StatusCode.ToString();
                Log("callWebService", "END", "Response : " + apiResponse, DateTime.Now);
            }
            catch (WebException e)
            {
                // A WebException covers both transport failures and HTTP error statuses.
                Log("callWebService", "ERROR", "WebException message : " + e.Message, DateTime.Now);
                
                // e.Response is null for transport failures such as timeouts or unreachable hosts.
                // The exception message then stands in as the response text, and httpStatus is
                // empty.
                HttpWebResponse tempResp = e.Response as HttpWebResponse;
                string apiResponse = "";
                if (tempResp == null)
                {
                    apiResponse = "WebException Error Message : " + e.Message;
                }
                else
                {
                    var objReader = new StreamReader(tempResp.GetResponseStream(), Encoding.GetEncoding("UTF-8"));
                    apiResponse = objReader.ReadToEnd();
                }

                // Same guard as on the success path. apiRequestDBId is empty when the failure
                // happened before the request was recorded, for example while writing the body.
                if (!string.IsNullOrEmpty(apiRequestDBId) && !apiRequestDBId.Equals("0") && !apiRequestDBId.Equals("error"))
                {
                    //Update API Request Response in DB
                    updateAPIRequestResponse(apiResponse, int.Parse(apiRequestDBId), tempResp == null ? "" : tempResp.StatusCode.ToString());
                }
                else
                {
                    if (isTrace)
                    {
                        Log("callWebService", "addingRequestToDB", "APIRequest not added", DateTime.Now);

                    }
                }

                // The error body is returned to the caller like a normal response, so callers must
                // inspect its content, as initiatePayment does for its retry conditions.
                api.response = apiResponse;
                api.httpStatus = tempResp == null ? "" : tempResp.StatusCode.ToString();
            }
            catch (Exception err)
            {
                // Other exceptions, such as a null body or a malformed URI, are only logged.
                // api.response and api.httpStatus keep the values they had before the call.
                Log("callWebService", "ERROR", "Exception message : " + err.Message, DateTime.Now);
            }
        }

        /// <summary>
        /// Returns a usable token and stores it in APIToken, trying in order the cached token, the
        /// latest unexpired row in ExPay_API_Tokens, and a new one from createAPIToken. Returns
        /// null when all three fail or when any step throws.
        /// </summary>
        public Token getExistingToken()
        {
            Token tokenData = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            conn = new SqlConnection(conString);
            cmd = new SqlCommand();

            try
            {
                Log("getExistingToken", "START", "No Parameters are available", DateTime.Now);
                // A cached token past its expiry is dropped and replaced straight from the API.
                // The database is not consulted on this path.
                if (APIToken != null)
                {
                    Log("getExistingToken", "END", "Token instance already available", DateTime.Now);
                    // expires_in must match yyyyMMddHHmmssfff exactly. Any other text throws
                    // FormatException, and the method returns null.
                    if (DateTime.ParseExact(APIToken.expires_in, "yyyyMMddHHmmssfff", null) <= DateTime.Now)
                    {
                        APIToken = null;
                        createAPIToken();
                        Log("getExistingToken", "END", "Token instance already available and expired -Token renewed = " + (APIToken != null).ToString(), DateTime.Now);

                    }
                    else
                    {
                        Log("getExistingToken", "END", "Token instance already available", DateTime.Now);
                    }
                    // Returns the cached or renewed token. If renewal failed, createAPIToken has
                    // set APIToken to null, and that null is returned.
                    return APIToken;
                }

                // Expiry is compared as text, which works because yyyyMMddHHmmssfff strings sort
                // in time order. The row with the greatest value later than now is therefore the
                // one that expires last.
                string sql = " select top 1 * from ExPay_API_Tokens where EXPIRES_IN > @date order by expires_in desc ";

                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                // Both branches open the connection, and isTrace only decides whether a log row
                // records it. The same open pattern appears in every database method of this
                // class.
                if (isTrace)
                {
                    Log("getExistingToken", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = sql;
                cmd.Parameters.Clear();
                // The parameter is text in the same layout as the stored column, so the comparison
                // in SQL is a string comparison.
                cmd.Parameters.AddWithValue("@date", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                rdr = cmd.ExecuteReader();
                // top 1 limits the result to one row, so the loop body runs at most once, and
                // tokenData stays null when no unexpired token exists.
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        tokenData = new Token();
                        // DBNull columns become empty strings. expires_in is never null here,
                        // because the query only returns rows whose EXPIRES_IN is later than now.
                        tokenData.access_token = rdr["access_token"] == DBNull.Value ? "" : rdr["access_token"].ToString();
                        tokenData.expires_in = rdr["expires_in"] == DBNull.Value ? "" : rdr["expires_in"].ToString();
                        tokenData.refresh_Token = rdr["refresh_Token"] == DBNull.Value ? "" : rdr["refresh_Token"].ToString();
                        tokenData.scope = rdr["scope"] == DBNull.Value ? "" : rdr["scope"].ToString();
                        tokenData.token_type = rdr["token_type"] == DBNull.Value ? "" : rdr["token_type"].ToString();
                        tokenData.consented_on = rdr["consented_on"] == DBNull.Value ? "" : rdr["consented_on"].ToString();
                        tokenData.refresh_token_expires_in = rdr["refresh_token_expires_in"] == DBNull.Value ? "" : rdr["refresh_token_expires_in"].ToString();
                        this.APIToken = tokenData;
                    }
                }

                // Closed before createAPIToken runs, which opens its own connection for the
                // insert.
                conn.Close();
                if (isTrace)
                {
                    Log("getExistingToken", "DBConnection", "Closed", DateTime.Now);
                }

                // No unexpired row was found, so a new token is requested. createAPIToken also
                // inserts it, and later runs of any instance find it in the table.
                if (tokenData == null)
                {
                    createAPIToken();
                    Log("getExistingToken", "END", "DB Token expired- Token Renewed = " + (APIToken!=null).ToString(), DateTime.Now);
                }
                else
                {
                    Log("getExistingToken", "END", "DB Token", DateTime.Now);
                }



                // APIToken rather than tokenData is returned, so the value comes from whichever
                // path set it last.
                return APIToken;
            }
            catch (Exception e)
            {
                Log("getExistingToken", "ERROR", "Exception message : " + e.Message, DateTime.Now);

                // Any failure, including an unparsable cached expiry, yields null. Callers must
                // then check for null, as initiatePayment and submitPayment do.
                return null;
            }
            finally
            {

                // Closes the connection even when reading or renewal threw part-way.
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Requests a new token with form-encoded client credentials. It converts the relative
        /// expiry into an absolute timestamp, caches the token in APIToken and inserts it into
        /// ExPay_API_Tokens. There is no return value. APIToken is null afterwards when the
        /// response was not JSON or any step threw, so callers check APIToken after calling it.
        /// </summary>
        public void createAPIToken()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("createAPIToken", "START", "No Parameters are available", DateTime.Now);
  

                RestAPIRequest request = new RestAPIRequest();
                // The token endpoint takes a form body, so the content type is the URL-encoded one
                // rather than JSON.
                request.contentType = URLEncodedContent;
                request.methodType = "POST";
                // requireAuthorization false keeps callWebService from logging this body, and
                // pushAPIRequestToDB stores *** in place of it. No Authorization header is sent,
                // since no token exists yet.
                request.requireAuthorization = false;
                request.URL = isProduction ? PRODUCTION_POSTToken : POSTToken;

                Dictionary<string, string> body = new Dictionary<string, string>();
                // Every value comes from the production or test set, chosen by isProduction. The
                // values are joined without URL-encoding (see convertBodyToString), so they must
                // not contain &, = or other characters that need escaping in a form body.
                body.Add("client_id", isProduction? PRODUCTION_client_id:client_id);
                body.Add("client_secret", isProduction ? PRODUCTION_client_secret : client_secret);
                body.Add("grant_type", isProduction ? PRODUCTION_grant_type : grant_type);
                body.Add("scope", isProduction ? PRODUCTION_scope : scope);
                body.Add("username", isProduction ? PRODUCTION_username : username);
                body.Add("password", isProduction ? PRODUCTION_password : password);

                // The order of the Add calls above becomes the order of the pairs in the body
                // string.
                request.body = convertBodyToString(body);

                //call the the method which calls the service
                callWebService(ref request);

                //deserializing the response into object Token
                bool isResponseNotJSON = false;
                Token token = null;
                try
                {
                    // A deserialization error marks the response as not JSON. A JSON body without
                    // expires_in passes this step and fails at Double.Parse below, which lands in
                    // the outer catch.
                    token = deserializeJSON<Token>(request.response);
                    isResponseNotJSON = false;
                }
                catch (Exception)
                {
                    Log("createAPIToken", "ERROR", "Post token response not parsable", DateTime.Now);
                    isResponseNotJSON = true;
                }
                //if the response is JSON
                if (!isResponseNotJSON)
                {
                    // The API gives expires_in as seconds. It is replaced with now plus that many
                    // seconds, so 3600 becomes the local time one hour ahead, in the
                    // yyyyMMddHHmmssfff form that getExistingToken parses back. Double.Parse uses
                    // the current culture.
                    token.expires_in = DateTime.Now.AddSeconds(Double.Parse(token.expires_in)).ToString("yyyyMMddHHmmssfff");
                    // The token is cached before the database insert. An insert failure still
                    // reaches the catch, which clears APIToken again.
                    this.APIToken = token;

                    // insert it into db
                    String cmdText = "insert into ExPay_API_Tokens ( token_type,access_token,expires_in,scope,refresh_Token,DateCreated,refresh_token_expires_in,consented_on)  output inserted.id values ( @token_type,@access_token,@expires_in,@scope,@refresh_Token,@DateCreated,@refresh_token_expires_in,@consented_on) ";

                    // A separate connection is opened only on the JSON path, which is why conn may
                    // still be null when finally runs.
                    conn = new SqlConnection(conString);
                    cmd = new SqlCommand();
                    if (isTrace)
                    {
                        Log("createAPIToken", "AddReturnedTokenFrom Api to DB", serializeToJSON(token), DateTime.Now);

                    }
                    cmd.Connection = conn;
                    if (conn != null)
                    {
                        if (conn.State == System.Data.ConnectionState.Open)
                        {
                            conn.Close();
                        }
                    }
                    if (isTrace)
                    {
                        Log("createAPIToken", "DBConnection", "Opened", DateTime.Now);
                        conn.Open();
                    }
                    else { conn.Open(); }

                    cmd.CommandText = cmdText;
                    cmd.Parameters.Clear();


                    cmd.Parameters.AddWithValue("@refresh_token_expires_in", token.refresh_token_expires_in);
                    cmd.Parameters.AddWithValue("@consented_on", token.consented_on);
                    cmd.Parameters.AddWithValue("@token_type", token.token_type);
                    cmd.Parameters.AddWithValue("@access_token", token.access_token);
                    cmd.Parameters.AddWithValue("@expires_in", token.expires_in);
                    cmd.Parameters.AddWithValue("@scope", token.scope);
                    cmd.Parameters.AddWithValue("@refresh_Token", token.refresh_Token);
                    cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                    // output inserted.id makes ExecuteScalar return the new identity value. The
                    // cast assumes an int column.
                    int inserted = (Int32)cmd.ExecuteScalar();
                    conn.Close();
                    // Any inserted id of 1 or more counts as success. The result is only logged.
                    string responseValue = (inserted >= 1).ToString();
                    if (isTrace)
                    {
                        Log("createAPIToken", "DBConnection", "Closed", DateTime.Now);
                    }


                    Log("createAPIToken", "END", "Token added : " + responseValue, DateTime.Now);
                }
                //if the response is not JSON
                else
                {
                    // A non-JSON reply, such as an HTML error page, leaves no token, and callers
                    // fall into their Token is null branch.
                    APIToken = null;
                    Log("createAPIToken", "END", "Token instance null", DateTime.Now);
                }




            }
            catch (Exception e)
            {
                Log("createAPIToken", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                // Clearing the token on any failure makes the next caller request a fresh one
                // rather than reuse a token that was only half stored.
                APIToken = null;
            }
            finally
            {

                // conn is null when the method failed before the insert path created it.
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }

        }

        /// <summary>
        /// Joins the pairs as key=value separated by &amp;, in the dictionary's enumeration order,
        /// so {a:1, b:2} becomes a=1&amp;b=2. Values are not URL-encoded. An empty dictionary
        /// leaves result empty, and Substring(0, -1) then throws ArgumentOutOfRangeException.
        /// </summary>
        public string convertBodyToString(Dictionary<string, string> body)
        {
            string result = "";

            foreach (var entry in body)
            {
                // Each pair appends a trailing &, which the return statement removes.
                result += entry.Key + "=" + entry.Value + "&";
            }

            // Drops the final &. For a=1&b=2& the result is a=1&b=2.
            return result.Substring(0, result.Length - 1);
        }

        /// <summary>
        /// Inserts one audit row for an outgoing API request into the log database and returns its
        /// new id as text, or "error" on failure. callWebService calls it before sending, so
        /// response and httpStatus are normally empty at that point, and updateAPIRequestResponse
        /// fills them in later.
        /// </summary>
        public string pushAPIRequestToDB(RestAPIRequest APIrequest)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                // Follows the same rule as callWebService: only authorized requests are serialized
                // in full.
                Log("pushAPIRequestToDB", "START", APIrequest.requireAuthorization ? serializeToJSON(APIrequest) : "URL : " + APIrequest.URL, DateTime.Now);

                // Uses the log database, not the business one, so audit rows live beside
                // SOExec_Logs.
                conn = new SqlConnection(LogConString);
                cmd = new SqlCommand();
                // output inserted.id returns the identity value, which becomes the key for the
                // later response update.
                string lstrSql = "insert into ExPay_API_Requests( methodType,URL,contentType,body,headers,response,requireAuthorization,DateCreated,httpStatus)  output inserted.id values ( @methodType,@URL,@contentType,@body,@headers,@response,@requireAuthorization,@DateCreated,@httpStatus) ";


                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("pushAPIRequestToDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@methodType", String.IsNullOrEmpty(APIrequest.methodType) ? "" : APIrequest.methodType);
                cmd.Parameters.AddWithValue("@URL", String.IsNullOrEmpty(APIrequest.URL) ? "" : APIrequest.URL);
                cmd.Parameters.AddWithValue("@contentType", String.IsNullOrEmpty(APIrequest.contentType) ? "" : APIrequest.contentType);
                // The body is stored only for requests flagged requireAuthorization. For the
                // others, namely the token request with its credentials, it is masked as ***.
                cmd.Parameters.AddWithValue("@body", String.IsNullOrEmpty(APIrequest.body) ? "" : (APIrequest.requireAuthorization ? APIrequest.body : "***"));
                // serializeToJSON(null) gives the text null, so a request without headers stores
                // the word null rather than an empty string. Authorized requests store their
                // headers, including the Authorization value, as JSON.
                cmd.Parameters.AddWithValue("@headers", String.IsNullOrEmpty(serializeToJSON(APIrequest.headers)) ? "" : serializeToJSON(APIrequest.headers));
                cmd.Parameters.AddWithValue("@response", String.IsNullOrEmpty(APIrequest.response) ? "" : APIrequest.response);
                cmd.Parameters.AddWithValue("@requireAuthorization", APIrequest.requireAuthorization);
                // Client-side timestamp in the layout used by every text date column this class
                // writes.
                cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                cmd.Parameters.AddWithValue("@httpStatus", String.IsNullOrEmpty(APIrequest.httpStatus) ? "" : APIrequest.httpStatus);
                // The cast assumes the identity column is an int, as the other inserts here also
                // do.
                int inserted = (Int32)cmd.ExecuteScalar();
                conn.Close();
                string responseValue = (inserted >= 1).ToString();
                if (isTrace)
                {
                    Log("pushAPIRequestToDB", "DBConnection", "Closed", DateTime.Now);
                }
                Log("pushAPIRequestToDB", "END", "API added : " + responseValue + ", GeneratedID : " + inserted, DateTime.Now);

                // The id goes back as text, and callWebService parses it again with int.Parse
                // before updating.
                return inserted.ToString();
            }
            catch (Exception e)
            {
                Log("pushAPIRequestToDB", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                // The text "error" is the failure value that callWebService checks for to skip the
                // response update.
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the response body and HTTP status onto the ExPay_API_Requests row with the given
        /// id. Failures are only logged, so the API call result reaching the caller does not depend
        /// on this update.
        /// </summary>
        public void updateAPIRequestResponse(string response, int apiId, string httpStatus)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;

            try
            {
                // The full response text goes into the log row as well as into the audit table.
                Log("updateAPIRequestResponse", "START", "Parameters : APIid= " + apiId + ", response = " + response, DateTime.Now);

                conn = new SqlConnection(LogConString);
                cmd = new SqlCommand();
                // Only the two response columns change. The request columns written at insert time
                // stay as they were.
                string lstrSql = "update  ExPay_API_Requests set response=@response, httpStatus=@httpStatus where id=@apiId";

                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updateAPIRequestResponse", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@response", String.IsNullOrEmpty(response) ? "" : response);
                cmd.Parameters.AddWithValue("@httpStatus", String.IsNullOrEmpty(httpStatus) ? "" : httpStatus);
                cmd.Parameters.AddWithValue("@apiId", apiId);
                // ExecuteNonQuery returns the number of rows affected. It is cast to Int32 only to
                // match the other methods.
                int inserted = (Int32)cmd.ExecuteNonQuery();
                conn.Close();
                // True only when exactly one row changed. 0 means no row had that id. The result
                // is only logged.
                string responseValue = (inserted == 1).ToString();
                if (isTrace)
                {
                    Log("updateAPIRequestResponse", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updateAPIRequestResponse", "END", "API id : " + apiId + " updated : " + responseValue, DateTime.Now);

            } catch (Exception e)
            {
                Log("updateAPIRequestResponse", "ERROR", "Exception message : " + e.Message, DateTime.Now);
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        #region singleton
        /// <summary>
        /// Returns one lazily created Global for each mode key: "true" gives EOBD, "false" gives
        /// RT, the empty default gives Rec, and "EOW" and "Scheduled" give their own instance. Keys
        /// are case-sensitive, any other key returns null, and a null key throws at Equals. Because
        /// each instance has its own configuration and token, the setters must be called on every
        /// instance a service uses.
        /// </summary>
        public static Global getInstance(string instanceKey = "")
        {

            // The first call for a key runs the constructor, which reads and decrypts the
            // configuration. Later calls return that same object.
            if (instanceKey.Equals("true"))
            {
                if (EOBDSelfInstance == null)
                {
                    EOBDSelfInstance = new Global();
                }
                return EOBDSelfInstance;
            }
            else if (instanceKey.Equals("false"))
            {
                if (RTSelfInstance == null)
                {
                    RTSelfInstance = new Global();
                }
                return RTSelfInstance;
            }
            else if (instanceKey.Equals(""))
            {
                if (RecSelfInstance == null)
                {
                    RecSelfInstance = new Global();
                }
                return RecSelfInstance;
            }
            else if (instanceKey.Equals("EOW"))
            {
                if (EOWSelfInstance == null)
                {
                    EOWSelfInstance = new Global();
                }
                return EOWSelfInstance;
            }
            else if (instanceKey.Equals("Scheduled"))
            {
                if (ScheduledSelfInstance == null)
                {
                    ScheduledSelfInstance = new Global();
                }
                return ScheduledSelfInstance;
            }
            else
            {
                 // Unknown keys get null rather than an exception, so callers must check the
                 // result.
                 return null;

            }
        }
        #endregion singleton

        /// <summary>
        /// Excludes only Saturday and Sunday. Holidays are not considered, and the DayOfWeek of the
        /// date is used as given, whatever its Kind.
        /// </summary>
        public bool IsBusinessDay(DateTime date)
        {
            return date.DayOfWeek != DayOfWeek.Saturday &&
                   date.DayOfWeek != DayOfWeek.Sunday;
        }

        /// <summary>
        /// Copies scheduler settings from a key/value map into fields. Every key must be present,
        /// or KeyNotFoundException is thrown. Each value must parse from its ToString text:
        /// Int64.Parse rejects decimals, and Boolean.Parse accepts only True or False in any case,
        /// so 1 fails for srv_autoSwitch.
        /// </summary>
        public void setSOConfigUtilities(Dictionary<string, object> SOConfigUtilities)
        {
            srv_RTMsTimeDelay = Int64.Parse(SOConfigUtilities["srv_RTMsTimeDelay"].ToString());
            srv_RecMsTimeDelay = Int64.Parse(SOConfigUtilities["srv_RecMsTimeDelay"].ToString());
            srv_EOBDMsTimeDelay = Int64.Parse(SOConfigUtilities["srv_EOBDMsTimeDelay"].ToString());
            srv_EOWMsTimeDelay = Int64.Parse(SOConfigUtilities["srv_EOWMsTimeDelay"].ToString());
            srv_ScheduledMsTimeDelay = Int64.Parse(SOConfigUtilities["srv_ScheduledMsTimeDelay"].ToString());
            ScheduledTime = SOConfigUtilities["ScheduledTime"].ToString();
            // Boolean.Parse trims white space, but a value such as yes or 1 throws, and the fields
            // before it have already been assigned.
            srv_autoSwitch = Boolean.Parse(SOConfigUtilities["srv_autoSwitch"].ToString());
            EOBDTime = SOConfigUtilities["EOBDTime"].ToString();
            EOWTime  = SOConfigUtilities["EOWTime"].ToString(); 
            EOWDay  = SOConfigUtilities["EOWDay"].ToString(); 
            ExtTrsfTime  = SOConfigUtilities["ExtTrsfTime"].ToString();
            srv_minutesToNotifyMaintenance = Double.Parse(SOConfigUtilities["srv_minutesToNotifyMaintenance"].ToString());
            ContactPhoneNumber = SOConfigUtilities["ContactPhoneNumber"].ToString();
        }

        /// <summary>
        /// Both keys are required. IXRIRIOAccountNo must stay in encrypted form, because
        /// getMerchantPaymentsHistory and initiatePayment decrypt it before use.
        /// </summary>
        public void setAccounts(Dictionary<string, string> accounts)
        {
            IXRIRIODescription = accounts["IXRIRIODescription"];
            IXRIRIOAccountNo = accounts["IXRIRIOAccountNo"];
        }

        /// <summary>
        /// All four keys are required. The password must be the encrypted form, because
        /// SendDirectSMS decrypts it.
        /// </summary>
        public void setSMSConfigUtilities(Dictionary<string, string> smsConfigUtilities)
        {
            SMSSender = smsConfigUtilities["SMSSender"];
            SMSSenderID = smsConfigUtilities["SMSSenderID"];
            SMSUsername = smsConfigUtilities["SMSUsername"];
            // Assigned last, so a missing SMSPassword key leaves the other three SMS fields
            // already updated.
            SMSPassword = smsConfigUtilities["SMSPassword"];
        }

        /// <summary>
        /// ToString on each map value, so a null value throws NullReferenceException instead of
        /// storing null.
        /// </summary>
        public void setSysConfigUtilities(Dictionary<string, object> sysConfigUtilities)
        {
            mobileNbrsToAlert = sysConfigUtilities["mobileNbrsToAlert"].ToString();
            emailsToAlert = sysConfigUtilities["emailsToAlert"].ToString();
        }

        /// <summary>
        /// Must run before any API call, because isProduction decides which endpoints and
        /// credentials every request uses. The value must parse as True or False.
        /// </summary>
        public void setServiceUtilities(Dictionary<string, object> serviceUtilities)
        {
            isProduction = Boolean.Parse(serviceUtilities["isProduction"].ToString());

        }
        /// <summary>
        /// Loads both the test and the production endpoint and credential sets. Every listed key
        /// must be in the map, or KeyNotFoundException is thrown part-way through with the earlier
        /// fields already set.
        /// </summary>
        public void setUtilities(Dictionary<string, string> utilities)
        {
            astroBankApiURI = utilities["astroBankApiURI"];
            client_id = utilities["client_id"];
            client_secret = utilities["client_secret"];
            grant_type = utilities["grant_type"];
            scope = utilities["scope"];
            username = utilities["username"];
            password = utilities["password"];

            // The production set is loaded alongside the test set, so switching isProduction later
            // needs no reload.
            PRODUCTION_astroBankApiURI = utilities["PRODUCTION_astroBankApiURI"];
            PRODUCTION_client_id = utilities["PRODUCTION_client_id"];
            PRODUCTION_client_secret = utilities["PRODUCTION_client_secret"];
            PRODUCTION_grant_type = utilities["PRODUCTION_grant_type"];
            PRODUCTION_scope = utilities["PRODUCTION_scope"];
            PRODUCTION_username = utilities["PRODUCTION_username"];
            PRODUCTION_password = utilities["PRODUCTION_password"];
            // Paths are relative to the base URIs above. The submit paths must contain the
            // placeholder PaymentID.
            POSTToken = utilities["POSTToken"];
            POSTInitiatePayment = utilities["POSTInitiatePayment"];
            POSTSubmitPayment = utilities["POSTSubmitPayment"];
            
            PRODUCTION_POSTToken = utilities["PRODUCTION_POSTToken"];
            PRODUCTION_POSTInitiatePayment = utilities["PRODUCTION_POSTInitiatePayment"];
            PRODUCTION_POSTSubmitPayment = utilities["PRODUCTION_POSTSubmitPayment"];
            
            GETPayment = utilities["GETPayment"];
            PRODUCTION_GETPayment = utilities["PRODUCTION_GETPayment"];

        }

        /// <summary>
        /// Builds a multi-line key:value dump of the current configuration for diagnostics. It
        /// includes client secrets and passwords as stored, so the result carries credentials.
        /// </summary>
        public string getMemberVariables()
        {
            string body = @"
srv_autoSwitch:" + srv_autoSwitch.ToString() + @",
mobileNbrsToNotify:"+ mobileNbrsToAlert + @"
srv_EOBDMsTimeDelay:" + srv_EOBDMsTimeDelay + @",
srv_RTMsTimeDelay:" + srv_RTMsTimeDelay + @",
IXRIRIOAccountNo:" + IXRIRIOAccountNo + @",
IXRIRIODescription:" + IXRIRIODescription + @",
isProduction:" + isProduction + @",
astroBankApiURI:" + astroBankApiURI + @",
client_id:" + client_id + @",
client_secret:" + client_secret + @",
scope:" + scope + @",
grant_type:" + grant_type + @",
username:" + username + @",
password:" + password + @",
PRODUCTION_astroBankApiURI:" + PRODUCTION_astroBankApiURI + @",
PRODUCTION_client_id:" + PRODUCTION_client_id + @",
PRODUCTION_client_secret:" + PRODUCTION_client_secret + @",
PRODUCTION_scope:" + PRODUCTION_scope + @",
PRODUCTION_grant_type:" + PRODUCTION_grant_type + @",
PRODUCTION_username:" + PRODUCTION_username + @",
PRODUCTION_password:" + PRODUCTION_password + @",
POSTToken:" + POSTToken + @",
POSTInitiatePayment:" + POSTInitiatePayment + @",
POSTSubmitPayment:" + POSTSubmitPayment + @",
PRODUCTION_POSTToken:" + PRODUCTION_POSTToken + @",
PRODUCTION_POSTInitiatePayment:" + PRODUCTION_POSTInitiatePayment + @",
PRODUCTION_POSTSubmitPayment:" + PRODUCTION_POSTSubmitPayment + @",
srv_minutesToNotifyMaintenance:" + srv_minutesToNotifyMaintenance;

            // Returned as one string with line breaks from the verbatim literals.
            return body;
        }

        #region ProcessingFunctions

        /// <summary>
        /// Inserts one row into SOExec_Logs in the log database, tagged with srvName and a
        /// yyyyMMddHHmmssfff date. If the insert affects a row count other than one, or throws, the
        /// entry goes to the daily text file through logTextFile instead. In the exception case a
        /// line describing the failure is written first. Log does not call itself, so a broken log
        /// database cannot cause recursion.
        /// </summary>
        public void Log(string eventName, string eventType, string description, DateTime date)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(LogConString);
                cmd = new SqlCommand();
                // Every other method in the class calls Log, so each call opens one more
                // connection to the log database.
                string lstrSql = "insert into SOExec_Logs (srv_Name,eventName,eventType,description,date) values (@srv_Name,@eventName,@eventType,@description,@date) ";

                cmd.CommandText = lstrSql;
                cmd.Connection = conn;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@srv_Name", srvName);
                cmd.Parameters.AddWithValue("@eventName", eventName);
                cmd.Parameters.AddWithValue("@eventType", eventType);
                cmd.Parameters.AddWithValue("@description", description);
                // The event time is the date argument, which callers pass as DateTime.Now. The
                // text file, in contrast, is named by the current time.
                cmd.Parameters.AddWithValue("@date", date.ToString("yyyyMMddHHmmssfff"));

                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                // Opens without the isTrace log row used elsewhere, because logging this open
                // would call Log again.
                conn.Open();


                int inserted = cmd.ExecuteNonQuery();
                conn.Close();

                // A row count other than one is treated as a lost entry and written to the text
                // file.
                if (inserted != 1)
                {
                    logTextFile(eventName, eventType, description, date);
                }
            }
            catch (Exception e)
            {
                // Two text lines are written: one describing the failure and one with the original
                // entry, so nothing is lost when the log database is down.
                logTextFile("ERROR", "Exception in LogService Function", e.Message, DateTime.Now);
                logTextFile(eventName, eventType, description, date);
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Appends one line to SOExec_Logs/yyyy/MM/dd/dd.txt under the executable's folder and
        /// creates the folders as needed. The folder and file are chosen by the current time, not
        /// by the date argument. Returns false when the line was written and true when writing
        /// threw. Callers in this class ignore the result.
        /// </summary>
        public bool logTextFile(string eventName, string eventType, string description, DateTime date)
        {
            try
            {
                string StartupPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                // Application.ExecutablePath comes from Windows Forms even in a service process.
                // The forward slashes are accepted by the Windows path functions.
                string path = StartupPath + "/SOExec_Logs/" + DateTime.Now.ToString("yyyy") + "/" + DateTime.Now.ToString("MM") + "/" + DateTime.Now.ToString("dd");

                Directory.CreateDirectory(path);

                // The file is named only by the day, for example 07.txt inside the folder for that
                // day, so each day's folder holds one file.
                string mFileName = path + "/" + DateTime.Now.ToString("dd") + ".txt";

                // FileMode.Append creates the file when missing. If another writer holds it open,
                // the constructor throws and the method returns true.
                FileStream fs = new FileStream(mFileName, FileMode.Append, FileAccess.Write);
                StringBuilder b = new StringBuilder();
                b.Append("eventName : ").Append(eventName).Append(", eventType : ").Append(eventType).Append(", description : \"").Append(description).Append("\", date : ").Append(date);
                // Closing the StreamWriter also closes the FileStream under it.
                StreamWriter streamWriter = new StreamWriter(fs);
                streamWriter.WriteLine(b.ToString());
                streamWriter.Close();
                
                // false here means written, the opposite of the bool results of writeFile and
                // encryptFile.
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Runs stored procedure GetPendingStandingOrders and maps each row to a StandingOrder.
        /// NULL columns become 0, an empty string, false or DateTime.Min. Returns an empty list
        /// when there are no rows, and null on any error, such as a column missing from the result
        /// or a DateCreated not in yyyyMMddHHmmssfff form.
        /// </summary>
        public List<StandingOrder> getPendingStandingOrders()
        {
            StandingOrder standingOrder = null;
            List<StandingOrder> standingOrders = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            AESEncDecryption lobjAES = new AESEncDecryption();
            try
            {
                Log("getPendingStandingOrders", "START", "No Parameters", DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                standingOrders = new List<StandingOrder>();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getPendingStandingOrders", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                // CommandType.StoredProcedure makes the text a procedure name. No parameters are
                // sent, so the procedure itself decides which orders are pending.
                cmd.CommandText = "GetPendingStandingOrders";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                rdr = cmd.ExecuteReader();
                // HasRows lets the empty case skip the loop. The list was already created, so the
                // caller gets an empty list, not null.
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        standingOrder = new StandingOrder();
                        // Numbers are parsed from their ToString text, so a decimal value in an
                        // int column throws and the whole list is lost.
                        standingOrder.MerchantID = rdr["MerchantID"] == DBNull.Value ? 0 : Int32.Parse(rdr["MerchantID"].ToString());
                        standingOrder.ID = rdr["ID"] == DBNull.Value ? 0 : Int32.Parse(rdr["ID"].ToString());
                        standingOrder.MerchantSOID = rdr["MerchantSOID"] == DBNull.Value ? 0 : Int32.Parse(rdr["MerchantSOID"].ToString());
                        standingOrder.IBAN = rdr["IBAN"] == DBNull.Value ? "" : rdr["IBAN"].ToString();
                        standingOrder.SOType = rdr["SOType"] == DBNull.Value ? "" : rdr["SOType"].ToString();
                        standingOrder.TotalAmount = rdr["TotalAmount"] == DBNull.Value ? 0 : decimal.Parse(rdr["TotalAmount"].ToString());
                        standingOrder.TotalNbrOfRecords = rdr["TotalNbrOfRecords"] == DBNull.Value ? 0 : Int32.Parse(rdr["TotalNbrOfRecords"].ToString());
                        standingOrder.MapToTrans = rdr["MapToTrans"] == DBNull.Value ? "" : rdr["MapToTrans"].ToString();
                        standingOrder.XLSFilePath = rdr["XLSFilePath"] == DBNull.Value ? "" : rdr["XLSFilePath"].ToString();
                        // DateCreated uses the four-digit-year layout. LastSOExecutionDate and
                        // DateChanged elsewhere use yyMMddHHmmssfff, so the two layouts must not
                        // be mixed when writing these columns.
                        standingOrder.DateCreated = rdr["DateCreated"] == DBNull.Value ? DateTime.MinValue :  rdr["DateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["DateCreated"].ToString(), "yyyyMMddHHmmssfff", null);
                        // A bit column reads back as a bool whose ToString is True or False, which
                        // Boolean.Parse accepts.
                        standingOrder.IsExecuted = (rdr["IsExecuted"] == DBNull.Value ? false : Boolean.Parse(rdr["IsExecuted"].ToString()));
                        standingOrder.SOUniqueNumber = rdr["SOUniqueNumber"] == DBNull.Value ? "" : rdr["SOUniqueNumber"].ToString();
                        standingOrder.PaymentId = rdr["PaymentId"] == DBNull.Value ? "" : rdr["PaymentId"].ToString();

                        standingOrders.Add(standingOrder);
                    }
                }

                // Closing the connection also ends the open reader. The same holds in every reader
                // method here.
                conn.Close();
                if (isTrace)
                {
                    Log("getPendingStandingOrders", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getPendingStandingOrders", "END", "List size : "+ standingOrders.Count, DateTime.Now);
                return standingOrders;
            }
            catch (Exception e)
            {
                Log("getPendingStandingOrders", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                // null signals failure. Callers must tell it apart from an empty list, which means
                // nothing is pending.
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Loads, through GetMerchantPaymentsHistory filtered by SOType, the amounts due to
        /// merchants and maps them into SOPaymentRecord objects for writeFile and initiatePayment.
        /// IBAN and receiver phone are decrypted here. Several fields are fixed for every record:
        /// charging option OUR, purpose code 000, execution date today, and the debit account taken
        /// from IXRIRIOAccountNo. Returns null on any error.
        /// </summary>
        public List<SOPaymentRecord> getMerchantPaymentsHistory(string SOType)
        {
            SOPaymentRecord SOPaymentRecord = null;
            List<SOPaymentRecord> soPaymentRecords = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            AESEncDecryption lobjAES = new AESEncDecryption();
            try
            {
                Log("getMerchantPaymentsHistory", "START", "SOType : "+SOType, DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                soPaymentRecords = new List<SOPaymentRecord>();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getMerchantPaymentsHistory", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = "GetMerchantPaymentsHistory";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                // SOType reaches the procedure unchanged. writeFile and initiatePayment compare it
                // with the exact text RT.
                cmd.Parameters.AddWithValue("@SOType", SOType);
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        SOPaymentRecord = new SOPaymentRecord();
                        SOPaymentRecord.MerchantID = rdr["MerchantID"] == DBNull.Value ? 0 : Int32.Parse(rdr["MerchantID"].ToString());
                        SOPaymentRecord.SOID = rdr["SOID"] == DBNull.Value ? 0 : Int32.Parse(rdr["SOID"].ToString());
                        // Amount stays text. writeFile and initiatePayment parse it with
                        // decimal.Parse, so an empty value here fails in those methods, not here.
                        SOPaymentRecord.Amount = rdr["CrAmount"] == DBNull.Value ? "" : rdr["CrAmount"].ToString();
                        // The stored IBAN is encrypted with its own key. A NULL column is passed
                        // to the decryptor as an empty string.
                        SOPaymentRecord.BeneficiaryAccount = lobjAES.AesDecryptString((rdr["iban"] == DBNull.Value ? "" : rdr["iban"].ToString()), "<IBAN_KEY>");
                        SOPaymentRecord.BeneficiaryBank = rdr["BIC"] == DBNull.Value ? "" : rdr["BIC"].ToString();
                        SOPaymentRecord.BeneficiaryName = rdr["Name"] == DBNull.Value ? "" : rdr["Name"].ToString();
                        // Fixed for every record in the CSV path. initiatePayment ignores it and
                        // derives its own charging option from the bank name.
                        SOPaymentRecord.ChargingOption = "OUR";
                        SOPaymentRecord.Country = rdr["country"] == DBNull.Value ? "" : rdr["country"].ToString();
                        SOPaymentRecord.Currency = rdr["currency"] == DBNull.Value ? "" : rdr["currency"].ToString();
                        // Commission is a percentage or a fixed amount depending on
                        // isStaticCommission and SOType, as the amount formulas in writeFile and
                        // initiatePayment show.
                        SOPaymentRecord.Commission = rdr["commission"] == DBNull.Value ? 0 : decimal.Parse(rdr["commission"].ToString());
                        SOPaymentRecord.Tips = rdr["Tips"] == DBNull.Value ? 0 : decimal.Parse(rdr["Tips"].ToString());
                        SOPaymentRecord.RealCommission = rdr["RealCommission"] == DBNull.Value ? 0 : decimal.Parse(rdr["RealCommission"].ToString());
                        SOPaymentRecord.CommissionLimit = rdr["CommissionLimit"] == DBNull.Value ? 0 : decimal.Parse(rdr["CommissionLimit"].ToString());
                        // These optional text fields keep null for NULL columns, unlike the empty
                        // strings used for most others.
                        SOPaymentRecord.AgreementEffectDate = rdr["AgreementEffectDate"] == DBNull.Value ? null : rdr["AgreementEffectDate"].ToString();
                        SOPaymentRecord.CommissionExpiryDate = rdr["CommissionExpiryDate"] == DBNull.Value ? null : rdr["CommissionExpiryDate"].ToString();
                        SOPaymentRecord.CommissionAgreementEffectDate = rdr["CommissionAgreementEffectDate"] == DBNull.Value ? null : rdr["CommissionAgreementEffectDate"].ToString();
                        SOPaymentRecord.TranType = rdr["TranType"] == DBNull.Value ? null : rdr["TranType"].ToString();
                        SOPaymentRecord.SenderName = rdr["SenderName"] == DBNull.Value ? null : rdr["SenderName"].ToString();
                        // Boolean.Parse on the bit column's text. NULL means a non-wallet standing
                        // order.
                        SOPaymentRecord.isWalletSO = rdr["isWalletSO"] == DBNull.Value ? false : Boolean.Parse(rdr["isWalletSO"].ToString());

                        // The decrypted value must be at least 10 characters long, or Substring
                        // throws and the whole list is lost. For a 22-character account number,
                        // characters 13 to 22 become the debit account.
                        string IXRIRIOAccountNoNoEncr = lobjAES.AesDecryptString(IXRIRIOAccountNo, "");
                        SOPaymentRecord.DebitAccountNumber =  IXRIRIOAccountNoNoEncr.Substring(IXRIRIOAccountNoNoEncr.Length - 10);
                        // The execution date is today in yyyy-MM-dd, the same value
                        // initiatePayment puts into DetailsofPayment.
                        SOPaymentRecord.ExecutionDateOfPayment = DateTime.Now.ToString("yyyy-MM-dd");
                        // Fixed purpose code for every record.
                        SOPaymentRecord.PurposeOfPaymentCode = "000";
                        // initiatePayment builds EndToEndId from this value minus its first six
                        // characters, so it must be at least six characters long.
                        SOPaymentRecord.TransactionUniqueNumber = rdr["TranSimID"] == DBNull.Value ? "" : rdr["TranSimID"].ToString();
                        SOPaymentRecord.PaymentDetails = rdr["ReasonForTransfer"] == DBNull.Value ? null : rdr["ReasonForTransfer"].ToString();
                        SOPaymentRecord.BankBIC = rdr["BIC"] == DBNull.Value ? "" : rdr["BIC"].ToString();
                        SOPaymentRecord.BankName = rdr["BankName"] == DBNull.Value ? "" : rdr["BankName"].ToString();
                        // The receiver phone is decrypted with its own key, like the IBAN above.
                        SOPaymentRecord.ReceiverPhone = lobjAES.AesDecryptString((rdr["ReceiverPhone"] == DBNull.Value ? "" : rdr["ReceiverPhone"].ToString()), "<PHONE_KEY>");
                        // Two-digit-year layout, matching what updateMerchantLastSODate writes.
                        // NULL or empty text becomes DateTime.Min.
                        SOPaymentRecord.LastSOExecutionDate = rdr["LastSOExecutionDate"] == DBNull.Value ? DateTime.MinValue : String.IsNullOrEmpty(rdr["LastSOExecutionDate"].ToString()) ? DateTime.MinValue : DateTime.ParseExact(rdr["LastSOExecutionDate"].ToString(), "yyMMddHHmmssfff", null);
                        SOPaymentRecord.SOMinAmount_LimitDays = (rdr["SOMinAmount_LimitDays"] == DBNull.Value ? 0 : Int32.Parse(rdr["SOMinAmount_LimitDays"].ToString()));
                        SOPaymentRecord.isStaticCommission = (rdr["isStaticCommission"] == DBNull.Value ? false : Boolean.Parse(rdr["isStaticCommission"].ToString()));

                        // Discount and card type are copied without being used by the shown
                        // payment formulas.
                        SOPaymentRecord.PhiloDiscount = rdr["PhiloDiscount"] == DBNull.Value ? 0 : decimal.Parse(rdr["PhiloDiscount"].ToString());
                        SOPaymentRecord.PhiloCardType = rdr["PhiloCardType"] == DBNull.Value ? "" : rdr["PhiloCardType"].ToString();
                        SOPaymentRecord.TrxDate = rdr["TrxDate"] == DBNull.Value ? "" : rdr["TrxDate"].ToString();


                        soPaymentRecords.Add(SOPaymentRecord);
                    }
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getMerchantPaymentsHistory", "DBConnection", "Closed", DateTime.Now);
                }
                // With tracing, the full record list, including decrypted IBANs and phones, is
                // serialized into the log.
                if (isTrace)
                {
                    Log("getMerchantPaymentsHistory", "END", "List : " + serializeToJSON(soPaymentRecords) , DateTime.Now);

                }
                Log("getMerchantPaymentsHistory", "END", "List size : " + soPaymentRecords.Count, DateTime.Now);
                return soPaymentRecords;
            }
            catch (Exception e)
            {
                Log("getMerchantPaymentsHistory", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                // One bad row, for example an unparsable date, returns null for the whole batch.
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Uses the shared JavaScriptSerializer, which throws when the output exceeds its
        /// MaxJsonLength or the nesting exceeds its recursion limit. Callers inside try blocks turn
        /// that into their error return.
        /// </summary>
        public string serializeToJSON(object obj)
        {
            return JSONserializer.Serialize(obj);
        }

        /// <summary>
        /// Throws on malformed input. createAPIToken, initiatePayment and submitPayment rely on
        /// that exception to detect non-JSON responses.
        /// </summary>
        public T deserializeJSON<T>(string str)
        {
            return JSONserializer.Deserialize<T>(str);
        }

        /// <summary>
        /// Reads the newest SOExec_Config row, the one with the highest id, into an SOExec_Config
        /// object. On an empty table it returns an object with default field values; null means an
        /// error. NULL time columns become the text 00, and a NULL EOWDay becomes FRIDAY.
        /// </summary>
        public SOExec_Config getSOConfig()
        {
            SOExec_Config SOConfig = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                Log("getSOConfig", "START", "No Parameters are available", DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                SOConfig = new SOExec_Config();
                // Configuration is versioned by inserting rows, and only the one with the highest
                // id counts.
                string lstrSql = "select top 1 * from SOExec_Config order by id desc";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getSOConfig", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                rdr = cmd.ExecuteReader();
                // The object is created before the query, so an empty table returns it with unset
                // fields, not null.
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        SOConfig.id = rdr["id"] == DBNull.Value ? 0 : Int32.Parse(rdr["id"].ToString());
                        // Int32.Parse of the text value, so delays must be whole numbers within
                        // the int range.
                        SOConfig.srv_EOBDMsTimeDelay = rdr["srv_EOBDMsTimeDelay"] == DBNull.Value ? 0 : Int32.Parse(rdr["srv_EOBDMsTimeDelay"].ToString());
                        SOConfig.srv_RTMsTimeDelay = rdr["srv_RTMsTimeDelay"] == DBNull.Value ? 0 : Int32.Parse(rdr["srv_RTMsTimeDelay"].ToString());
                        SOConfig.srv_ScheduledMsTimeDelay = rdr["srv_ScheduledMsTimeDelay"] == DBNull.Value ? 0 : Int32.Parse(rdr["srv_ScheduledMsTimeDelay"].ToString());
                        SOConfig.srv_RecMsTimeDelay = rdr["srv_RecMsTimeDelay"] == DBNull.Value ? 0 : Int32.Parse(rdr["srv_RecMsTimeDelay"].ToString());
                        SOConfig.srv_EOWMsTimeDelay = rdr["srv_EOWMsTimeDelay"] == DBNull.Value ? 0 : Int32.Parse(rdr["srv_EOWMsTimeDelay"].ToString());
                        // These two dates use yyyyMMddHHmmss without milliseconds, unlike the
                        // 17-digit timestamps elsewhere.
                        SOConfig.dateCreated = rdr["dateCreated"] == DBNull.Value ? DateTime.MinValue : rdr["dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["dateCreated"].ToString(), "yyyyMMddHHmmss", null);
                        SOConfig.dateTreated = rdr["dateTreated"] == DBNull.Value ? DateTime.MinValue : rdr["dateTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["dateTreated"].ToString(), "yyyyMMddHHmmss", null);
                        // Parsed as an integer, so a fractional minutes value such as 7.5 throws
                        // here, although the Global field is a double.
                        SOConfig.srv_minutesToNotifyMaintenance = rdr["srv_minutesToNotifyMaintenance"] == DBNull.Value ? 0 : Int32.Parse(rdr["srv_minutesToNotifyMaintenance"].ToString());
                        SOConfig.srv_autoSwitch = rdr["srv_autoSwitch"] == DBNull.Value ? false : Boolean.Parse(rdr["srv_autoSwitch"].ToString());

                        // The text 00 stands in for a missing time, so consumers of EOBDTime and
                        // its siblings receive a two-character value rather than null.
                        SOConfig.EOBDTime = rdr["EOBDTime"] == DBNull.Value ? "00" : rdr["EOBDTime"].ToString();
                        SOConfig.EOWTime = rdr["EOWTime"] == DBNull.Value ? "00" : rdr["EOWTime"].ToString();
                        SOConfig.ScheduledTime = rdr["ScheduledTime"] == DBNull.Value ? "00" : rdr["ScheduledTime"].ToString();
                        SOConfig.ExtTrsfTime = rdr["ExtTrsfTime"] == DBNull.Value ? "00" : rdr["ExtTrsfTime"].ToString();
                        // FRIDAY is the fallback day when the column is NULL.
                        SOConfig.EOWDay = rdr["EOWDay"] == DBNull.Value ? "FRIDAY" : rdr["EOWDay"].ToString();
                        SOConfig.ContactPhoneNumber = rdr["ContactPhoneNumber"] == DBNull.Value ? "" : rdr["ContactPhoneNumber"].ToString();


                    }
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getSOConfig", "DBConnection", "Closed", DateTime.Now);
                }
                // The whole configuration is serialized into the END log row.
                Log("getSOConfig", "END", "Returned Configuration : " + serializeToJSON(SOConfig), DateTime.Now);
                return SOConfig;
            }
            catch (Exception e)
            {
                Log("getSOConfig", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Reads the newest SysConfig row into a SysConfig object. An empty table yields an object
        /// with default values, and an error yields null.
        /// </summary>
        public SysConfig getSysConfig()
        {
            SysConfig sysConfig = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                Log("getSysConfig", "START", "No Parameters are available", DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                sysConfig = new SysConfig();
                // Like getSOConfig, only the row with the highest id is used.
                string lstrSql = "select top 1 * from SysConfig order by id desc";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getSysConfig", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // The null check reads column ID and the parse reads id. SqlDataReader's
                        // name lookup falls back to a case-insensitive match, so both find the
                        // same column.
                        sysConfig.ID = (rdr["ID"] == DBNull.Value ? 0 : Int32.Parse(rdr["id"].ToString()));
                        sysConfig.mobileNbrsToAlert = rdr["mobileNbrsToAlert"] == DBNull.Value ? "" : rdr["mobileNbrsToAlert"].ToString();
                        sysConfig.emailsToAlert = rdr["emailsToAlert"] == DBNull.Value ? "" : rdr["emailsToAlert"].ToString();

                    }
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getSysConfig", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getSysConfig", "END", "Returned Configuration : " + serializeToJSON(sysConfig), DateTime.Now);
                return sysConfig;
            }
            catch (Exception e)
            {
                Log("getSysConfig", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the newest SMS_Config row. The password is returned as stored, in the encrypted
        /// form that SendDirectSMS later decrypts.
        /// </summary>
        public SMSConfig getSMSConfig()
        {
            SMSConfig SMSConfig = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                Log("getSMSConfig", "START", "No Parameters are available", DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                SMSConfig = new SMSConfig();
                // Only the latest row, by id, is used.
                string lstrSql = "select top 1 * from SMS_Config order by id desc";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getSMSConfig", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        SMSConfig.ID = rdr["ID"] == DBNull.Value ? 0 : Int32.Parse(rdr["ID"].ToString());
                        SMSConfig.SMSSender = rdr["SMSSender"] == DBNull.Value ? "" : rdr["SMSSender"].ToString();
                        // The config object returned carries the password as stored, and the END
                        // row logs it serialized.
                        SMSConfig.SMSPassword = rdr["SMSPassword"] == DBNull.Value ? "" : rdr["SMSPassword"].ToString();
                        SMSConfig.SMSUsername = rdr["SMSUsername"] == DBNull.Value ? "" : rdr["SMSUsername"].ToString();
                        SMSConfig.SMSSenderID = rdr["SMSSenderID"] == DBNull.Value ? "" : rdr["SMSSenderID"].ToString();

                    }
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getSMSConfig", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getSMSConfig", "END", "Returned Configuration : " + serializeToJSON(SMSConfig), DateTime.Now);
                return SMSConfig;
            }
            catch (Exception e)
            {
                Log("getSMSConfig", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// A service may run only when its status is ON, ignoring case and surrounding white space.
        /// A null status throws.
        /// </summary>
        private bool doContinueProcess(string status)
        {
            return status.Trim().ToUpper().Equals("ON");
        }
        /// <summary>
        /// Heartbeat and failover check run by each service instance. It first stamps this
        /// service's srv_dateProcessed, then loads all SOExec_SrvDetails rows. It returns true when
        /// this service's row is ON or when this call switched this service ON in place of a stale
        /// one. For each stale service it either takes over by priority and notifies (with
        /// srv_autoSwitch) or only pushes a notification. Errors are logged, and the value reached
        /// so far is returned.
        /// </summary>
        public bool checkSrvMaintenanceAndProcess()
        {
            bool returnValue = false;

            try
            {
                Log("checkSrvMaintenanceAndProcess", "START", "service name = " + srvName, DateTime.Now);
                // Stamping first means that, if the update succeeds, this service never looks
                // stale to itself in the list read next.
                string updateDateProcessedresp = updateService("srv_dateProcessed", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                // updateService answers True, False or error. The two failure answers are only
                // logged, and the check goes on.
                if (updateDateProcessedresp.Trim().ToLower().Equals("error") || updateDateProcessedresp.Trim().ToLower().Equals("false"))
                {
                     Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update dateProcessed for " + srvName, DateTime.Now);
                }

                // The list is read once, and later decisions in the loop use this snapshot, not
                // the state after any switch.
                var elriDorServicesList = getelriDorServicesDetails();
                // An empty or failed read returns false, so the service skips its processing for
                // this run.
                if (elriDorServicesList != null && elriDorServicesList.Count != 0)
                {
                    foreach (var srvInstance in elriDorServicesList)
                    {
                        // This service's own row is found by a trimmed, case-insensitive name
                        // match.
                        if (srvInstance.srv_name.Trim().ToLower().Equals(srvName.Trim().ToLower()))
                        {
                            // Once true it stays true, so a later switch cannot turn it back to
                            // false.
                            if (!returnValue)
                                returnValue = doContinueProcess(srvInstance.srv_status);
                        }

                        // This branch runs for every row, including this service's own row.
                        if (srv_autoSwitch)
                        {
                            // A service counts as down when it is ON and has not stamped within
                            // srv_minutesToNotifyMaintenance minutes. With 10 minutes and a last
                            // stamp 12 minutes ago, it qualifies. A missing stamp reads as
                            // DateTime.Min and always qualifies.
                            if ((srvInstance.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now) && srvInstance.srv_status.Trim().ToUpper().Equals("ON"))
                            {
                                // Looks up this service's own row by an exact, case-sensitive
                                // match on srv_name.
                                Predicate<WindowsServiceDescription> predicate = s => s.srv_name == srvName;
                                WindowsServiceDescription srvObject = elriDorServicesList.Find(predicate);

                                string autoSwitchSrvResp = "";
                                // When this service's row cannot be found, nothing is switched and
                                // the error branch at the end logs it.
                                if (srvObject != null)
                                {
                                    // Priority 1 takes over at once. updateService sets this
                                    // service ON and the stale one OFF in a single batch, and
                                    // returnValue becomes true whatever the update returned.
                                    if (srvObject.priority == 1)
                                    {
                                        Log("checkSrvMaintenanceAndProcess", "ixriRio_SOExec SERVICES STATUS BEFORE SWITCH", serializeToJSON(elriDorServicesList), DateTime.Now);
                                        // The second UPDATE targets srvInstance, the stale service
                                        // found in this iteration.
                                        autoSwitchSrvResp = updateService("srv_status", "ON", srvInstance.srv_name);
                                        if (autoSwitchSrvResp.Trim().ToLower().Equals("error") || autoSwitchSrvResp.Trim().ToLower().Equals("false"))
                                        {
                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update STATUS for " + srvName + " and Down Sevice : " + srvInstance.srv_name, DateTime.Now);
                                        }
                                        // Set to true even when autoSwitchSrvResp is error,
                                        // because the switch attempt was made.
                                        returnValue = true;
                                    }
                                    else if (srvObject.priority == 0)
                                    {
                                        // Priority 0 is the value a NULL priority column maps to
                                        // and is never allowed to take over.
                                        Log("checkSrvMaintenanceAndProcess", "ERROR", "Invalid Priority 0 for current service srvname = " + srvName, DateTime.Now);
                                    }
                                    else
                                    {
                                        // A lower priority (2, 3, ...) takes over only when every
                                        // service with a higher priority is stale too. With
                                        // priority 3, priorities 1 and 2 stamped 20 and 15 minutes
                                        // ago, and a 10-minute threshold, the flag ends true and
                                        // this service switches ON. Had priority 2 stamped 5
                                        // minutes ago, the loop would break with false.
                                        bool priorityCorrectness = false;
                                        Predicate<WindowsServiceDescription> higherPriorityPredicate = null;
                                        WindowsServiceDescription higherPrioritySrvObject = null;

                                        //i starts from 1 to srvObject.priority -1
                                        for (int i = 1; i < srvObject.priority; i++)
                                        {
                                            // The lambda captures the loop variable i. Find runs
                                            // at once within the same iteration, so it sees the
                                            // current value.
                                            higherPriorityPredicate = s => s.priority == i;
                                            higherPrioritySrvObject = elriDorServicesList.Find(higherPriorityPredicate);

                                            // A missing priority only logs a warning and leaves
                                            // priorityCorrectness unchanged. The flag turns true
                                            // only after some higher-priority service is found
                                            // stale, and the first recent one breaks the loop with
                                            // false.
                                            if (higherPrioritySrvObject != null)
                                            {
                                                // Same staleness rule as for the down service,
                                                // applied here to the higher-priority candidate.
                                                if (higherPrioritySrvObject.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now)
                                                {
                                                    priorityCorrectness = true;
                                                }
                                                else
                                                {
                                                    priorityCorrectness = false;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // Logged once for each missing priority number, so a
                                                // gap of several numbers produces several warnings.
                                                Log("checkSrvMaintenanceAndProcess", "WARNING", "Invalid Priority Sequence - No services with priority between 1 and " + (srvObject.priority - 1) + " were found and current service priority is not 1 - Current service will be turned ON", DateTime.Now);
                                            }
                                        }
                                        // The switch and its notification happen only when every
                                        // higher-priority service that was found is stale.
                                        if (priorityCorrectness)
                                        {
                                            autoSwitchSrvResp = updateService("srv_status", "ON", srvInstance.srv_name);
                                            if (autoSwitchSrvResp.Trim().ToLower().Equals("error") || autoSwitchSrvResp.Trim().ToLower().Equals("false"))
                                            {
                                                Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update STATUS for " + srvName + " and Down Service : " + srvInstance.srv_name, DateTime.Now);
                                            }
                                            returnValue = true;
                                        }
                                    }


                                    // The notification is pushed only when the switch update
                                    // reported True. An error or False result was already logged
                                    // and sends nothing.
                                    if (autoSwitchSrvResp.Trim().ToLower().Equals("true"))
                                    {
                                        //get List
                                        var elriDorServicesListAfterSwitch = getelriDorServicesDetails();
                                        // The list is re-read only so the post-switch state can be
                                        // logged.
                                        Log("checkSrvMaintenanceAndProcess", "ixriRio_SOExec SERVICES STATUS AFTER SWITCH", elriDorServicesListAfterSwitch == null ? "GetsKash_SOExecServicesDetailsReturned NULL" : serializeToJSON(elriDorServicesListAfterSwitch), DateTime.Now);

                                        ModuleNotification moduleMaintenanceNotification = new ModuleNotification();
                                        moduleMaintenanceNotification.subject = "Service " + srvName +" Maintenance";
                                        // Downtime is split from the TimeSpan. One day, three
                                        // hours and 25 minutes since the last stamp reads 1 Days 3
                                        // Hours 25 Minutes.
                                        moduleMaintenanceNotification.body = "AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + srvInstance.srv_name + " not running since " + (DateTime.Now - srvInstance.srv_dateProcessed).Days + " Days " + (DateTime.Now - srvInstance.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - srvInstance.srv_dateProcessed).Minutes + " Minutes. Service " + srvName +" is turned ON instead at priority : "+ srvObject.priority;
                                        moduleMaintenanceNotification.date = DateTime.Now;
                                        moduleMaintenanceNotification.module_name = "ixriRio_SOExec";
                                        // Priority 1 is the value that every notification in this
                                        // class uses.
                                        moduleMaintenanceNotification.priority = 1;

                                        // pushBOModuleNotification returns True, False or error,
                                        // and the check below treats the last two as not notified.
                                        string notifyResp = pushBOModuleNotification(moduleMaintenanceNotification);
                                        // False is compared after trimming and error without
                                        // trimming. pushBOModuleNotification returns neither with
                                        // surrounding spaces.
                                        if (notifyResp.ToLower().Trim().Equals("false") || notifyResp.ToLower().Equals("error"))
                                        {
                                            Log("checkSrvMaintenanceAndProcess", "ERROR","NOT NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + srvInstance.srv_name + " not running since " + (DateTime.Now - srvInstance.srv_dateProcessed).Days + " Days " + (DateTime.Now - srvInstance.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - srvInstance.srv_dateProcessed).Minutes + " Minutes. Service " + srvName + " is turned ON instead at priority : " + srvObject.priority, DateTime.Now); 
                                        
                                        }
                                        else
                                        {
                                            // Success is also logged with event type ERROR. The
                                            // prefix NOTIFIED in the description marks the
                                            // outcome.
                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + srvInstance.srv_name + " not running since " + (DateTime.Now - srvInstance.srv_dateProcessed).Days + " Days " + (DateTime.Now - srvInstance.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - srvInstance.srv_dateProcessed).Minutes + " Minutes. Service " + srvName + " is turned ON instead at priority : " + srvObject.priority, DateTime.Now);
                                        }
                                    }

                                }
                                else
                                {
                                    // No switch and no notification happen when this service's own
                                    // row is missing, even though another service is stale.
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt find current service with srvname = " + srvName, DateTime.Now);
                                }

                                
                            }

                        }
                        //Automatic Switch is OFF
                        else
                        {


                            // Without autoSwitch, every stale service is reported whatever its
                            // status, OFF ones included. The report repeats on each run until that
                            // service stamps again.
                            if ((srvInstance.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now))
                            {
                                ModuleNotification moduleMaintenanceNotification = new ModuleNotification();
                                moduleMaintenanceNotification.subject = "Service Maintenance";
                                // The body names the stale service and its current status, since
                                // nothing is switched in this mode.
                                moduleMaintenanceNotification.body = "AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + srvInstance.srv_name + " not running since " + (DateTime.Now - srvInstance.srv_dateProcessed).Days + " Days " + (DateTime.Now - srvInstance.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - srvInstance.srv_dateProcessed).Minutes + " Minutes. Service " + srvInstance.srv_name + " status is currently " + srvInstance.srv_status;
                                moduleMaintenanceNotification.date = DateTime.Now;
                                moduleMaintenanceNotification.module_name = "ixriRio_SOExec";
                                moduleMaintenanceNotification.priority = 1;

                                // Same True, False or error handling as in the autoSwitch branch.
                                string notifyResp = pushBOModuleNotification(moduleMaintenanceNotification);
                                if (notifyResp.ToLower().Trim().Equals("false") || notifyResp.ToLower().Equals("error"))
                                {
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + srvInstance.srv_name + " not running since " + (DateTime.Now - srvInstance.srv_dateProcessed).Days + " Days " + (DateTime.Now - srvInstance.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - srvInstance.srv_dateProcessed).Minutes + " Minutes. Service " + srvInstance.srv_name + " status is currently " + srvInstance.srv_status, DateTime.Now);

                                }
                                else
                                {
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + srvInstance.srv_name + " not running since " + (DateTime.Now - srvInstance.srv_dateProcessed).Days + " Days " + (DateTime.Now - srvInstance.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - srvInstance.srv_dateProcessed).Minutes + " Minutes. Service " + srvInstance.srv_name + " status is currently " + srvInstance.srv_status, DateTime.Now);
                                }
                            }
                        }
                    }

                }
                else
                {
                    // A null list means the read failed, and an empty one means the table has no
                    // rows. Both block processing for this run.
                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Process will not run : services list nullOrEmpty", DateTime.Now);
                }

                // The final answer the caller uses to decide whether to process this cycle.
                Log("checkSrvMaintenanceAndProcess", "END", "Is Service On = " + returnValue.ToString(), DateTime.Now);
                return returnValue;

            }
            catch (Exception e)
            {
                // An exception still returns the value reached so far, which may already be true.
                Log("checkSrvMaintenanceAndProcess", "ERROR", "Is Service On = " + returnValue.ToString() + " - Exception message : " + e.Message, DateTime.Now);
                return returnValue;
            }
            finally
            {

            }
        }

        /// <summary>
        /// Inserts a notification into Modules_Notifications in the log database, always marked as
        /// a pop-up and unread. Returns True or False from the inserted-id check, or error on
        /// failure. Callers compare the lowercased result with false and error.
        /// </summary>
        public string pushBOModuleNotification(ModuleNotification notification)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("pushBOModuleNotification", "START", "notification : " + serializeToJSON(notification), DateTime.Now);

                // Notifications go to the log database, like the audit and log rows.
                conn = new SqlConnection(LogConString);
                cmd = new SqlCommand();
                // output inserted.id returns the new id, and any id of 1 or more counts as added.
                string lstrSql = "insert into Modules_Notifications (module_name, subject,body,priority,date,isNotificationPopUp,isRead,dateGenerated)  output inserted.id values (@module_name, @subject,@body,@priority,@date,@isNotificationPopUp,@isRead,@dateGenerated) ";


                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("pushBOModuleNotification", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@module_name", notification.module_name);
                cmd.Parameters.AddWithValue("@subject", notification.subject);
                cmd.Parameters.AddWithValue("@body", notification.body);
                cmd.Parameters.AddWithValue("@priority", notification.priority);
                // date is passed as a DateTime, while dateGenerated below is text in
                // yyyyMMddHHmmssfff form, so the two columns have different types.
                cmd.Parameters.AddWithValue("@date", notification.date);
                // Every notification is flagged as a pop-up and unread. Nothing in this method
                // lets a caller change that.
                cmd.Parameters.AddWithValue("@isNotificationPopUp", true);
                cmd.Parameters.AddWithValue("@isRead", false);
                cmd.Parameters.AddWithValue("@dateGenerated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                int inserted = (Int32)cmd.ExecuteScalar();
                conn.Close();
                // bool.ToString gives True or False with a capital letter, so callers lowercase
                // before comparing.
                string responseValue = (inserted >= 1).ToString();
                if (isTrace)
                {
                    Log("pushBOModuleNotification", "DBConnection", "Closed", DateTime.Now);

                }

                Log("pushBOModuleNotification", "END", "Notification Added :  " + responseValue+ ", GeneratedID : " + inserted, DateTime.Now);
                // Returned as text so that one return type covers True, False and error.
                return responseValue;
            }
            catch (Exception e)
            {
                Log("pushBOModuleNotification", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Updates one column (srv_dateProcessed or srv_status) of this service's row in
        /// SOExec_SrvDetails. When downSrvName is given, the same batch also sets that service's
        /// status to OFF. Returns True when at least one row changed, False when none did, and
        /// error for an unknown field or a failure.
        /// </summary>
        private string updateService(string field, string value, string downSrvName = "")
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                // The optional down service appears in the log only when it was supplied.
                Log("updateService", "START", "Parameters : field = " + field +", value = " + value + ", srvName = " + srvName + (downSrvName.Equals("") ? "" : ", downSrvName  = " + downSrvName), DateTime.Now);

                // The column name is concatenated into the SQL text, because parameters carry only
                // values. In restricts it to the two known column names, compared
                // case-sensitively.
                if (!In(field, "srv_dateProcessed", "srv_status"))
                {
                    Log("updateService", "ERROR", "Invalid field : " + field, DateTime.Now);
                    return "error";
                }

                // The business connection string is used, so the service table lives beside the
                // payment tables.
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();

                
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updateService", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                // Stays 0 when no row matches srvName, which yields False.
                int updated = 0;
                // The empty string is the default that means no down service, so only this
                // service's row changes.
                if (downSrvName.Equals(""))
                {
                    // Only this service's row, selected by srvName, is updated.
                    string lstrSql = "update SOExec_SrvDetails set " + field + " =@value where srv_name=@srvName";
                    cmd.CommandText = lstrSql;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                    updated = (Int32)cmd.ExecuteNonQuery();

                }
                else
                {
                    // Two UPDATE statements run in one command without a transaction.
                    // ExecuteNonQuery returns their combined row count, so True shows only that at
                    // least one of them changed a row.
                    string lstrSql =
                              @"update SOExec_SrvDetails set " + field + @" =@value where srv_name=@srvName
                              update SOExec_SrvDetails set srv_status =@OFF where srv_name=@downSrvName ";
                    cmd.CommandText = lstrSql;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@value", value);
                    // OFF is sent as a parameter value, so the down service always ends with
                    // exactly that text.
                    cmd.Parameters.AddWithValue("@OFF", "OFF");
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                    cmd.Parameters.AddWithValue("@downSrvName", downSrvName);

                    // The row count covers both statements, as ExecuteNonQuery adds up the rows
                    // affected across the batch.
                    updated = cmd.ExecuteNonQuery();
                }
               
               


                conn.Close();
                // The bool is turned into True or False text for the caller.
                string responseValue = (updated >= 1).ToString();
                if (isTrace)
                {
                    Log("updateService", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updateService", "END", "Update Status : " + responseValue, DateTime.Now);

                return responseValue;

            }
            catch (Exception e)
            {
                Log("updateService", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

            }
        }

        /// <summary>
        /// Reads every row of SOExec_SrvDetails into WindowsServiceDescription objects for
        /// checkSrvMaintenanceAndProcess. Returns null on error and an empty list for an empty
        /// table.
        /// </summary>
        private List<WindowsServiceDescription> getelriDorServicesDetails()
        {
            List<WindowsServiceDescription> srvList = null;
            WindowsServiceDescription windowsDescription = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                Log("getsKash_SOServicesDetails", "START", "No Parameters are available", DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                srvList = new List<WindowsServiceDescription>();
                // No filter, so every registered service instance is compared in the failover
                // loop.
                string lstrSql = "select * from SOExec_SrvDetails ";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getsKash_SOServicesDetails", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        windowsDescription = new WindowsServiceDescription();
                        windowsDescription.id = rdr["id"] == DBNull.Value ? 0 : Int32.Parse(rdr["id"].ToString());
                        // Dates use yyyyMMddHHmmssfff. NULL or empty text becomes DateTime.Min,
                        // which makes that service look stale in the failover check.
                        windowsDescription.srv_dateCreated = rdr["srv_dateCreated"] == DBNull.Value ? DateTime.MinValue : rdr["srv_dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["srv_dateCreated"].ToString(), "yyyyMMddHHmmssfff", null);
                        // This is the heartbeat column that updateService stamps, so its layout
                        // must match what checkSrvMaintenanceAndProcess writes.
                        windowsDescription.srv_dateProcessed = rdr["srv_dateProcessed"] == DBNull.Value ? DateTime.MinValue :  rdr["srv_dateProcessed"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["srv_dateProcessed"].ToString(), "yyyyMMddHHmmssfff", null);
                        windowsDescription.srv_name = rdr["srv_name"] == DBNull.Value ? "" : rdr["srv_name"].ToString();
                        windowsDescription.srv_status = rdr["srv_status"] == DBNull.Value ? "" : rdr["srv_status"].ToString();
                        windowsDescription.srv_TreatedBy = rdr["srv_TreatedBy"] == DBNull.Value ? 0 : Int32.Parse(rdr["srv_TreatedBy"].ToString());
                        // A NULL priority becomes 0, which the failover logic rejects as invalid.
                        windowsDescription.priority = rdr["priority"] == DBNull.Value ? 0 : Int32.Parse(rdr["priority"].ToString());
                        srvList.Add(windowsDescription);
                    }
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getsKash_SOServicesDetails", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getsKash_SOServicesDetails", "END", "Returned services : " + serializeToJSON(srvList), DateTime.Now);
                return srvList;
            }
            catch (Exception e)
            {
                Log("getsKash_SOServicesDetails", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a SO_History row for a standing order, always with IsExecuted false and
        /// DateCreated set to now. Returns True, False or error. An empty XLSFilePath is stored as
        /// NULL.
        /// </summary>
        public string pushStandingOrder(StandingOrder so)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("pushStandingOrder", "START", "StandingOrder : " + serializeToJSON(so), DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                // output inserted.id returns the new history id, but only the success flag reaches
                // the caller.
                string lstrSql = "insert into SO_History (MerchantID, MerchantSOID,IBAN,SOType,TotalAmount,TotalNbrOfRecords,DateCreated,XLSFilePath,MapToTrans,IsExecuted,SOUniqueNumber,TotalCommission)  output inserted.id values (@MerchantID, @MerchantSOID,@IBAN,@SOType,@TotalAmount,@TotalNbrOfRecords,@DateCreated,@XLSFilePath,@MapToTrans,@IsExecuted,@SOUniqueNumber,@TotalCommission) ";


                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("pushStandingOrder", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@MerchantID", so.MerchantID);
                cmd.Parameters.AddWithValue("@MerchantSOID", so.MerchantSOID);
                cmd.Parameters.AddWithValue("@IBAN", so.IBAN);
                cmd.Parameters.AddWithValue("@SOType", so.SOType);
                cmd.Parameters.AddWithValue("@TotalAmount", so.TotalAmount);
                // AddWithValue with a null value leaves the parameter without a value and the
                // insert fails. An empty or null path is therefore sent as DBNull.Value.
                if (String.IsNullOrEmpty(so.XLSFilePath))
                {
                    cmd.Parameters.AddWithValue("@XLSFilePath", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@XLSFilePath", so.XLSFilePath);
                }
                cmd.Parameters.AddWithValue("@MapToTrans", so.MapToTrans);
                cmd.Parameters.AddWithValue("@TotalNbrOfRecords", so.TotalNbrOfRecords);
                // The creation time comes from the client clock, in the same layout
                // getPendingStandingOrders parses.
                cmd.Parameters.AddWithValue("@DateCreated",DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                // Every new history row starts as not executed, whatever the StandingOrder object
                // holds.
                cmd.Parameters.AddWithValue("@IsExecuted", false);
                cmd.Parameters.AddWithValue("@SOUniqueNumber", so.SOUniqueNumber);
                cmd.Parameters.AddWithValue("@TotalCommission", so.TotalCommission);
                int inserted = (Int32)cmd.ExecuteScalar();
                conn.Close();
                string responseValue = (inserted >= 1).ToString();
                if (isTrace)
                {
                    Log("pushStandingOrder", "DBConnection", "Closed", DateTime.Now);
                }

                Log("pushStandingOrder", "END", "so Added  :  " + responseValue+ ", GeneratedID : " + inserted, DateTime.Now);
                return responseValue;
            }
            catch (Exception e)
            {
                Log("pushStandingOrder", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Reads all SysAccounts rows with status active. Returns an empty list when none match,
        /// and null on error.
        /// </summary>
        public List<SysAccount> getSysAccounts()
        {
            List<SysAccount> accounts = null;
            SysAccount account = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                Log("getSysAccounts", "START", "No Parameters are available", DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                accounts = new List<SysAccount>();
                // The status value is a parameter, so the comparison follows the column's
                // collation.
                string lstrSql = "select * from SysAccounts where status = @status";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getSysAccounts", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                cmd.Parameters.Clear();
                // The text active is the only status this method loads.
                cmd.Parameters.AddWithValue("@status", "active");
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        account = new SysAccount();
                        account.id = rdr["ID"] == DBNull.Value ? 0 : Int32.Parse(rdr["ID"].ToString());
                        account.Description = rdr["Description"] == DBNull.Value ? "" : rdr["Description"].ToString();
                        account.AccountNo = rdr["AccountNo"] == DBNull.Value ? "" : rdr["AccountNo"].ToString();
                        account.Balance = rdr["Balance"] == DBNull.Value ? 0 : decimal.Parse(rdr["Balance"].ToString());
                        account.Status = rdr["Status"] == DBNull.Value ? "" : rdr["Status"].ToString();
                        // DateChanged uses the two-digit-year layout.
                        account.DateChanged = rdr["DateChanged"] == DBNull.Value ?  DateTime.MinValue : rdr["DateChanged"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["DateChanged"].ToString(), "yyMMddHHmmssfff", null);
                        accounts.Add(account);
                    }
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getSysAccounts", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getSysAccounts", "END", "Returned list : " + serializeToJSON(accounts), DateTime.Now);
                return accounts;
            }
            catch (Exception e)
            {
                Log("getSysAccounts", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Sets isReconciled on one or more transactions identified by TranSimID. Comma-separated
        /// input is split, and each id becomes its own parameter. Returns True when at least one
        /// row changed, False when none did, and error on failure.
        /// </summary>
        public string updateTransactionReconciliationStatus(string tranSimID, int reconciliationStatus)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;

            try
            {
                Log("updateTransactionReconciliationStatus", "START", "Parameters : tranSimID = " + tranSimID + ", reconciliationStatus = " + reconciliationStatus, DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                string lstrSql = "";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updateTransactionReconciliationStatus", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                // A single id without commas takes the simpler branch below.
                if (tranSimID.Contains(","))
                {
                    // Values are not checked for emptiness. "11,,12" yields an empty-string
                    // parameter in the middle.
                    string[] tranSimIDs = tranSimID.Split(',');
                    List<string> parameterNames = new List<string>();
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@isReconciled", reconciliationStatus);
                    for (int k = 0; k < tranSimIDs.Length; k++)
                    {
                        // For "11, 12,13" this produces @tranSimID0, @tranSimID1 and @tranSimID2
                        // with the trimmed values 11, 12 and 13.
                        parameterNames.Add("@tranSimID" + k);
                        cmd.Parameters.AddWithValue("@tranSimID" + k, tranSimIDs[k].Trim());
                    }
                    // Only the generated parameter names are concatenated into the SQL text. The
                    // ids themselves travel as values.
                    lstrSql = "Update transactions set isReconciled=@isReconciled where transimID in (" + string.Join(",", parameterNames) + ") ";
                    cmd.CommandText = lstrSql;
                }
                else
                {
                    // The single-id path does not trim, so surrounding spaces stay part of the
                    // value.
                    lstrSql = "Update transactions set isReconciled=@isReconciled where transimID=@tranSimID ";
                    cmd.CommandText = lstrSql;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@isReconciled", reconciliationStatus);
                    cmd.Parameters.AddWithValue("@tranSimID", tranSimID);
                }
                
                int updated = cmd.ExecuteNonQuery();
                conn.Close();
                // With several ids, True appears as soon as any one of them matched.
                string responseValue = (updated >= 1).ToString();
                if (isTrace)
                {
                    Log("updateTransactionReconciliationStatus", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updateTransactionReconciliationStatus", "END", "Rows Affected : " + updated, DateTime.Now);

                return responseValue;
            }
            catch (Exception e)
            {
                Log("updateTransactionReconciliationStatus", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Stamps LASTSODATE with now on every active merchant_so row of the merchant. Returns True
        /// when at least one row changed.
        /// </summary>
        public string updateMerchantLastSODate(int merchantID)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            AESEncDecryption lobjAES = new AESEncDecryption();
            try
            {
                Log("updateMerchantLastSODate", "START", "merchantID : " + merchantID, DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                // Only rows with STATUS ACTIVE change, so a merchant with several active orders
                // gets all of them stamped.
                string lstrSql = @" UPDATE merchant_so
                                    SET LASTSODATE = @LASTSODATE                                  
                                      where  merchantID = @merchantID AND STATUS='ACTIVE'";

                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updateMerchantLastSODate", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@merchantID", merchantID);
                // The two-digit-year layout matches the LastSOExecutionDate parsing in
                // getMerchantPaymentsHistory.
                cmd.Parameters.AddWithValue("@LASTSODATE", DateTime.Now.ToString("yyMMddHHmmssfff"));
                int updated = cmd.ExecuteNonQuery();
                conn.Close();
                // False means the merchant had no active standing order row.
                string responseValue = (updated >= 1).ToString();
                if (isTrace)
                {
                    Log("updateMerchantLastSODate", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updateMerchantLastSODate", "END", "Rows Affected : " + updated, DateTime.Now);

                return responseValue;
            }
            catch (Exception e)
            {
                Log("updateMerchantLastSODate", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Finds the active standing order that matches name, IBAN and bank BIC, and returns
        /// merchantId,soId as text. Returns an empty string when nothing matches, and error on
        /// failure.
        /// </summary>
        public string getMerchantAndSO(string MerchantName, string MerchantIBAN, string MerchantBICCode)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            AESEncDecryption lobjAES = new AESEncDecryption();
            try
            {
                string MerchantAndSO = "";
                Log("getMerchantAndSO", "START", "MerchantName : " + MerchantName + ", MerchantIBAN : " + MerchantIBAN + ", MerchantBICCode : " + MerchantBICCode, DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getMerchantAndSO", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                // Name and IBAN are matched on the SO row, and the BIC through the bank joined by
                // BANKID.
                cmd.CommandText = "SELECT M.MERCHANTID, SO.ID FROM MERCHANT_MASTER M INNER JOIN MERCHANT_SO SO ON SO.MERCHANTID=M.MERCHANTID INNER JOIN EXTERNAL_TRANSFER_BANKS B ON B.ID=SO.BANKID " +
                    "WHERE B.BIC=@BICCODE AND SO.NAME=@NAME AND SO.IBAN=@IBAN AND SO.STATUS='ACTIVE'";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@NAME", MerchantName);
                // The IBAN column holds encrypted values, so the input is encrypted before
                // comparison. A match requires the encryption to give the same output for the same
                // input and key.
                cmd.Parameters.AddWithValue("@IBAN", lobjAES.AesEncryptString(MerchantIBAN, "<IBAN_KEY>"));
                cmd.Parameters.AddWithValue("@BICCODE", MerchantBICCode);
                
                rdr = cmd.ExecuteReader();

                // Several matches are possible. Each row overwrites the result, so the last one
                // returned is kept.
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // For merchant 15 and SO 42 the result is "15,42". A NULL column leaves
                        // its side empty, as in ",42".
                        MerchantAndSO = (rdr["MERCHANTID"] == DBNull.Value ? "" : rdr["MERCHANTID"].ToString()) + "," + (rdr["ID"] == DBNull.Value ? "" : rdr["ID"].ToString());
                    }
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getMerchantAndSO", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getMerchantAndSO", "END", "Returned Value MerchantID, SO ID: " + MerchantAndSO, DateTime.Now);

                // An empty string means no match, and the text error means failure. Callers must
                // tell these apart.
                return MerchantAndSO;
            }
            catch (Exception e)
            {
                Log("getMerchantAndSO", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                // error is the failure value; an empty string is reserved for no match.
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Sends Message to strMobile through the SOAP SMS service at SMSSender, authenticating
        /// with SMSUsername and the decrypted SMSPassword. Messages of up to 160 characters go as
        /// type 1. Longer ones also carry a hex multipart form built by GetLongMessage and go as
        /// type 2. A comma in strMobile selects broadcast instead of templateSMS. Returns true only
        /// when the first field of the reply is 0.
        /// </summary>
        public bool SendDirectSMS(string strMobile, string Message)
        {
            // Sets TLS 1.2 for the whole process, so every later ServicePointManager-based
            // connection, API calls included, uses it too.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            try
            {
                if (isTrace)
                {
                    Log("SendSmS", "START", "Sending SMS : "+ Message+ " to MobileNo: "+ strMobile, DateTime.Now);

                }

                // The SOAP proxy is created for each call and pointed at the configured URL, not
                // at a compiled-in address.
                ElbaridService lobjElbaridSMS = new ElbaridService();
                // SMSSender holds the service URL, despite its name.
                lobjElbaridSMS.Url = SMSSender;

                AuthHeader lobjVarAuth = new AuthHeader();
                lobjVarAuth.username = SMSUsername;
                AESEncDecryption lobjAES = new AESEncDecryption();
                // The stored password is decrypted with an empty key.
                lobjVarAuth.password = lobjAES.AesDecryptString(SMSPassword, "");
                lobjElbaridSMS.AuthHeaderValue = lobjVarAuth;
                // Separator for the service's reply fields, which the check below splits on.
                string[] arrLine = new string[] { "#!#" };
                Sms lobjSMS = new Sms();
                // The boundary is 160 characters. A 161-character message goes as type 2 with the
                // multipart payload.
                if(Message.Length <= 160)
                {
                    lobjSMS.sms_type_id = "1";
                }
                else
                {
                    // The plain message is still sent in the message field below, alongside the
                    // multipart payload.
                    lobjSMS.unicodeMessage = GetLongMessage(Message);
                    lobjSMS.sms_type_id = "2";
                }
                
                // A comma-separated list of numbers goes to broadcast, and a single number goes to
                // templateSMS.
                lobjSMS.phoneNumber = strMobile;
                lobjSMS.message = Message;
                lobjSMS.priority = "1";
                lobjSMS.notify = "1";
                lobjSMS.senderId = SMSSenderID;
                lobjSMS.vbApp = "SoapRequest";
                lobjSMS.vbIdTime = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                if (isTrace)
                {
                    Log("SendSmS", "lobjSMS", serializeToJSON(lobjSMS), DateTime.Now);

                }

                // The reply is checked by its first field only, whichever operation was called.
                string strResult = strMobile.Contains(",") ? lobjElbaridSMS.broadcast(lobjSMS) : lobjElbaridSMS.templateSMS(lobjSMS);
                bool isSent;
                // The reply is split on #!#, and a reply starting 0#!# counts as sent. An empty or
                // null reply throws inside the try, and the method returns false.
                if (strResult.Split(arrLine, StringSplitOptions.RemoveEmptyEntries)[0] == "0")
                {
                    isSent = true;
                }
                else
                {
                    isSent = false;
                }
                if (isTrace)
                {
                    Log("SendSmS", "END", "SMS Sent to MobileNo: " + strMobile, DateTime.Now);

                }
                return isSent;


            }
            catch (Exception e)
            {
                if (isTrace)
                {
                    Log("SendSmS", "ERROR", "Exception Message : " + e.Message, DateTime.Now);
                }
                // The error is logged only when tracing is on, so failed sends can leave no trace
                // in the logs.
                return false;
            }

        }

        /// <summary>
        /// Builds the hex payload for a multipart SMS. The text is cut into 153-character parts,
        /// and each character becomes at least two hex digits of its Asc code. Each part gets the
        /// fixed header, the part count and the part number in front. At most six parts are built,
        /// and every character beyond 918 goes into the sixth. Returns an empty string on error.
        /// </summary>
        public string GetLongMessage(string strMessage)
        {
            try
            {
                // The same fixed header text goes in front of every part.
                string Header = "050003C8";
                string Pdus;
                string Pdu1 = null;
                string Pdu2 = "";
                string Pdu3 = "";
                string Pdu4 = "";
                string Pdu5 = "";
                string Pdu6 = "";
                string strchar = "";
                string strasciihex;
                long lngasciichar;
                long intEndtochar;
                // Strings.Len gives the character count. Strings.Len(null) is 0, but the Length
                // checks below then throw, and the method returns an empty string.
                int intMessageLength = Microsoft.VisualBasic.Strings.Len(strMessage);
                // Part count: 400 characters give 400 / 153 = 2.61, and the ceiling is 3. It is
                // written as a 0 followed by the count, so a three-part message carries 03.
                Pdus = Math.Ceiling(intMessageLength / 153d).ToString();
                //---------- Pdu1
                if (strMessage.Length >= 153)
                {
                    // Part 1 is built only when the text has at least 153 characters.
                    // SendDirectSMS calls this only for messages longer than 160, so it always
                    // exists there.
                    int j;
                    // Characters 1 to 153, taken one at a time through 1-based positions.
                    for (j = 1; j <= 153; j++)
                    {
                        strchar = strMessage.Substring(j - 1, 1);
                        // Asc returns the character's code in the system's ANSI code page, and Hex
                        // writes it in uppercase hex without padding.
                        lngasciichar = Microsoft.VisualBasic.Strings.Asc(strchar);
                        strasciihex = Microsoft.VisualBasic.Conversion.Hex(lngasciichar);
                        // Single-digit codes are padded, so a tab, code 9, becomes 09. Codes over
                        // FF stay three or four digits long.
                        if (strasciihex.Length < 2)
                        {
                            strasciihex = "0" + strasciihex;
                        }
                        Pdu1 = Pdu1 + strasciihex;
                    }
                    // Only the first part carries the extra leading digits before the header.
                    Pdu1 = "000040" + Header + "0" + Pdus + "01" + Pdu1;
                }
                //-------------- Pdu2
                if (strMessage.Length > 153)
                {
                    // Part 2 holds the next 153 characters, 154 to 306, or up to the end when the
                    // text is shorter.
                    int j;
                    // For a 200-character message the loop stops at 200, so part 2 holds 47
                    // characters.
                    if (strMessage.Length >= 306)
                    {
                        intEndtochar = 306;
                    }
                    else
                    {
                        intEndtochar = strMessage.Length;
                    }
                    // Same character-to-hex conversion as part 1.
                    for (j = 154; j <= intEndtochar; j++)
                    {
                        strchar = strMessage.Substring(j - 1, 1);
                        lngasciichar = Microsoft.VisualBasic.Strings.Asc(strchar);
                        strasciihex = Microsoft.VisualBasic.Conversion.Hex(lngasciichar);
                        if (strasciihex.Length < 2)
                        {
                            strasciihex = "0" + strasciihex;
                        }
                        Pdu2 = Pdu2 + strasciihex;
                    }
                    // Parts after the first carry only the header, the count and their own
                    // two-digit number.
                    Pdu2 = Header + "0" + Pdus + "02" + Pdu2;
                }
                //------------- Pdu3
                if (strMessage.Length > 306)
                {
                    // Parts 3 to 5 repeat the same pattern over characters 307 to 459, 460 to 612
                    // and 613 to 765.
                    int j;
                    if (strMessage.Length >= 459)
                    {
                        intEndtochar = 459;
                    }
                    else
                    {
                        intEndtochar = strMessage.Length;
                    }
                    for (j = 307; j <= intEndtochar; j++)
                    {
                        strchar = strMessage.Substring(j - 1, 1);
                        lngasciichar = Microsoft.VisualBasic.Strings.Asc(strchar);
                        strasciihex = Microsoft.VisualBasic.Conversion.Hex(lngasciichar);
                        if (strasciihex.Length < 2)
                        {
                            strasciihex = "0" + strasciihex;
                        }
                        Pdu3 = Pdu3 + strasciihex;
                    }
                    // Part number 03, and in the same way 04 and 05 for the next two parts.
                    Pdu3 = Header + "0" + Pdus + "03" + Pdu3;
                }
                //------------- Pdu4
                if (strMessage.Length > 459)
                {
                    int j;
                    if (strMessage.Length >= 612)
                    {
                        intEndtochar = 612;
                    }
                    else
                    {
                        intEndtochar = strMessage.Length;
                    }
                    for (j = 460; j <= intEndtochar; j++)
                    {
                        strchar = strMessage.Substring(j - 1, 1);
                        lngasciichar = Microsoft.VisualBasic.Strings.Asc(strchar);
                        strasciihex = Microsoft.VisualBasic.Conversion.Hex(lngasciichar);
                        if (strasciihex.Length < 2)
                        {
                            strasciihex = "0" + strasciihex;
                        }
                        Pdu4 = Pdu4 + strasciihex;
                    }
                    Pdu4 = Header + "0" + Pdus + "04" + Pdu4;
                }
                //------------- Pdu5
                if (strMessage.Length > 612)
                {
                    int j;
                    if (strMessage.Length >= 765)
                    {
                        intEndtochar = 765;
                    }
                    else
                    {
                        intEndtochar = strMessage.Length;
                    }
                    for (j = 613; j <= intEndtochar; j++)
                    {
                        strchar = strMessage.Substring(j - 1, 1);
                        lngasciichar = Microsoft.VisualBasic.Strings.Asc(strchar);
                        strasciihex = Microsoft.VisualBasic.Conversion.Hex(lngasciichar);
                        if (strasciihex.Length < 2)
                        {
                            strasciihex = "0" + strasciihex;
                        }
                        Pdu5 = Pdu5 + strasciihex;
                    }
                    Pdu5 = Header + "0" + Pdus + "05" + Pdu5;
                }
                //------------- Pdu6
                if (strMessage.Length > 765)
                {
                    int j;
                    // The sixth part has no upper bound and takes everything from character 766 to
                    // the end.
                    for (j = 766; j <= strMessage.Length; j++)
                    {
                        strchar = strMessage.Substring(j - 1, 1);
                        lngasciichar = Microsoft.VisualBasic.Strings.Asc(strchar);
                        strasciihex = Microsoft.VisualBasic.Conversion.Hex(lngasciichar);
                        if (strasciihex.Length < 2)
                        {
                            strasciihex = "0" + strasciihex;
                        }
                        Pdu6 = Pdu6 + strasciihex;
                    }
                    // Number 06 is the highest written. No seventh part is built.
                    Pdu6 = Header + "0" + Pdus + "06" + Pdu6;
                }

                // Parts that were not built stay empty strings, so the concatenation holds only
                // the parts that apply, in order.
                string strLongMessage = Pdu1 + Pdu2 + Pdu3 + Pdu4 + Pdu5 + Pdu6;
                // TrimEnd(null) strips any trailing white space.
                return strLongMessage.TrimEnd(null);
            }catch(Exception e)
            {
                Log("GetLongMessage", "Error", "Exception Message : " + e.Message, System.DateTime.Now);
                // An empty payload is returned on failure, and SendDirectSMS still sends the
                // request with it.
                return "";
            }
        }
        /// <summary>
        /// Maps each active merchant's MERCHANTID, as text, to its SOMINAMOUNT. Returns null when
        /// there are no active rows, when any row has a NULL in either column, when a merchant
        /// appears twice, or on any other error. Only a complete clean read returns the dictionary.
        /// </summary>
        public Dictionary<string,decimal> getSOMinAmounts()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            Dictionary<string, decimal> SOMinAmountValue = null;
            AESEncDecryption lobjAES = new AESEncDecryption();
            try
            {
                Log("getSOMinAmount", "START", "No Parameters Available", DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getSOMinAmount", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                // Only ACTIVE standing orders are read, and a merchant with two active rows makes
                // Add throw below.
                cmd.CommandText = "SELECT MERCHANTID,SOMINAMOUNT FROM  MERCHANT_SO  WHERE STATUS='ACTIVE'";
                cmd.Parameters.Clear();
                string userID = "0";
                

                rdr = cmd.ExecuteReader();

                // The dictionary is created only when rows exist, so an empty result returns null
                // rather than an empty dictionary.
                if (rdr.HasRows)
                {
                    SOMinAmountValue = new Dictionary<string, decimal>();
                    while (rdr.Read())
                    {

                        // A single NULL aborts the whole read and returns null, discarding the
                        // entries already collected. The connection is closed before returning.
                        if (rdr["MERCHANTID"] == DBNull.Value) {
                            conn.Close();
                            if (isTrace)
                            {
                                Log("getSOMinAmount", "DBConnection", "Closed", DateTime.Now);
                            }
                            return null;
                        }
                        userID = rdr["MERCHANTID"].ToString();

                        // A NULL minimum amount aborts the read in the same way as a NULL merchant
                        // id.
                        if(rdr["SOMINAMOUNT"] == DBNull.Value)
                        {
                            conn.Close();
                            if (isTrace)
                            {
                                Log("getSOMinAmount", "DBConnection", "Closed", DateTime.Now);
                            }
                            return null;
                        }
                        decimal SOMinAmount = decimal.Parse(rdr["SOMINAMOUNT"].ToString());
                        // Dictionary.Add throws on a duplicate merchant id, and the catch turns
                        // that into null.
                        SOMinAmountValue.Add(userID, SOMinAmount);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    Log("getSOMinAmount", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getSOMinAmount", "END", "Returned Data :  " + serializeToJSON(SOMinAmountValue), DateTime.Now);

                return SOMinAmountValue;
            }
            catch (Exception e)
            {
                Log("getSOMinAmount", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs GetMerchantCommissionCumulation and maps MerchantUserID text to commissionSum.
        /// There are no NULL checks, so a NULL commissionSum fails decimal.Parse and the method
        /// returns null.
        /// </summary>
        public Dictionary<string, decimal> getMerchantCommissionCumulation()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            Dictionary<string, decimal> CommissionCumulation = null;
            AESEncDecryption lobjAES = new AESEncDecryption();
            try
            {
                Log("getMerchantCommissionCumulation", "START", "No Parameters Available", DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getMerchantCommissionCumulation", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                // The procedure takes no parameters, so it decides the merchants and the period
                // covered.
                cmd.CommandText = "GetMerchantCommissionCumulation";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();

                rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    // Add throws on a repeated MerchantUserID, which ends in the catch and returns
                    // null.
                    CommissionCumulation = new Dictionary<string, decimal>();
                    while (rdr.Read())
                    {

                     
                        // ToString of a NULL gives an empty string, which becomes an empty key
                        // rather than an error.
                        string userID = rdr["MerchantUserID"].ToString();

                        // decimal.Parse on the text form of the sum, so a NULL sum throws.
                        decimal commissionAmount = decimal.Parse(rdr["commissionSum"].ToString());

                        CommissionCumulation.Add(userID, commissionAmount);
                    }
                }
                else
                {
                    // With no rows, a one-entry dictionary keyed 1 with value 2 is returned
                    // instead of an empty one.
                    CommissionCumulation = new Dictionary<string, decimal>();
                    CommissionCumulation.Add("1", 2);
                }
                conn.Close();
                if (isTrace)
                {
                    Log("getMerchantCommissionCumulation", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getMerchantCommissionCumulation", "END", "Returned Data :  " + serializeToJSON(CommissionCumulation), DateTime.Now);

                return CommissionCumulation;
            }
            catch (Exception e)
            {
                Log("getMerchantCommissionCumulation", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns this service's isProduction flag from SOExec_SrvDetails as True or False.
        /// Returns an empty string when the row or the value is missing, and error on failure.
        /// </summary>
        public string isServiceOnProduction()
        {
            string environment = "";
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                Log("isServiceOnProduction", "START", "No Parameters are available", DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                // The row is selected by srvName. If several rows share the name, the last one
                // read wins.
                string lstrSql = "select * from SOExec_SrvDetails where srv_name=@srvName ";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("isServiceOnProduction", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@srvName", srvName);
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // Boolean.Parse then ToString normalizes the bit value to True or False.
                        environment = rdr["isProduction"] == DBNull.Value ? "" : Boolean.Parse(rdr["isProduction"].ToString()).ToString();
                    }
                }

                conn.Close();
                if (isTrace)
                {
                    Log("isServiceOnProduction", "DBConnection", "Closed", DateTime.Now);
                }
                Log("isServiceOnProduction", "END", "Returned isServiceOnProduction : " + environment, DateTime.Now);
                return environment;

            }
            catch (Exception e)
            {
                Log("isServiceOnProduction", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                // error is distinct from the empty not-found result.
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Reads every Utilities row as key, value and isProduction flag. Returns an empty list
        /// when there are none, and null on error.
        /// </summary>
        public List<Utility> getAppUtilities()
        {
            List<Utility> utilities = null;
            Utility utility = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                Log("getAppUtilities", "START", "No Parameters are available", DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                utilities = new List<Utility>();
                // All rows are returned. Splitting them into test and production sets is left to
                // the caller.
                string lstrSql = "select * from Utilities";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getAppUtilities", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@status", "active");
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        utility = new Utility();
                        utility.id = rdr["id"] == DBNull.Value ? 0 : Int32.Parse(rdr["id"].ToString());
                        utility.utilityKey = rdr["utilityKey"] == DBNull.Value ? "" : rdr["utilityKey"].ToString();
                        utility.utilityValue = rdr["utilityValue"] == DBNull.Value ? "" : rdr["utilityValue"].ToString();
                        // A NULL flag counts as not production.
                        utility.isProduction = rdr["isProduction"] == DBNull.Value ? false : Boolean.Parse(rdr["isProduction"].ToString());
                        utilities.Add(utility);
                    }
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getAppUtilities", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getAppUtilities", "END", "Returned Utilities : " + serializeToJSON(utilities), DateTime.Now);
                return utilities;
            }
            catch (Exception e)
            {
                Log("getAppUtilities", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Reads every Merchant_Customizations row. The SOReportCustomizations column is
        /// deserialized from JSON into a string dictionary, and null is kept for NULL.
        /// </summary>
        public List<CustomizedMerchant> getCustomizedMerchants()
        {
            List<CustomizedMerchant> customizedMerchants = null;
            CustomizedMerchant customizedMerchant = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                Log("getCustomizedMerchants", "START", "No Parameters are available", DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                customizedMerchants = new List<CustomizedMerchant>();
                string lstrSql = "select * from Merchant_Customizations ";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getCustomizedMerchants", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                cmd.Parameters.Clear();
                
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        customizedMerchant = new CustomizedMerchant();
                        customizedMerchant.MerchantID = rdr["MerchantID"] == DBNull.Value ? 0 : Int32.Parse(rdr["MerchantID"].ToString());
                        customizedMerchant.ObjectFormat = rdr["ObjectFormat"] == DBNull.Value ? "" : rdr["ObjectFormat"].ToString();
                        // Malformed JSON in any one row throws and makes the whole method return
                        // null.
                        customizedMerchant.SOReportCustomizations = rdr["SOReportCustomizations"] == DBNull.Value ? null : deserializeJSON<Dictionary<string, string>>(rdr["SOReportCustomizations"].ToString());
                        customizedMerchants.Add(customizedMerchant);
                    }
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getCustomizedMerchants", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getCustomizedMerchants", "END", "Returned Merchants : " + serializeToJSON(customizedMerchants), DateTime.Now);
                return customizedMerchants;
            }
            catch (Exception e)
            {
                Log("getCustomizedMerchants", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        #region PaymentInititate

        /// <summary>
        /// Creates a payment at the bank API for one SOPaymentRecord. When the API returns a
        /// PaymentId, it stores the payment with pushPaymentToDB and submits it at once through
        /// submitPayment. Returns one of the status texts assigned below, or error when an
        /// exception escapes, for example from a null Amount or a TransactionUniqueNumber shorter
        /// than six characters.
        /// </summary>
        public string initiatePayment(SOPaymentRecord SOPayment, string SOType)
        {
            // The default status, kept when no later branch replaces it.
            string returnValue = "Payment Initiation Not Completed";
            try
            {
                Log("initiatePayment", "START", "SOType:"+ SOType+", Transaction : " + serializeToJSON(SOPayment), DateTime.Now);

                AESEncDecryption lobjAES = new AESEncDecryption();
                // The Russia block is always sent with every field empty.
                Russia Russia = new Russia
                {
                    BenBankCentralBankAccount = "",
                    BeneficiaryType = "",
                    BIKCode = "",
                    IIN = "",
                    KPP = "",
                    VOCode = ""
                };
                // The beneficiary name loses its line breaks and goes through convertGreekToLatin.
                // A null BeneficiaryName throws at Replace.
                BeneficiaryDetails beneficiaryDetails = new BeneficiaryDetails()
                {
                    BeneficiaryAddress = "",
                    BeneficiaryBankAddress = "",
                    BeneficiaryBankBIC = SOPayment.BankBIC, 
                    BeneficiaryName = convertGreekToLatin(SOPayment.BeneficiaryName.Replace(Environment.NewLine, "")),
                    BeneficiaryBankBranch = "", 
                    BeneficiaryBankName = SOPayment.BankName, 
                    BeneficiaryIBAN = SOPayment.BeneficiaryAccount, 
                    Russia = Russia
                };

                // Same tips-first base as writeFile. Tips are kept out of the commission base.
                decimal amountAfterTips = decimal.Parse(SOPayment.Amount) - SOPayment.Tips;
                // A static commission is a fixed amount even for RT. With Amount 50, Tips 0 and a
                // static Commission of 1.5, the net is 48.5. As a percentage, 1.5 gives 0.75, and
                // the net is 49.25.
                decimal commission = SOPayment.isStaticCommission ? SOPayment.Commission : Math.Ceiling((amountAfterTips * (SOPayment.Commission / 100)) * 100) / 100 ; 
                decimal amountAfterCommission = amountAfterTips - commission;
                decimal tips = SOPayment.Tips;
                // For non-RT types the computed commission is not used, and Commission is
                // subtracted as a plain amount: 50 − 1.5 + 0 = 48.5.
                decimal newAmount = SOType.Equals("RT") ? amountAfterCommission + tips : decimal.Parse(SOPayment.Amount) - SOPayment.Commission + SOPayment.Tips;

                // ChargingOption is empty when the beneficiary bank name contains ASTRO in any
                // case, and OUR otherwise; a null BankName throws here. DetailsofPayment is BILL
                // NUMBER plus the payment details for RT wallet-to-utilities records, cut to 12
                // characters when longer than 15. Otherwise it is a fixed prefix followed by the
                // execution date. EndToEndId and InstrId drop the first six characters of
                // TransactionUniqueNumber.
                PaymentRequest paymentRequest = new PaymentRequest
                {
                    BeneficiaryDetails = beneficiaryDetails,
                    ChargingOption = beneficiaryDetails.BeneficiaryBankName.ToUpper().Contains("ASTRO") ? "" : "OUR",
                    ContactPhoneNumber = ContactPhoneNumber,
                    DetailsofPayment = SOPayment.TranType != null && SOPayment.TranType.ToUpper().Equals("WALLETTOUTILITIES") && SOPayment.SOType.Equals("RT") ? "BILL NUMBER " + (SOPayment.PaymentDetails.Length > 15 ? SOPayment.PaymentDetails.Substring(0, 12).Replace(Environment.NewLine, "") : SOPayment.PaymentDetails.Replace(Environment.NewLine, "")) : "SO From ixriRio-" + SOPayment.ExecutionDateOfPayment,
                    EndToEndId = "SO - " + SOPayment.TransactionUniqueNumber.Substring(6),
                    InstrId = "SO - " + SOPayment.TransactionUniqueNumber.Substring(6),
                    InstructedAmount = newAmount,
                    InstructedCCY = SOPayment.Currency,
                    IntermediaryBankBIC = "",
                    PaymentIBAN = lobjAES.AesDecryptString(IXRIRIOAccountNo, ""),
                    ValueDate = DateTime.Now.ToString("yyyy-MM-dd")
                };
                

                // The token is refreshed before use. With none cached, getExistingToken checks the
                // database and may request a new one. With an expired one, a new one is requested
                // directly.
                if (APIToken == null)
                {
                    getExistingToken();
                }
                else
                {
                    // A strict less-than is used here, while getExistingToken renews at equality.
                    // Parsing a malformed expiry throws and returns error.
                    if (DateTime.ParseExact(APIToken.expires_in, "yyyyMMddHHmmssfff", null) < DateTime.Now)
                    {
                        createAPIToken();
                    }
                }

                // When every refresh failed, no API call is made and the status becomes Token is
                // null.
                if (APIToken != null)
                {
                    // The Authorization header is built from token_type and access_token joined by
                    // a space. A client-id header is added beside it.
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("Authorization", APIToken.token_type + " " + APIToken.access_token);
                    headers.Add("X-IBM-Client-Id", isProduction ? PRODUCTION_client_id : client_id);


                    // requireAuthorization true makes callWebService and pushAPIRequestToDB log
                    // and store the full JSON body and headers.
                    RestAPIRequest request = new RestAPIRequest
                    {
                        contentType = JSONContent,
                        methodType = "POST",
                        requireAuthorization = true,
                        URL = isProduction ? PRODUCTION_POSTInitiatePayment : POSTInitiatePayment,
                        headers=headers,
                        body= serializeToJSON(paymentRequest)
                    };


                    //call the webservice
                    PaymentResponse paymentResponse = null;
                    // At most five calls in total are made while the response contains the 2900
                    // error code or Unknown Error. After the fifth, the last response is kept
                    // whatever it says. A null response makes Contains throw, and the outer catch
                    // returns error.
                    bool apiError = true;
                    int nbrOfCalls = 0;
                    while (apiError)
                    {
                        callWebService(ref request);
                        nbrOfCalls++;
                        // The condition is re-evaluated after each call, so one clean response
                        // stops the loop at once.
                        apiError = (request.response.Contains("\"ErrorCode\":\"2900\"") || request.response.Contains("Unknown Error")) && nbrOfCalls<5 ; 
                        //it will loop if it returns unknown error.
                    }

                    if (isTrace)
                    {
                        Log("initiatePayment", "Api Call", "Nbr Of Trials : " + nbrOfCalls + "- final Response = " + request.response, DateTime.Now);
                    }


                    // An inner try, so an unparsable response gives a descriptive status instead
                    // of the generic error.
                    try
                    {
                        // A non-JSON body, such as an error page, throws here and maps to the
                        // Response Not Parsable status.
                        paymentResponse = deserializeJSON<PaymentResponse>(request.response);

                        // A JSON body without a PaymentId, such as an API error object, counts as
                        // an empty response, and nothing is stored or submitted.
                        if (paymentResponse == null || string.IsNullOrEmpty(paymentResponse.PaymentId))
                        {
                            returnValue = "Payment Initiation Empty response";
                            if (isTrace)
                            {
                                Log("initiatePayment", "Api Call", "Empty Response", DateTime.Now);

                            }
                        }
                        else
                        {
                            // This status holds if storing succeeds but submission returns
                            // anything other than success or warning. The store result only
                            // reaches the trace log, and submission proceeds either way.
                            returnValue = "Payment Initiation Completed Only";
                            //push payment to db
                            string pushResponse = pushPaymentToDB(paymentResponse, SOPayment.MapToTrans);
                            // The store result is traced only, so a failed insert does not stop
                            // submission.
                            if (isTrace)
                            {
                                Log("initiatePayment", "PushPayment", "Status : " + pushResponse, DateTime.Now);
                            }

                            //submit payment
                            string submitResponse = submitPayment(paymentResponse.PaymentId, "1234");
                            // Any other submit result, such as Token is null or a parse error,
                            // leaves Payment Initiation Completed Only.
                            if (submitResponse.Equals("success"))
                            {
                                returnValue = "Payment Initiation And Submission Completed";
                            }
                            else if (submitResponse.Equals("warning"))
                            {
                                returnValue = "Payment Initiation And Submission Completed With WARNING";
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Covers exceptions from deserialization and from the store and submit
                        // steps run inside this try.
                        returnValue = "Error in Payment Initiation - Response Not Parsable";
                    }

                }
                else
                {
                    // The payment is neither stored nor submitted when no token could be obtained.
                    returnValue = "Token is null";
                }
                // The END row records which of the status texts was returned.
                Log("initiatePayment", "END", "Returned : " + returnValue, DateTime.Now);
                return returnValue;
            }
            catch (Exception e)
            {
                Log("initiatePayment", "ERROR", "Exception Message : " + e.Message, DateTime.Now);
                // The outer catch returns the text error, distinct from the descriptive statuses
                // above.
                return "error";
            }
            finally
            {

            }
        }
        #endregion
        /// <summary>
        /// Returns the text uppercased. When the text has any character outside Latin letters,
        /// digits and / ? : ( ) . , ' + space and -, it runs a long chain of ordered Replace calls:
        /// Greek to Latin, Latin back to Greek, then Greek to Latin again. Later replacements can
        /// rewrite earlier results, so ΜΠΑ becomes BA, then ΒΑ, then VA. Any change must be checked
        /// against the whole sequence.
        /// </summary>
        private string convertGreekToLatin(string text)
        {
            // The input name is logged before conversion, and the result is logged at the end.
            Log("convertGreekToLatin", "Start", "strWord: " + text, System.DateTime.Now);
            // ToUpper uses the current culture, so lowercase Greek and the final sigma become
            // their capital forms before matching.
            string newWord = text.ToUpper();
            // The test is made on the original text, not the uppercased copy. Any character
            // outside this set, a Greek letter or an accented Latin letter alike, triggers the
            // whole chain.
            System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex("^[a-zA-Z0-9/?:().,'+ \\-]*$");
            System.Text.RegularExpressions.Match matches = regEx.Match(text);
            // Pure Latin input skips every replacement and only comes back uppercased.
            if (!matches.Success)
            {
                //It is in Greek characters - need convertion
                newWord = newWord.Replace("ΑΙ", "E");
                // Greek-to-Latin pass, with digraphs before single letters, so ΟΥ becomes U before
                // Ο and Υ are mapped one by one.
                newWord = newWord.Replace("ΕΙ", "I");
                newWord = newWord.Replace("ΟΙ", "I");
                newWord = newWord.Replace("ΥΙ", "I");
                newWord = newWord.Replace("ΟΥ", "U");
                newWord = newWord.Replace("ΑΥΘ", "AFΘ");
                newWord = newWord.Replace("ΕΥΘ", "EFΘ");
                newWord = newWord.Replace("ΗΥΘ", "IFΘ");
                newWord = newWord.Replace("ΑΥΚ", "AFΚ");
                newWord = newWord.Replace("ΕΥΚ", "EFΚ");
                newWord = newWord.Replace("ΗΥΚ", "IFΚ");
                newWord = newWord.Replace("ΑΥΞ", "AFΞ");
                newWord = newWord.Replace("ΕΥΞ", "EFΞ");
                newWord = newWord.Replace("ΗΥΞ", "IFΞ");
                newWord = newWord.Replace("ΑΥΠ", "AFΠ");
                newWord = newWord.Replace("ΕΥΠ", "EFΠ");
                newWord = newWord.Replace("ΗΥΞ", "IFΠ");
                newWord = newWord.Replace("ΑΥΠ", "AFΠ");
                newWord = newWord.Replace("ΕΥΠ", "EFΠ");
                newWord = newWord.Replace("ΗΥΠ", "IFΠ");
                newWord = newWord.Replace("ΑΥΣ", "AFΣ");
                newWord = newWord.Replace("ΕΥΣ", "EFΣ");
                newWord = newWord.Replace("ΗΥΣ", "IFΣ");
                newWord = newWord.Replace("ΑΥΦ", "AFΦ");
                newWord = newWord.Replace("ΕΥΦ", "EFΦ");
                newWord = newWord.Replace("ΗΥΦ", "IFΦ");
                newWord = newWord.Replace("ΑΥΧ", "AFΧ");
                newWord = newWord.Replace("ΕΥΧ", "EFΧ");
                newWord = newWord.Replace("ΗΥΧ", "IFΧ");
                newWord = newWord.Replace("ΑΥΨ", "AFΨ");
                newWord = newWord.Replace("ΕΥΨ", "EFΨ");
                newWord = newWord.Replace("ΗΥΨ", "IFΨ");
                // The remaining ΑΥ, ΕΥ and ΗΥ pairs, those not followed by one of the consonants
                // handled above, become AV, EV and IV.
                newWord = newWord.Replace("ΑΥ", "AV");
                newWord = newWord.Replace("ΕΥ", "EV");
                newWord = newWord.Replace("ΗΥ", "IV");

                // Consonant clusters come before single letters, so ΜΠ becomes B and ΝΤ becomes D,
                // not MP and NT.
                newWord = newWord.Replace("ΓΓ", "NG");
                newWord = newWord.Replace("ΓΚ", "NG");
                newWord = newWord.Replace("ΓΧ", "NH");
                newWord = newWord.Replace("ΜΠ", "B");
                newWord = newWord.Replace("ΝΤ", "D");
                newWord = newWord.Replace("ΣΛ", "ZL");
                newWord = newWord.Replace("ΤΖ", "TJ");
                newWord = newWord.Replace("ΤΘ", "TTH");

                // Single-letter mappings. Letters with no entry here, such as Ξ on its own, stay
                // Greek through the whole chain.
                newWord = newWord.Replace("Α", "A");
                newWord = newWord.Replace("Β", "V");
                newWord = newWord.Replace("Γ", "G");
                newWord = newWord.Replace("Δ", "D");
                newWord = newWord.Replace("Ε", "E");
                newWord = newWord.Replace("Ζ", "Z");
                newWord = newWord.Replace("Η", "I");
                newWord = newWord.Replace("Θ", "Z");
                newWord = newWord.Replace("Ι", "I");
                newWord = newWord.Replace("Κ", "K");
                newWord = newWord.Replace("Λ", "L");
                newWord = newWord.Replace("Μ", "M");
                newWord = newWord.Replace("Ν", "N");
                newWord = newWord.Replace("Χ", "X");
                newWord = newWord.Replace("Ο", "O");
                newWord = newWord.Replace("Π", "P");
                newWord = newWord.Replace("Ρ", "R");
                newWord = newWord.Replace("Σ", "S");
                newWord = newWord.Replace("Τ", "T");
                newWord = newWord.Replace("Υ", "I");
                newWord = newWord.Replace("Φ", "F");
                newWord = newWord.Replace("Χ", "CH");
                newWord = newWord.Replace("Ψ", "PS");
                newWord = newWord.Replace("Ω", "O");
                // Accented capitals are folded to plain Greek only after the single-letter pass,
                // so they stay Greek in this pass and are converted by the second Greek-to-Latin
                // pass.
                newWord = newWord.Replace("Ά", "Α");
                newWord = newWord.Replace("Έ", "Ε");
                newWord = newWord.Replace("Ή", "Η");
                newWord = newWord.Replace("Ί", "Ι");
                newWord = newWord.Replace("Ό", "Ο");
                newWord = newWord.Replace("Ώ", "Ω");

                //Translate Latin To Greek
                newWord = newWord.Replace("A", "Α");
                // Maps Latin capitals back to Greek, including Latin letters the input already had
                // beside Greek ones, so the second pass re-transliterates the whole string the
                // same way.
                newWord = newWord.Replace("B", "Β");
                newWord = newWord.Replace("G", "Γ");
                newWord = newWord.Replace("D", "Δ");
                newWord = newWord.Replace("E", "Ε");
                newWord = newWord.Replace("Z", "Ζ");
                // TH is matched before T below, so a TH produced earlier becomes Θ and not Τ
                // followed by H.
                newWord = newWord.Replace("TH", "Θ");
                newWord = newWord.Replace("I", "Ι");
                newWord = newWord.Replace("K", "Κ");
                newWord = newWord.Replace("L", "Λ");
                newWord = newWord.Replace("M", "Μ");
                newWord = newWord.Replace("N", "Ν");
                newWord = newWord.Replace("X", "Χ");
                newWord = newWord.Replace("O", "Ο");
                newWord = newWord.Replace("P", "Π");
                newWord = newWord.Replace("R", "Ρ");
                newWord = newWord.Replace("S", "Σ");
                newWord = newWord.Replace("T", "Τ");
                newWord = newWord.Replace("I", "Υ");
                newWord = newWord.Replace("F", "Φ");
                newWord = newWord.Replace("CH", "Χ");
                newWord = newWord.Replace("PS", "Ψ");
                newWord = newWord.Replace("O", "Ω");

                //Translate Greek digraphs to Latin
                newWord = newWord.Replace("ΑΙ", "E");
                // The second Greek-to-Latin pass repeats the first one's digraph and cluster rules
                // over the re-Greeked text.
                newWord = newWord.Replace("ΕΙ", "I");
                newWord = newWord.Replace("ΟΙ", "I");
                newWord = newWord.Replace("ΥΙ", "I");
                newWord = newWord.Replace("ΟΥ", "U");
                newWord = newWord.Replace("ΑΥΘ", "AFΘ");
                newWord = newWord.Replace("ΕΥΘ", "EFΘ");
                newWord = newWord.Replace("ΗΥΘ", "IFΘ");
                newWord = newWord.Replace("ΑΥΚ", "AFΚ");
                newWord = newWord.Replace("ΕΥΚ", "EFΚ");
                newWord = newWord.Replace("ΗΥΚ", "IFΚ");
                newWord = newWord.Replace("ΑΥΞ", "AFΞ");
                newWord = newWord.Replace("ΕΥΞ", "EFΞ");
                newWord = newWord.Replace("ΗΥΞ", "IFΞ");
                newWord = newWord.Replace("ΑΥΠ", "AFΠ");
                newWord = newWord.Replace("ΕΥΠ", "EFΠ");
                newWord = newWord.Replace("ΗΥΞ", "IFΠ");
                newWord = newWord.Replace("ΑΥΠ", "AFΠ");
                newWord = newWord.Replace("ΕΥΠ", "EFΠ");
                newWord = newWord.Replace("ΗΥΠ", "IFΠ");
                newWord = newWord.Replace("ΑΥΣ", "AFΣ");
                newWord = newWord.Replace("ΕΥΣ", "EFΣ");
                newWord = newWord.Replace("ΗΥΣ", "IFΣ");
                newWord = newWord.Replace("ΑΥΦ", "AFΦ");
                newWord = newWord.Replace("ΕΥΦ", "EFΦ");
                newWord = newWord.Replace("ΗΥΦ", "IFΦ");
                newWord = newWord.Replace("ΑΥΧ", "AFΧ");
                newWord = newWord.Replace("ΕΥΧ", "EFΧ");
                newWord = newWord.Replace("ΗΥΧ", "IFΧ");
                newWord = newWord.Replace("ΑΥΨ", "AFΨ");
                newWord = newWord.Replace("ΕΥΨ", "EFΨ");
                newWord = newWord.Replace("ΗΥΨ", "IFΨ");
                newWord = newWord.Replace("ΑΥ", "AV");
                newWord = newWord.Replace("ΕΥ", "EV");
                newWord = newWord.Replace("ΗΥ", "IV");

                newWord = newWord.Replace("ΓΓ", "NG");
                newWord = newWord.Replace("ΓΚ", "NG");
                newWord = newWord.Replace("ΓΧ", "NH");
                newWord = newWord.Replace("ΜΠ", "B");
                newWord = newWord.Replace("ΝΤ", "D");
                newWord = newWord.Replace("ΣΛ", "ZL");
                newWord = newWord.Replace("ΤΖ", "TJ");
                newWord = newWord.Replace("ΤΘ", "TTH");

                // Single letters again, with one difference from the first pass: Θ now becomes TH,
                // where the first pass gave Z.
                newWord = newWord.Replace("Α", "A");
                newWord = newWord.Replace("Β", "V");
                newWord = newWord.Replace("Γ", "G");
                newWord = newWord.Replace("Δ", "D");
                newWord = newWord.Replace("Ε", "E");
                newWord = newWord.Replace("Ζ", "Z");
                newWord = newWord.Replace("Η", "I");
                // Because of this line, a Θ in the input ends as TH in the result: the first pass
                // gives Z, the Latin-to-Greek pass gives Ζ back, and the second pass gives Z. Only
                // a Θ produced by the Latin-to-Greek pass from TH reaches this line.
                newWord = newWord.Replace("Θ", "TH");
                newWord = newWord.Replace("Ι", "I");
                newWord = newWord.Replace("Κ", "K");
                newWord = newWord.Replace("Λ", "L");
                newWord = newWord.Replace("Μ", "M");
                newWord = newWord.Replace("Ν", "N");
                newWord = newWord.Replace("Χ", "X");
                newWord = newWord.Replace("Ο", "O");
                newWord = newWord.Replace("Π", "P");
                newWord = newWord.Replace("Ρ", "R");
                newWord = newWord.Replace("Σ", "S");
                newWord = newWord.Replace("Τ", "T");
                newWord = newWord.Replace("Υ", "I");
                newWord = newWord.Replace("Φ", "F");
                newWord = newWord.Replace("Χ", "CH");
                newWord = newWord.Replace("Ψ", "PS");
                newWord = newWord.Replace("Ω", "O");
            }

            // The converted name is what goes into BeneficiaryName of the payment request.
            Log("convertGreekToLatin", "End", "Returned: " + newWord, System.DateTime.Now);
            return newWord;
        }

        /// <summary>
        /// Stores an initiate-payment response in External_Payments as a Standing Order payment
        /// linked to MapToTrans. Nested objects are stored as JSON text, and null values as SQL
        /// NULL. Returns True, False or error. initiatePayment only traces the result.
        /// </summary>
        public string pushPaymentToDB(PaymentResponse payment, string MapToTrans)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("pushPaymentToDB", "START", "MapToTrans : " + MapToTrans + ", payment : " + serializeToJSON(payment), DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                // output inserted.id returns the new id, used only for the success flag and the
                // END log row.
                string lstrSql = "insert into External_Payments (PaymentType, MapToTrans, PaymentId, PaymentStatus, PaymentIBAN, ContactPhoneNumber, TotalAmount, TotalAmountCCY, ExchangeRate, ExpiryDate, ResponseMessage, BeneficiaryDetails, TransactionDetails, Charges,Auth, TransactionHistoryList,DateCreated, DateModified)  output inserted.id values (@PaymentType, @MapToTrans, @PaymentId, @PaymentStatus, @PaymentIBAN, @ContactPhoneNumber, @TotalAmount, @TotalAmountCCY, @ExchangeRate, @ExpiryDate, @ResponseMessage, @BeneficiaryDetails, @TransactionDetails, @Charges, @Auth, @TransactionHistoryList,@DateCreated, @DateModified) ";


                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("pushPaymentToDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                cmd.Parameters.Clear();
                // Every row written here is typed Standing Order.
                cmd.Parameters.AddWithValue("@PaymentType", "Standing Order");
                // Each nullable field goes through the same null-to-DBNull switch, because
                // AddWithValue with a null value leaves the parameter unset and the insert fails.
                if (MapToTrans == null)
                {
                    cmd.Parameters.AddWithValue("@MapToTrans", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@MapToTrans", MapToTrans);
                }

                // PaymentId is the key that updatePaymentResponse and updatePaymentStatus later
                // use to find this row.
                if (payment.PaymentId == null)
                {
                    cmd.Parameters.AddWithValue("@PaymentId", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@PaymentId", payment.PaymentId);
                }
                if (payment.PaymentStatus == null)
                {
                    cmd.Parameters.AddWithValue("@PaymentStatus", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@PaymentStatus", payment.PaymentStatus);
                }
                if (payment.PaymentIBAN == null)
                {
                    cmd.Parameters.AddWithValue("@PaymentIBAN", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@PaymentIBAN", payment.PaymentIBAN);
                }
                if (payment.ContactPhoneNumber == null)
                {
                    cmd.Parameters.AddWithValue("@ContactPhoneNumber", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@ContactPhoneNumber", payment.ContactPhoneNumber);
                }
                if (payment.TotalAmountCCY == null)
                {
                    cmd.Parameters.AddWithValue("@TotalAmountCCY", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@TotalAmountCCY", payment.TotalAmountCCY);
                }
                if (payment.ExpiryDate == null)
                {
                    cmd.Parameters.AddWithValue("@ExpiryDate", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@ExpiryDate", payment.ExpiryDate);
                }
                if (payment.ResponseMessage == null)
                {
                    cmd.Parameters.AddWithValue("@ResponseMessage", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@ResponseMessage", payment.ResponseMessage);
                }
                if (payment.ExchangeRate == null)
                {
                    cmd.Parameters.AddWithValue("@ExchangeRate", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@ExchangeRate", payment.ExchangeRate);
                }


                // TotalAmount has no null check, so its type on PaymentResponse must give
                // AddWithValue a value.
                cmd.Parameters.AddWithValue("@TotalAmount", payment.TotalAmount);

                // Nested objects are serialized to JSON text, so their columns must be text
                // columns large enough for the serialized form.
                if (payment.BeneficiaryDetails == null)
                {
                    cmd.Parameters.AddWithValue("@BeneficiaryDetails", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@BeneficiaryDetails", serializeToJSON(payment.BeneficiaryDetails));
                }
                if (payment.TransactionDetails == null)
                {
                    cmd.Parameters.AddWithValue("@TransactionDetails", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@TransactionDetails", serializeToJSON(payment.TransactionDetails));
                }
                if (payment.Charges == null)
                {
                    cmd.Parameters.AddWithValue("@Charges", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@Charges", serializeToJSON(payment.Charges));
                }
                if (payment.TransactionHistoryList == null)
                {
                    cmd.Parameters.AddWithValue("@TransactionHistoryList", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@TransactionHistoryList", serializeToJSON(payment.TransactionHistoryList));
                }
                if (payment.Authorization == null)
                {
                    cmd.Parameters.AddWithValue("@Auth", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@Auth", serializeToJSON(payment.Authorization));
                }



                // Creation and modification times are both set to the same client time here. Later
                // updates set DateModified on the server instead.
                cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                cmd.Parameters.AddWithValue("@DateModified", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                int inserted = (Int32)cmd.ExecuteScalar();
                conn.Close();
                string responseValue = (inserted >= 1).ToString();
                if (isTrace)
                {
                    Log("pushPaymentToDB", "DBConnection", "Closed", DateTime.Now);

                }
                Log("pushPaymentToDB", "END", "Payment Added :  " + responseValue+ ", GeneratedID : " + inserted, DateTime.Now);
                // The caller receives True or False as text, or error from the catch.
                return responseValue;
            }
            catch (Exception e)
            {
                Log("pushPaymentToDB", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Confirms an initiated payment by posting the OTP to the submit endpoint, after putting
        /// PaymentId into the URL. When the response has a PaymentId, it rewrites the
        /// External_Payments row through updatePaymentResponse. Returns success, warning
        /// (submitted, but the row update did not report exactly one row), a descriptive failure
        /// text, or error when an exception escapes.
        /// </summary>
        public string submitPayment(string PaymentId, string OTP)
        {
            string returnValue = "Payment Submission Not Completed";
            try
            {
                Log("submitPayment", "START", "PaymentId : " + PaymentId + ", OTP : " + OTP, DateTime.Now);

                // Same token refresh as initiatePayment. The token usually came from that call
                // moments earlier and is still valid.
                if (APIToken == null)
                {
                    getExistingToken();
                }
                else
                {
                    if (DateTime.ParseExact(APIToken.expires_in, "yyyyMMddHHmmssfff", null) < DateTime.Now)
                    {
                        createAPIToken();
                    }
                }

                // Without a token no call is made, and the status becomes Token is null.
                if (APIToken != null)
                {


                    // Same two headers as initiatePayment, added in the opposite order.
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("X-IBM-Client-Id", isProduction ? PRODUCTION_client_id : client_id);
                    headers.Add("Authorization", APIToken.token_type + " " + APIToken.access_token);

                    // The OTP is inserted into the JSON body without escaping, so it must not
                    // contain quotes or backslashes.
                    RestAPIRequest request = new RestAPIRequest
                    {
                        contentType = JSONContent,
                        methodType = "POST",
                        requireAuthorization = true,
                        URL = isProduction ? PRODUCTION_POSTSubmitPayment : POSTSubmitPayment,
                        headers = headers,
                        body = "{\"OTP\":\"" + OTP + "\"}"
                    };
                    // Replace is case-sensitive and replaces every PaymentID in the configured
                    // path, so a path segment PaymentID becomes the actual id.
                    request.URL = request.URL.Replace("PaymentID", PaymentId);
                    //call request
                    PaymentResponse paymentResponse = null;
                    // Same retry rule as initiatePayment: at most five calls, repeated only for
                    // the 2900 code or Unknown Error.
                    bool apiError = true;
                    int nbrOfCalls = 0;
                    while (apiError)
                    {
                        callWebService(ref request);
                        nbrOfCalls++;
                        // A null response makes Contains throw here, and the outer catch returns
                        // error.
                        apiError = (request.response.Contains("\"ErrorCode\":\"2900\"") || request.response.Contains("Unknown Error")) && nbrOfCalls<5;
                        //it will loop if it returns unknown error.
                    }

                    if (isTrace)
                    {
                        Log("submitPayment", "Api Call", "Nbr Of Trials : " + nbrOfCalls + "- final Response = " + request.response, DateTime.Now);
                    }
                    try
                    {
                        // Non-JSON bodies throw and map to the Response Not Parsable status.
                        paymentResponse = deserializeJSON<PaymentResponse>(request.response);


                        if (paymentResponse == null || string.IsNullOrEmpty(paymentResponse.PaymentId))
                        {
                            returnValue = "Payment Submission Empty response";
                            if (isTrace)
                            {
                                Log("submitPayment", "Api Call", "Empty Response", DateTime.Now);

                            }
                        }
                        else
                        {
                            // success is set before the database update, so a failed update can
                            // only lower it to warning.
                            returnValue = "success";

                            //update Payment info 
                            string updateResponse = updatePaymentResponse(paymentResponse);
                            // updatePaymentResponse returns True only when exactly one row
                            // changed. False or error both give warning.
                            if (!updateResponse.ToLower().Equals("true"))
                            {
                                returnValue = "warning";
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Deserialization or update exceptions produce this status instead of
                        // error.
                        returnValue = "Error in Payment Submission - Response Not Parsable";
                    }

                }
                else
                {
                    returnValue = "Token is null";
                }
                Log("submitPayment", "END", "Returned : " + returnValue, DateTime.Now);
                return returnValue;
            }
            catch (Exception e)
            {
                Log("submitPayment", "ERROR", "Exception Message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {

            }
        }

        /// <summary>
        /// Overwrites the status, message and JSON detail columns of the External_Payments row with
        /// the given PaymentId. DateModified is set on the server with FORMAT(GETDATE()) in the
        /// same yyyyMMddHHmmssfff layout the client uses. Returns True only when exactly one row
        /// changed.
        /// </summary>
        public string updatePaymentResponse(PaymentResponse paymentResponse)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;

            try
            {
                Log("updatePaymentResponse", "START", "Parameters : " + serializeToJSON(paymentResponse), DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                // DateModified follows the database server's clock rather than the client's, so it
                // can differ slightly from DateCreated's source.
                string lstrSql = @"update  External_Payments set PaymentStatus=@PaymentStatus, ResponseMessage=@ResponseMessage,BeneficiaryDetails = @BeneficiaryDetails, TransactionDetails=@TransactionDetails, Charges=@Charges, Auth=@Auth, TransactionHistoryList=@TransactionHistoryList,DateModified=format(getDate(),'yyyyMMddHHmmssfff') where PaymentId=@PaymentId";

                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updatePaymentResponse", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                cmd.Parameters.Clear();

                // PaymentStatus has no null check. A null status leaves the parameter unset, the
                // update fails, and the method returns error.
                cmd.Parameters.AddWithValue("@PaymentStatus", paymentResponse.PaymentStatus);

                // Rows are found only by PaymentId. Several rows with the same id make the count
                // exceed 1, and the result becomes False.
                cmd.Parameters.AddWithValue("@PaymentId", paymentResponse.PaymentId);

                if (paymentResponse.ResponseMessage == null)
                {
                    cmd.Parameters.AddWithValue("@ResponseMessage", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@ResponseMessage", paymentResponse.ResponseMessage);
                }


                if (paymentResponse.BeneficiaryDetails == null)
                {
                    cmd.Parameters.AddWithValue("@BeneficiaryDetails", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@BeneficiaryDetails", serializeToJSON(paymentResponse.BeneficiaryDetails));
                }
                if (paymentResponse.TransactionDetails == null)
                {
                    cmd.Parameters.AddWithValue("@TransactionDetails", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@TransactionDetails", serializeToJSON(paymentResponse.TransactionDetails));
                }
                if (paymentResponse.Charges == null)
                {
                    cmd.Parameters.AddWithValue("@Charges", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@Charges", serializeToJSON(paymentResponse.Charges));
                }
                if (paymentResponse.TransactionHistoryList == null)
                {
                    cmd.Parameters.AddWithValue("@TransactionHistoryList", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@TransactionHistoryList", serializeToJSON(paymentResponse.TransactionHistoryList));
                }
                if (paymentResponse.Authorization == null)
                {
                    cmd.Parameters.AddWithValue("@Auth", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@Auth", serializeToJSON(paymentResponse.Authorization));
                }

                int updated = cmd.ExecuteNonQuery();
                conn.Close();
                // Exactly one row must change. Zero or several give False.
                string responseValue = (updated == 1).ToString();
                if (isTrace)
                {
                    Log("updatePaymentResponse", "DBConnection", "Closed", DateTime.Now);

                }
                Log("updatePaymentResponse", "END", "Payment ID : " + paymentResponse.PaymentId + ", updated? : " + responseValue, DateTime.Now);

                return responseValue;
            }
            catch (Exception e)
            {
                Log("updatePaymentResponse", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Sets only PaymentStatus and a server-side DateModified on the row with the given
        /// PaymentId. Returns True only when exactly one row changed.
        /// </summary>
        public string updatePaymentStatus(string paymentId, string paymentStatus)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;

            try
            {
                Log("updatePaymentStatus", "START", "Parameters : paymentId= " + paymentId + ", paymentStatus = " + paymentStatus +"", DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                // Same server-side timestamp as updatePaymentResponse.
                string lstrSql = @"update  External_Payments set PaymentStatus=@PaymentStatus,DateModified=format(getDate(),'yyyyMMddHHmmssfff') where PaymentId=@PaymentId";

                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updatePaymentStatus", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = lstrSql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@PaymentStatus", paymentStatus);
                cmd.Parameters.AddWithValue("@PaymentId", paymentId);
              
                int updated = cmd.ExecuteNonQuery();
                conn.Close();
                // Zero or several matching rows give False.
                string responseValue = (updated == 1).ToString();
                if (isTrace)
                {
                    Log("updatePaymentStatus", "DBConnection", "Closed", DateTime.Now);

                }
                Log("updatePaymentStatus", "END", "Payment ID : " + paymentId + ", updated? : " + responseValue , DateTime.Now);

                return responseValue;
            }
            catch (Exception e)
            {
                Log("updatePaymentStatus", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether receiving amount would push a wallet past its monthly, weekly or daily
        /// received limits. Returns the reason text, an empty string when within limits, or error
        /// on an exception. The list is sorted in place by Transaction's own ordering, then each
        /// CrAmount is added to a running total that starts at amount. After each addition the
        /// total is checked against every non-zero limit whose window contains that transaction.
        /// </summary>
        public string CheckCreditLimits(List<Transaction> transactions,decimal amount, Wallet wallet)
        {
            try
            {
                // The new incoming amount is the starting total, so the first check already
                // includes it.
                decimal totalAmount = amount;

                string reason = "";

                // List.Sort without a comparer needs Transaction to be comparable, or it throws
                // InvalidOperationException and the method returns error. The caller's list is
                // reordered.
                transactions.Sort();
                Log("CheckCreditLimits", "START", "Transactions : "+ serializeToJSON(transactions) + ", amount = "+amount + ", wallet : " + serializeToJSON(wallet), DateTime.Now);

                // An empty list skips the loop and returns an empty reason, even if amount alone
                // exceeds a limit.
                for (int i = 0; i < transactions.Count; i++)
                {
                    // Daily limit 100, amount 30, and two transactions of 40 and 50 from today
                    // give totals 70 and then 120, and the second check returns daily limit
                    // exceeded. The running total includes every earlier transaction in sorted
                    // order, not only those inside the window being checked.
                    totalAmount = totalAmount + transactions[i].CrAmount;

                    // Windows count back from now: one calendar month, seven days and one day. A
                    // transaction exactly on a boundary falls outside, because the comparison is
                    // strict.
                    if ((wallet.MaxMonthlyAmountReceived != 0) && (transactions[i].TimeStampTreated > DateTime.Now.AddMonths(-1)))
                    {
                        //monthly
                        if (totalAmount > wallet.MaxMonthlyAmountReceived)
                        {
                            reason = "monthly limit exceeded";
                            break;
                        }
                    }

                    // Checked only if the monthly check did not break first, so the monthly reason
                    // wins when both are exceeded on the same transaction.
                    if ((wallet.MaxWeeklyAmountReceived != 0) && (transactions[i].TimeStampTreated > DateTime.Now.AddDays(-7)))
                    {
                        //Weekly
                        if (totalAmount > wallet.MaxWeeklyAmountReceived)
                        {
                            reason = "weekly limit exceeded";
                            break;
                        }
                    }
                    // A limit of 0 means the daily limit is not enforced, as with the other two.
                    if ((wallet.MaxDailyAmountReceived != 0) && (transactions[i].TimeStampTreated > DateTime.Now.AddDays(-1)))
                    {
                        //Daily
                        if (totalAmount > wallet.MaxDailyAmountReceived)
                        {
                            reason = "daily limit exceeded";
                            break;
                        }


                    }

                }

                // An empty reason means the amount can be received.
                Log("CheckCreditLimits", "END", "Returned : "+ reason, DateTime.Now);
                return reason;
            }
            catch(Exception e)
            {
                Log("CheckCreditLimits", "ERROR", "Exception Message : " + e.Message, DateTime.Now);
                // error is a reason text callers must handle separately from the three limit
                // messages.
                return "error";
            }
        }

        /// <summary>
        /// Runs GetCreditLimit for a user's approved transactions since one year ago and returns
        /// them for CheckCreditLimits. CrAmount, Amount and TranSimID are parsed without NULL
        /// checks, so a NULL in any of them makes the method return null.
        /// </summary>
        public List<Transaction> getCreditTransactionsByUserID(int userID)
        {
            Transaction transaction = null;
            List<Transaction> transactions = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                string creditSum = "";
                Log("getCreditTransactionsByUserID", "START", "UserID : " + userID, DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                transactions = new List<Transaction>();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getCreditTransactionsByUserID", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                // The procedure receives the approved-status text, the user and the cutoff time.
                cmd.CommandText = "GetCreditLimit";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@StatusApproved", "APPROVED");
                cmd.Parameters.AddWithValue("@UserID", userID);
                // The cutoff uses the two-digit-year layout, matching the TimeStampTreated parsing
                // below.
                string timestampTreated = (DateTime.Now.AddYears(-1)).ToString("yyMMddHHmmssfff");
                cmd.Parameters.AddWithValue("@timestampTreated", timestampTreated);

                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        transaction = new Transaction();

                        // No NULL check: decimal.Parse of an empty string throws and discards the
                        // whole list.
                        transaction.CrAmount = decimal.Parse(rdr["CrAmount"].ToString());
                        transaction.Amount = decimal.Parse(rdr["Amount"].ToString());
                        transaction.TranID = rdr["TranID"] == DBNull.Value ? 0 : Int32.Parse(rdr["TranID"].ToString());
                        // TranSimID is read as a 64-bit integer, while other methods pass
                        // TranSimIDs around as text.
                        transaction.TranSimID = Int64.Parse(rdr["TranSimID"].ToString());
                        transaction.Status = rdr["Status"] == DBNull.Value ? "" : rdr["Status"].ToString();
                        // NULL or empty text becomes DateTime.Min, which falls outside every
                        // window in CheckCreditLimits.
                        transaction.TimeStampTreated = rdr["TimeStampTreated"] == DBNull.Value ? DateTime.MinValue : rdr["TimeStampTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["TimeStampTreated"].ToString(), "yyMMddHHmmssfff", null);

                        transactions.Add(transaction);

                    }
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getCreditTransactionsByUserID", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getCreditTransactionsByUserID", "END", "List size : " + transactions.Count, DateTime.Now);
                return transactions;
            }
            catch (Exception e)
            {
                Log("getCreditTransactionsByUserID", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs GetUserBalance and reads up to two rows: the first row's Balance is the user's
        /// balance, the second, when present and not NULL, is the held balance. Returns the balance
        /// as text, with the held amount added when withHeld is true. Returns error on failure,
        /// including a NULL in the first row.
        /// </summary>
        public string getUserBalance(int userID, bool withHeld)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                string accountBalance = "";
                Log("getUserBalance", "START", "userID : " + userID + ", withHeld : " + withHeld, DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getUserBalance", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                // The procedure is expected to return the balance row first and the held row
                // second, since the order alone tells them apart.
                cmd.CommandText = "GetUserBalance";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@StatusApproved", "APPROVED");
                cmd.Parameters.AddWithValue("@UserID", userID);
              
                decimal userBalance = default(decimal);
                decimal heldBalance = default(decimal);
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    // Counts rows so the first two can be treated differently; any further rows
                    // are read and ignored.
                    int i = 0;
                    while (rdr.Read())
                    {
                        i++;
                        if (i == 1)
                        {
                            // No NULL check on the first row. A NULL balance throws, and the
                            // method returns error.
                            userBalance = decimal.Parse(rdr["Balance"].ToString());
                        }
                        else if (i == 2)
                        {
                            // A NULL held balance keeps the default of 0.
                            if (rdr["Balance"] != DBNull.Value) { heldBalance = decimal.Parse(rdr["Balance"].ToString()); }
                        }
                    }
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getUserBalance", "DBConnection", "Closed", DateTime.Now);
                }

                // A balance of 120.50 and a held amount of 30 give 150.50 with withHeld, and
                // 120.50 without. The text follows the current culture's decimal separator.
                accountBalance = withHeld ? (userBalance+ heldBalance).ToString() : userBalance.ToString();

                Log("getUserBalance", "END", "userBalance : " + userBalance + ", heldBalance : " + heldBalance + ", returned balance : " + accountBalance, DateTime.Now);
                return accountBalance;
            }
            catch (Exception e)
            {
                Log("getUserBalance", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Loads a wallet joined with its owner's name and mobile number: by user id when iban is
        /// empty, by wallet number otherwise, with userID then ignored. Returns null when no row
        /// matches or on error. With several matches, the last row's values win, because one Wallet
        /// object is overwritten.
        /// </summary>
        public Wallet getUserWalletByUserIDOrIBAN(int userID, string iban="")
        {
            Wallet wallet = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            AESEncDecryption lobjAES = new AESEncDecryption();
            try
            {
                string accountBalance = "";
                Log("getUserWalletByUserID", "START", "Parameters : userID : " + userID + ", iban : " + iban, DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                string lstrSql = "";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getUserWalletByUserID", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }
                // The empty default of iban selects the lookup by user id.
                if (iban.Equals(""))
                {
                    lstrSql = "select w.*, u.fname, u.lname,u.mobileNo from  WALLETS w  inner join user_master u on u.UserID = w.UserID  where w.userid=@userid ";
                    cmd.CommandText = lstrSql;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@userid", userID);
                }
                else
                {
                    // The wallet number is compared as given, without the encryption applied to
                    // merchant IBANs elsewhere.
                    lstrSql = "select w.*, u.fname, u.lname,u.mobileNo from  WALLETS w  inner join user_master u on u.UserID = w.UserID where w.number=@number ";
                    cmd.CommandText = lstrSql;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@number", iban);
                }


                rdr = cmd.ExecuteReader();
                // The Wallet is created only when rows exist, which makes null the no-match
                // result.
                if (rdr.HasRows)
                {
                    // A single object for all rows, so each row's values replace the previous
                    // ones.
                    wallet = new Wallet();
                    while (rdr.Read())
                    {
                        string fname = rdr["fname"] == DBNull.Value ? "" : rdr["fname"].ToString();
                        string lname = rdr["lname"] == DBNull.Value ? "" : rdr["lname"].ToString();

                        // Missing names give an empty part, so a user with no last name gets a
                        // trailing space.
                        wallet.FullName = fname + " " + lname;

                        wallet.MobileNo = rdr["MobileNo"] == DBNull.Value ? "" : rdr["MobileNo"].ToString();

                        wallet.UserID = rdr["UserID"] == DBNull.Value ? 0 : Int32.Parse(rdr["UserID"].ToString());
                        wallet.MaxBalanceAmount = rdr["MaxBalanceAmount"] == DBNull.Value ? 0 : decimal.Parse(rdr["MaxBalanceAmount"].ToString());

                        wallet.Number = rdr["Number"] == DBNull.Value ? "" : rdr["Number"].ToString();
                        wallet.Type = rdr["Type"] == DBNull.Value ? "" : rdr["Type"].ToString();

                        // A NULL limit becomes 0, which CheckCreditLimits treats as no limit.
                        wallet.MaxMonthlyAmountReceived = rdr["MaxMonthlyAmountReceived"] == DBNull.Value ? 0 : decimal.Parse(rdr["MaxMonthlyAmountReceived"].ToString());
                        wallet.MaxDailyAmountReceived = rdr["MaxDailyAmountReceived"] == DBNull.Value ? 0 : decimal.Parse(rdr["MaxDailyAmountReceived"].ToString());
                        wallet.MaxWeeklyAmountReceived = rdr["MaxWeeklyAmountReceived"] == DBNull.Value ? 0 : decimal.Parse(rdr["MaxWeeklyAmountReceived"].ToString());

                    }
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getUserWalletByUserID", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getUserWalletByUserID", "END", "Returned details : " + serializeToJSON(wallet), DateTime.Now);
                return wallet;
            }
            catch (Exception e)
            {
                Log("getUserWalletByUserID", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Calls stored procedure reconcileWalletSO with the mapped TranSimIDs and the wallet and
        /// SO details, and reads one text value from its first result row. Returns SUCCESS when
        /// that text is non-empty, is not error and does not contain transaction rolled back in any
        /// case. Returns ERROR otherwise, and error on an exception. No client-side transaction is
        /// opened here.
        /// </summary>
        public string reconcileWalletSO(SOPaymentRecord soRecord,int walletUserID, string SOType, string WalletUserName, string WalletMobileNo,int TotalNbrOfRecords, string XLSFilePath)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlTransaction trans = null;

            bool transError = false;

            try
            {
                string returnString = "";
                Log("reconcileWalletSO", "START", "Parameters :  So Record : "+ serializeToJSON(soRecord), DateTime.Now);

                conn = new SqlConnection(conString);
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("reconcileWalletSO", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }
                cmd = conn.CreateCommand();
                cmd.Connection = conn;


                string logBalance = "";

                // Any transaction handling for the wallet credit lies inside the procedure, which
                // reports its outcome through the returned text.
                cmd.CommandText = "reconcileWalletSO";
                cmd.CommandType = CommandType.StoredProcedure;
                AESEncDecryption lobjAES = new AESEncDecryption();
                cmd.Parameters.Clear();
                // MapToTrans is trimmed, so a null value throws and the method returns error.
                cmd.Parameters.AddWithValue("@TranSimIDS", soRecord.MapToTrans.Trim());
                cmd.Parameters.AddWithValue("@WalletUserID", walletUserID);
                cmd.Parameters.AddWithValue("@MerchantSOID", soRecord.SOID);
                cmd.Parameters.AddWithValue("@MerchantID", soRecord.MerchantID);
                cmd.Parameters.AddWithValue("@SOType", SOType);
                cmd.Parameters.AddWithValue("@SOUniqueNumber", soRecord.TransactionUniqueNumber);
                cmd.Parameters.AddWithValue("@WalletUserName", WalletUserName);
                // The IBAN is re-encrypted with the same key getMerchantPaymentsHistory used to
                // decrypt it, so the procedure receives the stored form.
                cmd.Parameters.AddWithValue("@WalletIBAN", lobjAES.AesEncryptString(soRecord.BeneficiaryAccount, "<IBAN_KEY>"));
                cmd.Parameters.AddWithValue("@WalletMobileNo", WalletMobileNo);
                cmd.Parameters.AddWithValue("@TotalNbrOfRecords", TotalNbrOfRecords);
                // An empty file path goes as NULL, as in pushStandingOrder.
                if (string.IsNullOrEmpty(XLSFilePath))
                {
                    cmd.Parameters.AddWithValue("@XLSFilePath", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@XLSFilePath", XLSFilePath);
                }
                // Only the first column of the first row is read. Further rows or result sets are
                // ignored.
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    transError = true;
                    reader.Read();
                    // A NULL first column gives an empty string, which counts as ERROR below.
                    logBalance = reader[0] == DBNull.Value ? "" : reader[0].ToString();
                    reader.Close();
                }
                else
                {
                    // No result row sets the marker text error, which also yields ERROR.
                    logBalance = "error";
                }


                // The reader is closed on the rows path. Closing the connection here also ends an
                // unclosed reader from the no-rows path.
                conn.Close();
                Log("reconcileWalletSO", "LOG BALANCE", logBalance, DateTime.Now);

                if (isTrace)
                {
                    Log("reconcileWalletSO", "DBConnection", "Closed", DateTime.Now);
                }

                // A reply such as Transaction rolled back: insufficient funds contains the phrase
                // when lowercased and gives ERROR; any other non-empty text gives SUCCESS.
                returnString = !string.IsNullOrEmpty(logBalance) && !logBalance.ToLower().Contains("transaction rolled back")  && !logBalance.Equals("error") ?  "SUCCESS" : "ERROR";

               
                return returnString;
            }
            catch (Exception e)
            {
                Log("reconcileWalletSO", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs stored procedure reconcileSO for the given TranSimIDs inside a client-side
        /// SqlTransaction. It commits and returns success when the procedure returns at least one
        /// row. Otherwise it rolls back, pushes a RECONCILIATION notification and returns error. An
        /// exception also rolls back and notifies, and if the rollback itself throws, the
        /// connection is closed and a notification is still attempted.
        /// </summary>
        public string reconcileStandingOrder(string tranSimIDs)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlTransaction trans = null;

            bool transError = false;

            try
            {
                string returnString = "";
                Log("reconcileStandingOrder", "START", "Parameters : tranSimIDs:" + tranSimIDs, DateTime.Now);

                conn = new SqlConnection(conString);
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("reconcileStandingOrder", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }
                // The command comes from the connection, but it still needs its Transaction
                // property set below.
                cmd = conn.CreateCommand();
                // The transaction name only labels the transaction on the server side.
                trans = conn.BeginTransaction("reconcileStandingOrder");

                cmd.Connection = conn;
                // SqlCommand throws when its connection has a pending local transaction and the
                // command is not enlisted in it, so this assignment is required.
                cmd.Transaction = trans;

                string logBalance = "";
                
                try
                {
                    // The procedure runs inside the client transaction, so its changes last only
                    // if Commit runs.
                    cmd.CommandText = "reconcileSO";
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@TranSimIDS", tranSimIDs.Trim());

                    SqlDataReader reader = cmd.ExecuteReader();
                    // No rows from the procedure is taken as failure, and everything it did is
                    // rolled back.
                    if (!reader.HasRows)
                    {
                        transError = true;
                        // The reader is closed before Commit or Rollback run on the same
                        // connection.
                        reader.Close();
                    }
                    else
                    {
                        // Only the first column of the first row is read as the procedure's
                        // message.
                        reader.Read();
                        logBalance = reader[0] == DBNull.Value ? "" : reader[0].ToString();
                        reader.Close();
                    }
                    // The commit decision rests only on whether a row came back, not on that row's
                    // content.
                    if (!transError)
                    {
                        // Committed before logging, so a failing log write cannot undo the
                        // reconciliation.
                        trans.Commit();
                        conn.Close();

                        if (isTrace)
                        {
                            Log("reconcileStandingOrder", "DBConnection", "Closed", DateTime.Now);

                        }
                        Log("reconcileStandingOrder", "LOG BALANCE", logBalance, DateTime.Now);
                        returnString = "success";

                    }
                    else
                    {
                        // The rollback undoes everything the procedure did within this
                        // transaction.
                        trans.Rollback();
                        
                        // The event type field carries the TranSimIDs, so entries can be looked up
                        // by transaction.
                        Log("reconcileStandingOrder", "ERROR-Transaction RollBack. TransimIDS : " + tranSimIDs, "No rows returned", DateTime.Now);

                        // Notifications go to the RECONCILIATION module with priority 1, unlike
                        // the service maintenance ones.
                        ModuleNotification mailNotification = new ModuleNotification();
                        mailNotification.subject = "Transaction Roll Back-MerchantToIxririo Reconciliation";
                        mailNotification.body = "No rows returned during MerchantToIxririo Transaction reconciliation sql transaction. TransimIDS : " + tranSimIDs;
                        mailNotification.date = DateTime.Now;
                        mailNotification.module_name = "RECONCILIATION";
                        mailNotification.priority = 1;

                        // The notification result is only logged. The return value is error either
                        // way.
                        string returnValue = pushBOModuleNotification(mailNotification);
                        if (returnValue.ToLower().Trim().Equals("false") || returnValue.ToLower().Equals("error"))
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOT NOTIFIED => No rows returned during MerchantToIxririo Transaction reconciliation sql transaction. TransimIDS : " + tranSimIDs, DateTime.Now);

                        }
                        else
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOTIFIED => No rows returned during MerchantToIxririo Transaction reconciliation sql transaction. TransimIDS : " + tranSimIDs, DateTime.Now);

                        }

                        // The lowercase text success and error are the only results of the inner
                        // paths.
                        returnString = "error";
                    }
                } catch(Exception e)
                {
                    try
                    {

                        // Rollback can itself throw, for example when the connection broke, which
                        // is why a second catch follows.
                        trans.Rollback();
                        conn.Close();

                        Log("reconcileStandingOrder", "ERROR-Transaction RollBack. TranSimIDs Number : " + tranSimIDs, "Exception Message : " + e.Message, DateTime.Now);

                        ModuleNotification mailNotification=new ModuleNotification();
                        mailNotification.subject = "Transaction Roll Back-MerchantToIxririo Reconciliation";
                        mailNotification.body = "Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + tranSimIDs;
                        mailNotification.date = DateTime.Now;
                        mailNotification.module_name = "RECONCILIATION";
                        mailNotification.priority = 1;

                        string returnValue = pushBOModuleNotification(mailNotification);
                        if (returnValue.ToLower().Trim().Equals("false") || returnValue.ToLower().Equals("error"))
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + tranSimIDs, DateTime.Now);

                        }
                        else
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOTIFIED => Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + tranSimIDs, DateTime.Now);

                        }

                        returnString = "error";

                    }
                    catch (Exception e2)
                    {
                        // The connection is closed even though the rollback failed, and the error
                        // is still reported through a notification.
                        conn.Close();
                        Log("reconcileStandingOrder", "ERROR-Could Not Roll Back Transaction, TranSimIDs Number : " + tranSimIDs, "Exception Message : " + e2.Message, DateTime.Now);
                        ModuleNotification mailNotification = new ModuleNotification();
                        mailNotification.subject = "Transaction Roll Back-MerchantToIxririo Reconciliation";
                        mailNotification.body = "Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + tranSimIDs;
                        mailNotification.date = DateTime.Now;
                        mailNotification.module_name = "RECONCILIATION";
                        mailNotification.priority = 1;

                        string returnValue = pushBOModuleNotification(mailNotification);
                        if (returnValue.ToLower().Trim().Equals("false") || returnValue.ToLower().Equals("error"))
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + tranSimIDs, DateTime.Now);

                        }
                        else
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOTIFIED => Exception occurred during Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + tranSimIDs, DateTime.Now);

                        }
                        returnString = "error";
                    }
                }

                Log("reconcileStandingOrder", "END", "Update Status : " + returnString, DateTime.Now);
                return returnString;
            }
            catch (Exception e)
            {
                // Reached when opening the connection or starting the transaction fails, before
                // any procedure call.
                Log("reconcileStandingOrder", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs GetSOPaymentDetails for one payment id and maps each row to an SOPaymentDetail for
        /// the report. From the first row only, it stores the merchant's logo as a circular JPEG
        /// under MerchantsImage beside the executable and reuses an existing file. Every detail
        /// gets that same image path. Returns null on error, including an image column that does
        /// not hold a valid image.
        /// </summary>
        public List<SOPaymentDetail> getSOPaymentDetails(string paymentId)
        {
            SOPaymentDetail soPaymentDetail = null;
            List<SOPaymentDetail> soPaymentDetails = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            AESEncDecryption lobjAES = new AESEncDecryption();
            try
            {
                Log("getSOPaymentDetails", "START", "No Parameters", DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                soPaymentDetails = new List<SOPaymentDetail>();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getSOPaymentDetails", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = "GetSOPaymentDetails";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                // The payment id selects every transaction that the report for this payment
                // covers.
                cmd.Parameters.AddWithValue("@PaymentID", paymentId);
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    string lstrImagepath = "";
                    // Counter used so that the image handling runs only for the first row.
                    int i = 0;
                    while (rdr.Read())
                    {
                        // Every row gets the first row's image path, so the rows are taken to
                        // share one merchant.
                        if (i == 0)
                        {
                            string merchantID = rdr["MerchantID"] == DBNull.Value ? "" : rdr["MerchantID"].ToString();
                            // A NULL image becomes an empty array. Image.FromStream then throws,
                            // and the whole method returns null, unless the file already exists.
                            byte[] bytesMerchantImageBinary = rdr["MerchantImageBinary"] == DBNull.Value ? new byte[0] : (byte[])rdr["MerchantImageBinary"];
                            // The image folder sits beside the executable, like the log and report
                            // folders.
                            string StartupPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                            string lstrmerchantimagepath = StartupPath + "\\MerchantsImage";

                            Directory.CreateDirectory(lstrmerchantimagepath);
                            // The file is written once per merchant and reused afterwards, so a
                            // changed logo in the database is not picked up while the old file
                            // exists.
                            if (!File.Exists(lstrmerchantimagepath + "\\MerchantID" + merchantID + ".jpeg"))
                            {
                                MemoryStream strmmerchnatimage = new MemoryStream(bytesMerchantImageBinary);
                                System.Drawing.Image Mrchantimage = System.Drawing.Image.FromStream(strmmerchnatimage);

                                // The circle is centred with a radius of half the width. For a
                                // 200×100 image the radius is 100, so the circle is cut off at top
                                // and bottom, and everything outside it is white.
                                System.Drawing.Image bmpmer = ClipToCircle(Mrchantimage, new PointF(Mrchantimage.Width / 2, Mrchantimage.Height / 2), Mrchantimage.Width / 2, Color.White);
                                bmpmer.Save(lstrmerchantimagepath + "\\MerchantID" + merchantID + ".jpeg", System.Drawing.Imaging.ImageFormat.Jpeg);
                            }
                            // The path is set even when the file existed, so later rows of the
                            // same call see the same file.
                            lstrImagepath = lstrmerchantimagepath + "\\MerchantID" + merchantID + ".jpeg";
                        }
                        i++;

                        // Each NULL column becomes an empty string or 0. senderPhone is decrypted
                        // with the phone key, as in getMerchantPaymentsHistory.
                        soPaymentDetail = new SOPaymentDetail()
                        {
                            Amount = rdr["Amount"] == DBNull.Value ? "" : rdr["Amount"].ToString(),
                            BankName = rdr["BankName"] == DBNull.Value ? "" : rdr["BankName"].ToString(),
                            BeneficiaryIBAN = rdr["BeneficiaryIBAN"] == DBNull.Value ? "" : rdr["BeneficiaryIBAN"].ToString(),
                            BeneficiaryName = rdr["BeneficiaryName"] == DBNull.Value ? "" : rdr["BeneficiaryName"].ToString(),
                            CommissionValue = rdr["CommissionValue"] == DBNull.Value ? 0 : decimal.Parse(rdr["CommissionValue"].ToString()),
                            DateTime = rdr["DateTime"] == DBNull.Value ? "" : rdr["DateTime"].ToString(),
                            GrossAmount = rdr["GrossAmount"] == DBNull.Value ? 0 : decimal.Parse(rdr["GrossAmount"].ToString()),
                            ImageURL = lstrImagepath,
                            MerchantID = rdr["MerchantID"] == DBNull.Value ? "" : rdr["MerchantID"].ToString(),
                            MerchantName = rdr["MerchantName"] == DBNull.Value ? "" : rdr["MerchantName"].ToString(),
                            NetAmount = rdr["NetAmount"] == DBNull.Value ? 0 : decimal.Parse(rdr["NetAmount"].ToString()),
                            PaymentMode = rdr["PaymentMode"] == DBNull.Value ? "" : rdr["PaymentMode"].ToString(),
                            SOReference = rdr["SOReference"] == DBNull.Value ? "" : rdr["SOReference"].ToString(),
                            Tips = rdr["Tips"] == DBNull.Value ? "" : rdr["Tips"].ToString(),
                            TranDateTime = rdr["TranDateTime"] == DBNull.Value ? "" : rdr["TranDateTime"].ToString(),
                            TranID = rdr["TranID"] == DBNull.Value ? "" : rdr["TranID"].ToString(),
                            TranSimID = rdr["TranSimID"] == DBNull.Value ? "" : rdr["TranSimID"].ToString(),
                            AdditionalInfo = rdr["AdditionalInfo"] == DBNull.Value ? "" : rdr["AdditionalInfo"].ToString(),
                            MerchantEmail = rdr["MerchantEmail"] == DBNull.Value ? "" : rdr["MerchantEmail"].ToString(),
                            NbrOfTransactions = rdr["NbrOfTransactions"] == DBNull.Value ? "" : rdr["NbrOfTransactions"].ToString(),
                            Currency = rdr["Currency"] == DBNull.Value ? "" : rdr["Currency"].ToString(),
                            Branch = rdr["Branch"] == DBNull.Value ? "" : rdr["Branch"].ToString(),
                            MerchantUser = rdr["MerchantUser"] == DBNull.Value ? "" : rdr["MerchantUser"].ToString(),
                            MerchantUserType = rdr["MerchantUserType"] == DBNull.Value ? "": rdr["MerchantUserType"].ToString(),
                            commission = rdr["commission"] == DBNull.Value ? "" : rdr["commission"].ToString(),
                            type = rdr["type"] == DBNull.Value ? "" : rdr["type"].ToString(),
                            SenderName = rdr["senderName"] == DBNull.Value ? "" : rdr["senderName"].ToString(),
                            SenderPhone = rdr["senderPhone"] == DBNull.Value ? "" : lobjAES.AesDecryptString(rdr["senderPhone"].ToString(), "<PHONE_KEY>"),
                            ReasonForTransfer = rdr["ReasonForTransfer"] == DBNull.Value ? "" : rdr["ReasonForTransfer"].ToString(),
                            ReceiverName = rdr["ReceiverName"] == DBNull.Value ? "" : rdr["ReceiverName"].ToString(),
                            ReferenceNo = rdr["ReferenceNo"] == DBNull.Value ? "" : rdr["ReferenceNo"].ToString(),
                            ReportType = rdr["ReportType"] == DBNull.Value ? "" : rdr["ReportType"].ToString(),

                        };

                        soPaymentDetails.Add(soPaymentDetail);
                    }
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getSOPaymentDetails", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getSOPaymentDetails", "END", "List size : " + soPaymentDetails.Count, DateTime.Now);
                return soPaymentDetails;
            }
            catch (Exception e)
            {
                Log("getSOPaymentDetails", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Draws srcImage onto a bitmap of the same size filled with backGround, clipped to a
        /// circle of the given radius around center, and returns the new bitmap. The caller owns
        /// the returned bitmap.
        /// </summary>
        private System.Drawing.Image ClipToCircle(System.Drawing.Image srcImage, PointF center, float radius, System.Drawing.Color backGround)
        {
            // The source pixel format is kept. Graphics.FromImage throws for indexed formats, so a
            // palette-based logo ends in getSOPaymentDetails' catch.
            System.Drawing.Image dstImage = new Bitmap(srcImage.Width, srcImage.Height, srcImage.PixelFormat);

            using (Graphics g = Graphics.FromImage(dstImage))
            {
                // The bounding square of the circle. With center (100, 50) and radius 100 it spans
                // 0 to 200 across and −50 to 150 down.
                RectangleF r = new RectangleF(center.X - radius, center.Y - radius, radius * 2, radius * 2);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (System.Drawing.Brush br = new SolidBrush(backGround))
                {
                    // The background is filled first, so whatever lies outside the clip stays that
                    // colour.
                    g.FillRectangle(br, 0, 0, dstImage.Width, dstImage.Height);
                }

                System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
                path.AddEllipse(r);

                // After SetClip, DrawImage paints only inside the ellipse.
                g.SetClip(path);
                g.DrawImage(srcImage, 0, 0);

                return dstImage;
            }
        }

        /// <summary>
        /// Fills the dsSOPaymentReport dataset from the payment details, picks a pair of RDLC
        /// templates by report type and transaction type, and exports both through Export. Returns
        /// the comma-separated file paths. Every TranDateTime must match the pattern; the first
        /// that does not stops row building, and the method returns error without writing files. An
        /// empty list fails at SOPaymentDetails[0] and also returns error.
        /// </summary>
        public string generateRdlcReport(List<SOPaymentDetail> SOPaymentDetails)
        {
            ReportViewer rdlcTempReport = null;
            ReportViewer rdlcFinalReport = null;
            try
            {
                string reportType = "";
                string returnValue = "";
                string type = "";
                rdlcTempReport = new ReportViewer();
                rdlcFinalReport = new ReportViewer();
                dsSOPaymentReport dt = new dsSOPaymentReport();

                Log("generateRdlcReport", "START", "Payments : " + serializeToJSON(SOPaymentDetails), DateTime.Now);

                // Once a bad TranDateTime is found, the remaining rows are skipped, and the flag
                // blocks the export.
                bool paymentErrorPattern = false;

                for (int j = 0; j < SOPaymentDetails.Count; j++)
                {
                    if (!paymentErrorPattern)
                    {
                        // type is overwritten on every row, so the template choice below uses the
                        // last row processed.
                        type = SOPaymentDetails[j].type;

                        DataRow row = dt.Tables["SOPaymentDetails"].NewRow();
                        // The pattern is a four-digit year, two-digit month and day with slashes,
                        // then a space and an HH:mm time. It is not anchored, so the value only
                        // has to contain such a date and time somewhere.
                        System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"[0-9]{4}[/][0-9][0-9][/][0-9][0-9] [0-2][0-9]:[0-5][0-9]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        System.Text.RegularExpressions.Match matches = regEx.Match(SOPaymentDetails[j].TranDateTime);

                        // The trimmed text is split on spaces, and the first two pieces become the
                        // date and time. They are the date and time only when nothing precedes
                        // them.
                        string[] lstrData = matches.Success ? SOPaymentDetails[j].TranDateTime.Trim().Split(' ') : null;


                        if (matches.Success)
                        {
                            row["TranDate"] = lstrData[0];
                            row["TranTime"] = lstrData[1];
                            row["DateTime"] = SOPaymentDetails[j].DateTime;
                            row["SOReference"] = SOPaymentDetails[j].SOReference;
                            // Formatting with #0.00## then parsing back rounds to at most four
                            // decimals, so 12.34567 becomes 12.3457.
                            row["GrossAmount"] = decimal.Parse(SOPaymentDetails[j].GrossAmount.ToString("#0.00##"));
                            row["CommissionValue"] = decimal.Parse(SOPaymentDetails[j].CommissionValue.ToString("#0.00##"));
                            row["NetAmount"] = decimal.Parse(SOPaymentDetails[j].NetAmount.ToString("#0.00##"));
                            row["MerchantName"] = SOPaymentDetails[j].MerchantName;
                            row["MerchantID"] = SOPaymentDetails[j].MerchantID;
                            row["TranID"] = SOPaymentDetails[j].TranID;
                            row["TranSimID"] = SOPaymentDetails[j].TranSimID;
                            // Tips and Amount arrive as text and must parse as decimals. An empty
                            // value throws, and the method returns error.
                            row["Tips"] = decimal.Parse(SOPaymentDetails[j].Tips).ToString("#0.00##");
                            row["Amount"] = decimal.Parse(SOPaymentDetails[j].Amount).ToString("#0.00##");
                            row["ImageURL"] = "file:///" + SOPaymentDetails[j].ImageURL.Replace("/", "\\");
                            row["PaymentMode"] = SOPaymentDetails[j].PaymentMode;
                            row["BeneficiaryIBAN"] = SOPaymentDetails[j].BeneficiaryIBAN;
                            row["BankName"] = SOPaymentDetails[j].BankName;
                            row["BeneficiaryName"] = SOPaymentDetails[j].BeneficiaryName;
                            row["MerchantEmail"] = SOPaymentDetails[j].MerchantEmail;
                            row["NbrOfTransactions"] = SOPaymentDetails[j].NbrOfTransactions;
                            row["Currency"] = SOPaymentDetails[j].Currency;
                            row["Branch"] = SOPaymentDetails[j].Branch;
                            row["MerchantUser"] = SOPaymentDetails[j].MerchantUser;
                            row["senderName"] = SOPaymentDetails[j].SenderName;
                            row["senderPhone"] = SOPaymentDetails[j].SenderPhone;
                            row["MerchantUserType"] = SOPaymentDetails[j].MerchantUserType;
                            row["commission"] = SOPaymentDetails[j].commission;
                            row["ReasonForTransfer"] = SOPaymentDetails[j].ReasonForTransfer;
                            row["ReferenceNo"] = SOPaymentDetails[j].ReferenceNo;
                            row["ReceiverName"] = SOPaymentDetails[j].ReceiverName;
                            row["PAClass"] = SOPaymentDetails[j].PAClass;
                            row["PAEvent"] = SOPaymentDetails[j].PAEvent;
                            row["PAStudentFLName"] = SOPaymentDetails[j].PAStudentFLName;
                            row["PAQuantity"] = SOPaymentDetails[j].PAQuantity;
                            dt.Tables["SOPaymentDetails"].Rows.Add(row);
                        }
                        else
                        {
                            // Only the first bad value sets the flag. Rows added before it stay in
                            // the dataset but are never exported.
                            paymentErrorPattern = true;
                        }
                    }
                }

                if (!paymentErrorPattern)
                {
                    // The parents' report template wins over the type-based choice whenever the
                    // first detail's ReportType is PAREPORT.
                    if (SOPaymentDetails[0].ReportType.ToUpper().Equals("PAREPORT"))
                    {
                        rdlcTempReport.LocalReport.ReportPath = System.Windows.Forms.Application.StartupPath + "\\SOPaymentReport-ParentsAss.rdlc";
                        rdlcFinalReport.LocalReport.ReportPath = System.Windows.Forms.Application.StartupPath + "\\SOPaymentReportPDF-ParentsAss.rdlc";
                    }
                    else
                    {

                        // The transaction type picks the Utilities or Veltavel template pair, and
                        // every other type uses the default pair.
                        if (type.ToUpper().Trim() == "WALLETTOUTILITIES")
                        {
                        rdlcTempReport.LocalReport.ReportPath = System.Windows.Forms.Application.StartupPath + "\\SOPaymentReport-Utilities.rdlc";
                        rdlcFinalReport.LocalReport.ReportPath = System.Windows.Forms.Application.StartupPath + "\\SOPaymentReportPDF-Utilities.rdlc";
                        }
                        else if(type.ToUpper().Trim() == "WALLETTOVELTAVEL")
                        {
                        rdlcTempReport.LocalReport.ReportPath = System.Windows.Forms.Application.StartupPath + "\\SOPaymentReport-Veltavel.rdlc";
                        rdlcFinalReport.LocalReport.ReportPath = System.Windows.Forms.Application.StartupPath + "\\SOPaymentReportPDF-Veltavel.rdlc";
                        }
                        else
                        {

                        rdlcTempReport.LocalReport.ReportPath = System.Windows.Forms.Application.StartupPath + "\\SOPaymentReport.rdlc";
                        rdlcFinalReport.LocalReport.ReportPath = System.Windows.Forms.Application.StartupPath + "\\SOPaymentReportPDF.rdlc";
                        }
                    }
                    // Each template pair is loaded from beside the executable, so a missing .rdlc
                    // file throws at render time and the method returns error.
                    rdlcTempReport.LocalReport.DataSources.Clear();
                    rdlcFinalReport.LocalReport.DataSources.Clear();
                    rdlcTempReport.LocalReport.EnableExternalImages = true;
                    rdlcFinalReport.LocalReport.EnableExternalImages = true;
                    // The data source name must match the dataset name used in the .rdlc files.
                    // The same source object feeds both reports.
                    ReportDataSource repsource = new ReportDataSource("dtSOPaymentDetails", dt.Tables["SOPaymentDetails"]);
                    rdlcTempReport.LocalReport.DataSources.Add(repsource);
                    rdlcTempReport.LocalReport.Refresh();
                    rdlcFinalReport.LocalReport.DataSources.Add(repsource);
                    rdlcFinalReport.LocalReport.Refresh();

                    // One timestamp names both files, so the PDF and the Excel file of one run
                    // share a base name.
                    string time = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    Dictionary<string, string> reportDetails = new Dictionary<string, string>();
                    Dictionary<string, LocalReport> reports = new Dictionary<string, LocalReport>();

                    // Both files are named merchantId_timestamp and differ only in extension. The
                    // dictionary's order makes the PDF the first export.
                    reportDetails.Add(".pdf", SOPaymentDetails[0].MerchantID + "_" + time);
                    reportDetails.Add(".xls", SOPaymentDetails[0].MerchantID + "_" + time);
                    reports.Add(".pdf", rdlcFinalReport.LocalReport);
                    reports.Add(".xls", rdlcTempReport.LocalReport);
                    // Export returns the paths joined by commas, or error, and that text is
                    // returned as given.
                    returnValue = Export(reports, reportDetails);

                    Log("generateRdlcReport", "END", "Reports generated on " + returnValue, DateTime.Now);

                }
                else
                {
                    Log("generateRdlcReport", "ERROR", "Mismatched Regex TranDateTime", DateTime.Now);

                    // A TranDateTime mismatch returns error before any file is written.
                    return "error";
                }


                return returnValue;
            }
            catch (Exception e)
            {
                Log("generateRdlcReport", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";

            }
        }

        /// <summary>
        /// Writes each requested format into SOReports/yyyy/MM/dd beside the executable and returns
        /// the written paths joined by commas. The .pdf entry renders the report as one JPEG per
        /// page through CreateStream and draws each image on a landscape page with PdfSharp. The
        /// .xls entry renders with the Excel extension. Any exception returns error, possibly after
        /// some files were written.
        /// </summary>
        private string Export(Dictionary<string, LocalReport> reports, Dictionary<string, string> reportDetails)
        {
            try
            {
                string returnPath = "";
                Log("Export", "START", "Report Details :  " + serializeToJSON(reportDetails), DateTime.Now);

                foreach (KeyValuePair<string, string> reportFormat in reportDetails)
                {
                    // The page stream list is replaced before each format, so CreateStream always
                    // fills a fresh list.
                    this.renderedReportStreams = new List<System.IO.Stream>();

                    // A PdfDocument is created for every format but is saved only in the .pdf
                    // branch.
                    PdfDocument pdf = new PdfDocument();
                    byte[] bytes = new byte[0];

                    if ((reportFormat.Key == ".pdf"))
                    {
                        // The page is 29.7 cm wide and 21 tall, and PageHeight carries no unit.
                        // With half-centimetre margins, each rendered image matches a landscape A4
                        // page.
                        string deviceInfo = "<DeviceInfo>  <OutputFormat>JPEG</OutputFormat>  <PageWidth>29.7cm</PageWidth>  <PageHeight>21</PageHeight>  <MarginTop>0.5cm</MarginTop>  <MarginLeft>0.5cm</MarginLeft>  <MarginRight>0.5cm</MarginRight>  <MarginBottom>0.5cm</MarginBottom></DeviceInfo>";
                        Warning[] Warnings;

                        // The Image renderer calls CreateStream once per page, so
                        // renderedReportStreams ends with one stream per page, in page order.
                        reports[".pdf"].Render("Image", deviceInfo, CreateStream, out Warnings);
                        foreach (var imagestream in renderedReportStreams)
                        {
                            // Each stream is rewound because the renderer leaves it positioned at
                            // its end.
                            imagestream.Position = 0;

                            PdfPage page = new PdfPage();
                            // A4 dimensions in centimetres with landscape orientation. Each page
                            // is added before drawing so that XGraphics can target it.
                            page.Width = XUnit.FromCentimeter(21);
                            page.Height = XUnit.FromCentimeter(29.7);
                            page.Orientation = PageOrientation.Landscape;
                            pdf.Pages.Add(page);

                            // The page image is loaded from its memory stream. The stream must
                            // stay open while the PDF is built.
                            XImage img = XImage.FromStream(imagestream);
                            // Draws on the page just added, the last one in the document, placing
                            // the image at the top-left corner at its natural size.
                            XGraphics xgraphics = XGraphics.FromPdfPage(pdf.Pages[pdf.PageCount - 1]);


                            // draw the original image
                            xgraphics.DrawImage(img, 0, 0);
                            // Counts every page drawn by this instance.
                            reportCurrentPageIndex++;
                        }
                    }
                    else if (reportFormat.Key == ".xls")
                    {
                        // The list must have at least two entries, or extensions[1] throws. The
                        // Render call below chooses the output format by the name Excel.
                        RenderingExtension[] extensions = reports[".xls"].ListRenderingExtensions();
                        RenderingExtension selectedExtension = null;
                        switch (reportFormat.Key)
                        {
                            case ".xls":
                                // Only the .xls key reaches this switch, so this case is the one
                                // that can set the extension.
                                selectedExtension = extensions[1];
                                break;
                        }

                        if (selectedExtension != null)
                        {
                            Warning[] Warnings;
                            string[] streamIds;
                            string mimeType, encoding, extension;
                            // This Render overload returns the whole file as bytes, which are
                            // written to disk below.
                            bytes = reports[".xls"].Render("Excel", null, out mimeType, out encoding, out extension, out streamIds, out Warnings);
                        }
                    }

                    // Reports go beside the executable, under a folder for each day, created on
                    // demand.
                    var StartupPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                    string directory = StartupPath + "/SOReports/" + System.DateTime.Now.ToString("yyyy") + "/" + System.DateTime.Now.ToString("MM") + "/" + System.DateTime.Now.ToString("dd");
                    System.IO.Directory.CreateDirectory(directory);

                    // Each path is added with a trailing comma, and the final TrimEnd removes the
                    // last one.
                    returnPath = returnPath + directory + "/" + reportFormat.Value + reportFormat.Key + ",";
                    string path = directory + "/" + reportFormat.Value + reportFormat.Key;

                    // Each format is written with its own mechanism: PdfSharp's Save for the PDF
                    // and a plain FileStream for the Excel bytes.
                    if (reportFormat.Key == ".pdf")
                    {
                        pdf.Save(path);
                        pdf.Close();
                    }
                    else if (reportFormat.Key == ".xls")
                    {
                        // FileMode.Create overwrites a file with the same name.
                        System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Create);
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Close();
                    }

                }

                Log("Export", "END", "Exported to  " + returnPath.TrimEnd(','), DateTime.Now);
                // The caller receives the path of the PDF, then the path of the Excel file.
                return returnPath.TrimEnd(',');
            }
            catch (Exception e)
            {

                Log("Export", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
        }

        /// <summary>
        /// Callback for LocalReport.Render. It gives the renderer a new MemoryStream for each page
        /// and keeps it in renderedReportStreams so Export can read the pages afterwards. All page
        /// images stay in memory for the whole export.
        /// </summary>
        private Stream CreateStream(string name, string fileNameExtension, Encoding encoding, string mimeType, bool willSeek)
        {
            try
            {
                Stream stream = new MemoryStream();
                // renderedReportStreams must have been created by Export before rendering starts,
                // or Add throws and null goes back to the renderer.
                renderedReportStreams.Add(stream);
                return stream;
            }
            catch (Exception e)
            {

                Log("CreateStream", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
        }

        /// <summary>
        /// Reads the SMTP host, port and sender from the first MAIL_Parameters row and sends a mail
        /// over SSL with optional attachments. Returns true when sent, and false when no parameter
        /// row exists or anything fails. AttachementPath and AttName are parallel comma-separated
        /// lists, so a.pdf,b.xls with A.pdf,B.xls names each file in turn. A names list shorter
        /// than the paths list throws and returns false.
        /// </summary>
        public bool SendNewMailReport(string to, string subject, string body, string AttachementPath = "", string AttName = "")
        {
            Log("SendNewMailReport", "START", "to = " + to + ", subject = " + subject + ", Body = " + body + ", AttachementPath = " + AttachementPath + ",AttachementName = " + AttName, DateTime.Now);

            // The connection is created before the try, so building it from a malformed connection
            // string throws out of the method instead of returning false.
            SqlConnection conn = new SqlConnection(conString);
            bool returnValue = false;
            try
            {
                string from = "";
                string host = "";
                int port = 0;
                string pass = "";

                // No ORDER BY is given, so with several rows the server decides which one is
                // first.
                string strSql = @"select top 1 SMTP_IP, SMTP_Port, MAIL_FROM from MAIL_Parameters";
                SqlCommand cmd = new SqlCommand(strSql, conn);
                if (conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    Log("SendNewMailReport", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                SqlDataReader reader = cmd.ExecuteReader();
                // Without a parameter row no mail is sent, and the method returns false.
                if (reader.HasRows && reader.Read())
                {
                    host = reader["SMTP_IP"].ToString();
                    from = reader["MAIL_FROM"].ToString();
                    port = Int32.Parse(reader["SMTP_Port"].ToString());
                    pass = "<SMTP_PASSWORD>";
                    // The connection is closed before sending, because the values it supplied were
                    // already copied into locals.
                    conn.Close();
                    // Sets TLS 1.2 for the whole process, like SendDirectSMS.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage(from, to, subject, body);

                    FileStream FileStreamData = null;
                    if (!string.IsNullOrEmpty(AttachementPath))
                    {

                        // The paths are split on commas without trimming, so a space after a comma
                        // becomes part of the next path.
                        string[] attachmentPaths = AttachementPath.Split(new string[] { "," }, StringSplitOptions.None);
                        string[] attachmentNames = AttName.Split(new string[] { "," }, StringSplitOptions.None);

                        // Each file is opened as a stream for its attachment. A missing file
                        // throws, and the method returns false.
                        for (int i = 0; i < attachmentPaths.Count(); i++)
                        {
                            FileStreamData = File.OpenRead(attachmentPaths[i]);
                            System.Net.Mail.Attachment attachment = new System.Net.Mail.Attachment(FileStreamData, attachmentNames[i]);

                            mail.Attachments.Add(attachment);
                        }


                    }
                    System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient(host, port);


                    // The sender address doubles as the SMTP user name.
                    client.Credentials = new System.Net.NetworkCredential(from, pass);


                    // SSL is always on, so the configured port must accept an encrypted
                    // connection.
                    client.EnableSsl = true;
                    client.Send(mail);
                    // Disposing the message also disposes its attachments and the file streams
                    // they wrap.
                    mail.Dispose();
                    returnValue = true;
                }
                else
                {
                    // The row missing is the only non-exception path that returns false.
                    returnValue = false;
                }

                Log("SendNewMailReport", "END", "Returned  : " + returnValue, DateTime.Now);
                return returnValue;
            }
            catch (Exception e)
            {
                Log("SendNewMailReport", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return false;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when item equals any element of items under default equality. Strings are
        /// therefore compared ordinally and case-sensitively, so updateService rejects SRV_STATUS.
        /// A null items array throws ArgumentNullException.
        /// </summary>
        public bool In<T>(T item, params T[] items)
        {
            if (items == null)
                throw new ArgumentNullException("items");

            // Contains here is the LINQ extension, which uses EqualityComparer<T>.Default.
            return items.Contains(item);
        }

        /// <summary>
        /// Translates a merchant's branch code into its name through Merchant_CustomBranch. Returns
        /// the code itself when no row matches or on error, and an empty string when the row's name
        /// is NULL.
        /// </summary>
        public string getMerchantBranchByBranchCode(int MerchantID, string BranchCode)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            // Starting with the code means every path that finds no name returns the code
            // unchanged.
            string BranchName = BranchCode;
            try
            {
                Log("getMerchantBranchByBranchCode", "START", "MerchantID : " + MerchantID + ", BranchCode : " + BranchCode, DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getMerchantBranchByBranchCode", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else { conn.Open(); }

                cmd.CommandText = "select BranchName from Merchant_CustomBranch where MerchantID =@MerchantID and BranchCode=@BranchCode";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@BranchCode", BranchCode);
                cmd.Parameters.AddWithValue("@MerchantID", MerchantID);

                rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    // Only the first matching row is read.
                    rdr.Read();

                    // A NULL name gives an empty string, not the code.
                    BranchName = rdr["BranchName"] == DBNull.Value ? "" : rdr["BranchName"].ToString();
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getMerchantBranchByBranchCode", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getMerchantBranchByBranchCode", "END", "Returned BranchName : " + BranchName, DateTime.Now);

                return BranchName;
            }
            catch (Exception e)
            {
                Log("getMerchantBranchByBranchCode", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                // Errors return the code just as no match does, so callers cannot tell the two
                // cases apart from the result.
                return BranchName;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        #endregion ProcessingFunctions

    }
}
