/*
 * Tests the reconciliation job on standing-order payments already made by the RT job. Each test
 * pays a 100 transaction through RTWorkProcess, may then alter the stored data, and runs
 * RecWorkProcess once at Monday 10:05. On success the so_history row is marked executed, the
 * external payment is recorded as EXECUTED, and the merchant is mailed a PDF and an XLS report. A
 * report that cannot be built sends a different mail. A payment still awaiting authorization stays
 * pending. An order whose transaction cannot be found is rolled back and logged as a
 * RECONCILIATION notification.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Pdf.IO;
using Xunit;

namespace elriDor.Tests
{
    public class RecTests
    {
        private static readonly DateTime Monday10 = new DateTime(2026, 12, 14, 10, 5, 0);

        public RecTests()
        {
            Fixture.SetClock(Monday10);
            Fixture.Reset();
        }

        private static void Tick()
        {
            new global::elriDor.elriDor().RecWorkProcess(null, null);
        }

        /// <summary>A merchant's transaction, paid at once by the RT job, so that its standing order waits for reconciliation.</summary>
        private static long PaidStandingOrder(int merchant)
        {
            // Gives the merchant an image in merchantimagebinary before any report is built.
            using (var logo = new Bitmap(32, 32))
            using (var png = new MemoryStream())
            {
                logo.Save(png, ImageFormat.Png);
                Fixture.Exec(Fixture.SOExec, "update merchant_master set merchantimagebinary = @logo where merchantid = @merchant", "@logo", png.ToArray(), "@merchant", merchant);
            }
            long tranSimId = Fixture.AddTransaction(merchant, 100m);
            // Puts the branch under the shop key, which the merchant's customization maps to the
            // report's Branch column.
            Fixture.Exec(Fixture.SOExec, "update transactions set additionalinfo = @info where transimid = @id", "@info", "{\"shop\":\"Syntagma\"}", "@id", tranSimId);
            new global::elriDor.elriDor().RTWorkProcess(null, null);
            // The RT job must have paid 98.00 (100 less 2%) before reconciliation has anything to
            // find.
            Assert.Equal(98.00m, Fixture.PaidAtBank(merchant));
            return tranSimId;
        }

        /// <summary>A merchant whose report shows the branch kept under "shop" in each transaction's AdditionalInfo.</summary>
        private static int MerchantWithItsBranchInTheReport()
        {
            int merchant = Fixture.AddMerchant("RT", "GR1601101250000000012345671", 1, 2m);
            // The JSON customization names the AdditionalInfo key that fills the report's Branch
            // column.
            Fixture.Exec(Fixture.SOExec, "insert into merchant_customizations (merchantid, objectformat, soreportcustomizations) values (@merchant, 'JSON', @custom)",
                "@merchant", merchant, "@custom", "{\"Branch\":\"shop\"}");
            return merchant;
        }

        private static bool Executed(int merchant)
        {
            // Scalar reads isexecuted from the first row only, so each test keeps one so_history
            // row per merchant. With no row, casting the null result to bool throws.
            return (bool)Fixture.Scalar(Fixture.SOExec, "select isexecuted from so_history where merchantid = @merchant", "@merchant", merchant);
        }

        [Fact]
        public void ReconcilesAnExecutedPaymentAndMailsItsReports()
        {
            int merchant = MerchantWithItsBranchInTheReport();
            long tranSimId = PaidStandingOrder(merchant);
            int mailsBefore = Fixture.Mails().Count;
            // Reports go into a folder per year, month and day of the clock, under the test's base
            // directory. Clearing it first lets Single find only this run's PDF.
            string reports = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOReports", "2026", "12", "14");
            if (Directory.Exists(reports))
            {
                Directory.Delete(reports, true);
            }

            Tick();

            Assert.True(Executed(merchant));
            Assert.Equal("EXECUTED", Fixture.Scalar(Fixture.SOExec, "select paymentstatus from external_payments"));
            string mail = Fixture.Mails().Skip(mailsBefore).Single();
            Assert.Contains("To: merchant@localhost", mail);
            Assert.Contains("Subject: Merchant Standing Order Payment Report", mail);
            Assert.Contains("_Report.pdf", mail);
            Assert.Contains("_Report.xls", mail);
            string pdf = Directory.GetFiles(reports, merchant + "_*.pdf").Single();
            // Opening the file with PdfSharp in import mode shows that it parses as a PDF with at
            // least one page.
            Assert.True(PdfReader.Open(pdf, PdfDocumentOpenMode.Import).PageCount >= 1);
            // The workbook holds the report's row: its transaction, and the branch from the merchant's customization.
            string xls = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(Path.ChangeExtension(pdf, ".xls")));
            // ISO-8859-1 maps each byte to one character, so the raw workbook bytes can be
            // searched as text for the id and the branch.
            Assert.Contains(tranSimId.ToString(), xls);
            Assert.Contains("Syntagma", xls);
        }

        [Fact]
        public void TellsTheDeveloperWhenTheReportOfAReconciledOrderCannotBeBuilt()
        {
            int merchant = MerchantWithItsBranchInTheReport();
            long tranSimId = PaidStandingOrder(merchant);
            // AdditionalInfo that is not JSON: the branch cannot be read from it.
            Fixture.Exec(Fixture.SOExec, "update transactions set additionalinfo = 'shop Syntagma' where transimid = @id", "@id", tranSimId);
            int mailsBefore = Fixture.Mails().Count;

            Tick();

            Assert.True(Executed(merchant));
            // Reconciliation still completes and the row is executed; only the report fails, and
            // one mail reports that.
            Assert.Contains("Subject: SOReport not sent", Fixture.Mails().Skip(mailsBefore).Single());
        }

        [Fact]
        public void LeavesAPaymentThatIsNotExecutedYetPending()
        {
            int merchant = Fixture.AddMerchant("RT", "GR1601101250000000012345671", 1, 2m);
            PaidStandingOrder(merchant);
            // The bank holds the payment as waiting for its authorization.
            Fixture.Exec(Fixture.SOExec, "update external_payments set paymentid = @id", "@id", Fixture.InitiatePaymentAtBank());

            Tick();

            // The bank reports an initiated but unsubmitted payment as PENDING AUTHORIZATION, so
            // the order stays unexecuted.
            Assert.False(Executed(merchant));
            Assert.Equal("PENDING AUTHORIZATION", Fixture.Scalar(Fixture.SOExec, "select paymentstatus from external_payments"));
        }

        [Fact]
        public void RollsBackAndNotifiesTheBackOfficeWhenReconcileSOReturnsNoRow()
        {
            int merchant = Fixture.AddMerchant("RT", "GR1601101250000000012345671", 1, 2m);
            PaidStandingOrder(merchant);
            // The order names a transaction that is not there: reconcileSO reconciles nothing.
            Fixture.Exec(Fixture.SOExec, "update so_history set maptotrans = maptotrans || '0'");
            // Both tables get the same suffix, so they still join on maptotrans while no
            // transaction carries that value.
            Fixture.Exec(Fixture.SOExec, "update external_payments set maptotrans = maptotrans || '0'");

            Tick();

            // The rollback leaves isexecuted false and logs one RECONCILIATION notification.
            Assert.False(Executed(merchant));
            var notification = Fixture.Query(Fixture.Logs, "select subject, body from modules_notifications where module_name = 'RECONCILIATION'").Single();
            Assert.Equal("Transaction Roll Back-MerchantToIxririo Reconciliation", notification["subject"]);
            Assert.StartsWith("No rows returned during MerchantToIxririo Transaction reconciliation", (string)notification["body"]);
        }
    }
}
