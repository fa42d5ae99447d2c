using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace elriDor.Tests
{
    /// <summary>
    /// What the tests share: the two databases as the service reaches them (through the SQL Server
    /// stand-in), the test process's clock (libfaketime), and the mails that the SMTP stand-in wrote.
    /// </summary>
    internal static class Fixture
    {
        public static string SOExec { get { return Global.getInstance("").conString; } }
        public static string Logs { get { return Global.getInstance("").LogConString; } }

        public static List<Dictionary<string, object>> Query(string conString, string sql, params object[] nameValues)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var conn = new SqlConnection(conString))
            using (var cmd = Command(conn, sql, nameValues))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        public static object Scalar(string conString, string sql, params object[] nameValues)
        {
            using (var conn = new SqlConnection(conString))
            using (var cmd = Command(conn, sql, nameValues))
            {
                return cmd.ExecuteScalar();
            }
        }

        public static void Exec(string conString, string sql, params object[] nameValues)
        {
            using (var conn = new SqlConnection(conString))
            using (var cmd = Command(conn, sql, nameValues))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private static SqlCommand Command(SqlConnection conn, string sql, object[] nameValues)
        {
            conn.Open();
            var cmd = new SqlCommand(sql, conn);
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? DBNull.Value);
            }
            return cmd;
        }

        /// <summary>Sets the clock that the service's code reads (DateTime.Now); it runs on from there.</summary>
        public static void SetClock(DateTime at)
        {
            string file = Environment.GetEnvironmentVariable("FAKETIME_TIMESTAMP_FILE");
            Assert.False(string.IsNullOrEmpty(file), "run the tests with tests/run.sh: they need libfaketime");
            File.WriteAllText(file, at.ToString("@yyyy-MM-dd HH:mm:ss"));
            Assert.Equal(at.Date, DateTime.Now.Date);
        }

        /// <summary>
        /// Clears what the jobs read and write, and sets the configuration that every job's chain loads:
        /// this service ON and alone, long timer delays (a handler re-enables its timer), the shipped hours and day.
        /// </summary>
        public static void Reset()
        {
            Exec(SOExec, @"delete from transactions; delete from merchant_so; delete from merchant_master;
                delete from so_history; delete from external_payments; delete from wallets; delete from user_master;
                delete from merchant_customizations; delete from merchant_custombranch");
            Exec(SOExec, "update SOExec_Config set srv_EOBDMsTimeDelay = @delay, srv_RTMsTimeDelay = @delay, srv_RecMsTimeDelay = @delay, srv_EOWMsTimeDelay = @delay, srv_ScheduledMsTimeDelay = @delay, EOBDTime = '18', EOWTime = '17', ScheduledTime = '10', ExtTrsfTime = '20', EOWDay = 'FRIDAY', srv_autoSwitch = false, srv_minutesToNotifyMaintenance = 30",
                "@delay", 3600000);
            Exec(SOExec, "delete from SOExec_SrvDetails where srv_name <> 'elriDor'");
            Exec(SOExec, "update SOExec_SrvDetails set srv_status = 'ON', priority = 1, srv_dateProcessed = @now", "@now", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            Exec(Logs, "delete from Modules_Notifications");
        }

        /// <summary>A merchant with one active standing order of the given type; returns its id.</summary>
        public static int AddMerchant(string soType, string iban, int bankId, decimal commission, bool isStaticCommission = false,
            decimal minAmount = 0, int limitDays = 0, DateTime? lastSODate = null, bool isWalletSO = false)
        {
            int merchantId = (int)Scalar(SOExec, "insert into merchant_master (name, email, commission, isStaticCommission) output inserted.merchantid values (@name, @email, @commission, @static)",
                "@name", "Merchant " + iban.Substring(iban.Length - 4), "@email", "merchant@localhost", "@commission", commission, "@static", isStaticCommission);
            Exec(SOExec, "insert into merchant_so (merchantid, bankid, name, iban, sotype, sominamount, sominamount_limitdays, lastsodate, iswalletso) values (@merchant, @bank, @name, @iban, @type, @min, @days, @last, @wallet)",
                "@merchant", merchantId, "@bank", bankId, "@name", "Beneficiary " + merchantId, "@iban", new AESEncDecryption().AesEncryptString(iban, "<IBAN_KEY>"),
                "@type", soType, "@min", minAmount, "@days", limitDays, "@last", lastSODate.HasValue ? lastSODate.Value.ToString("yyMMddHHmmssfff") : null,
                "@wallet", isWalletSO);
            return merchantId;
        }

        /// <summary>A user's wallet with that IBAN and maximum balance, and no other limits; returns the user's id.</summary>
        public static int AddWallet(string iban, decimal maxBalance)
        {
            int userId = (int)Scalar(SOExec, "insert into user_master (fname, lname, mobileno) output inserted.userid values ('Wallet', 'Owner', '+306900000001')");
            Exec(SOExec, "insert into wallets (userid, number, type, maxbalanceamount, maxmonthlyamountreceived, maxweeklyamountreceived, maxdailyamountreceived) values (@user, @iban, 'PERSONAL', @max, 0, 0, 0)",
                "@user", userId, "@iban", new AESEncDecryption().AesEncryptString(iban, "<IBAN_KEY>"), "@max", maxBalance);
            return userId;
        }

        /// <summary>
        /// Two merchants with standing orders of one type: one paid at the ASTRO bank with 2% of each
        /// transaction less its tips, rounded up to the cent (100 and 50 with 5 tips: 147.10 paid, 2.90
        /// kept), one at another bank with a static commission of 1.50 a transaction (80 and 20: 97.00 paid).
        /// </summary>
        public static int[] AddTwoMerchants(string soType)
        {
            int astro = AddMerchant(soType, "GR1601101250000000012345671", 1, 2m);
            AddTransaction(astro, 100m);
            AddTransaction(astro, 50m, tips: 5m);
            int national = AddMerchant(soType, "GR1601101250000000054321672", 2, 1.5m, isStaticCommission: true);
            AddTransaction(national, 80m);
            AddTransaction(national, 20m);
            return new[] { astro, national };
        }

        /// <summary>What a job has done with the two merchants of <see cref="AddTwoMerchants"/>.</summary>
        public static void AssertTwoMerchantsPaid(int[] merchants, string soType)
        {
            Assert.Equal(147.10m, PaidAtBank(merchants[0]));
            Assert.Equal(97.00m, PaidAtBank(merchants[1]));
            var orders = Query(SOExec, "select merchantid, sotype, totalamount, totalcommission, totalnbrofrecords from so_history order by totalamount desc");
            Assert.Equal(new object[] { merchants[0], soType, 147.10m, 2.90m, 2 }, orders[0].Values);
            Assert.Equal(new object[] { merchants[1], soType, 97.00m, 3.00m, 2 }, orders[1].Values);
            Assert.All(merchants, merchant => Assert.Equal(2, Reconciled(merchant)));
            Assert.Equal(0, Convert.ToInt32(Scalar(SOExec, "select count(*) from merchant_so where lastsodate is null")));
        }

        /// <summary>An approved, unreconciled transaction paid to the merchant; returns its TranSimID.</summary>
        public static long AddTransaction(int merchantId, decimal amount, decimal tips = 0, string tranType = "WALLETTOMERCHANT",
            string cardType = null, decimal? cardDiscount = null)
        {
            return (long)Scalar(SOExec, "insert into transactions (merchantid, amount, cramount, tips, trantype, philocardtype, philodiscount) output inserted.transimid values (@merchant, @amount, @amount, @tips, @type, @card, @discount)",
                "@merchant", merchantId, "@amount", amount, "@tips", tips, "@type", tranType, "@card", cardType, "@discount", cardDiscount);
        }

        public static int Reconciled(int merchantId)
        {
            return Convert.ToInt32(Scalar(SOExec, "select count(*) from transactions where merchantid = @merchant and isReconciled = 1", "@merchant", merchantId));
        }

        /// <summary>The amounts of the merchant's standing order payments, as the bank stand-in holds them, smallest first.</summary>
        public static List<decimal> PaidAtBankAll(int merchantId)
        {
            var paymentIds = Query(SOExec, "select e.PaymentId from External_Payments e join so_history h on h.maptotrans = e.maptotrans where h.merchantid = @merchant", "@merchant", merchantId)
                .Select(row => (string)row["PaymentId"]).ToList();
            return BankPayments().Where(p => paymentIds.Contains((string)p["PaymentId"])).Select(p => Convert.ToDecimal(p["TotalAmount"])).OrderBy(a => a).ToList();
        }

        /// <summary>The amount of the merchant's one standing order payment, as the bank stand-in holds it.</summary>
        public static decimal PaidAtBank(int merchantId)
        {
            return PaidAtBankAll(merchantId).Single();
        }

        /// <summary>The payments that the bank stand-in holds, asked of its API as the service asks it.</summary>
        public static List<Dictionary<string, object>> BankPayments()
        {
            using (var web = BankClient())
            {
                return new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(web.DownloadString("http://127.0.0.1:8085/payments"));
            }
        }

        /// <summary>A payment initiated at the bank stand-in and not submitted; returns its id.</summary>
        public static string InitiatePaymentAtBank()
        {
            using (var web = BankClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                string payment = web.UploadString("http://127.0.0.1:8085/payments", "{\"BeneficiaryDetails\":{\"BeneficiaryIBAN\":\"GR1601101250000000012345671\",\"BeneficiaryName\":\"TEST\"},"
                    + "\"PaymentIBAN\":\"GR1601101250000000012300695\",\"InstructedCCY\":\"EUR\",\"ValueDate\":\"2026-12-14\",\"InstructedAmount\":10}");
                return (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(payment)["PaymentId"];
            }
        }

        private static WebClient BankClient()
        {
            var json = new JavaScriptSerializer();
            var web = new WebClient();
            web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            var token = json.Deserialize<Dictionary<string, object>>(web.UploadString("http://127.0.0.1:8085/oauth2/token",
                "client_id=elridor-client&client_secret=elridor-secret&grant_type=password&scope=payments&username=elridor&password=elridor-pass"));
            web.Headers[HttpRequestHeader.Authorization] = token["token_type"] + " " + token["access_token"];
            web.Headers["X-IBM-Client-Id"] = "elridor-client";
            return web;
        }

        /// <summary>The mails in the SMTP stand-in's outbox, oldest first.</summary>
        public static List<string> Mails()
        {
            string outbox = Environment.GetEnvironmentVariable("SMTP_OUTBOX");
            if (string.IsNullOrEmpty(outbox) || !Directory.Exists(outbox))
            {
                return new List<string>();
            }
            return Directory.GetFiles(outbox).OrderBy(f => f, StringComparer.Ordinal).Select(File.ReadAllText).ToList();
        }
    }
}
