// A plain stand-in for Microsoft's ReportViewer renderer (no NuGet package serves it), used on this machine.
// Only what the service calls is here: a viewer is just the holder of one LocalReport.

namespace Microsoft.Reporting.WinForms
{
    /// <summary>Holds the local report that the service fills and renders; it shows nothing on screen.</summary>
    public class ReportViewer
    {
        private readonly LocalReport localReport = new LocalReport();

        public LocalReport LocalReport
        {
            get { return localReport; }
        }
    }
}
