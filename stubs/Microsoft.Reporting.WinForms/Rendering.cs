// A plain stand-in for Microsoft's ReportViewer renderer (no NuGet package serves it), used on this machine.
// The small types that go with LocalReport.Render: the stream callback, warnings and the list of formats.

using System.IO;
using System.Text;

namespace Microsoft.Reporting.WinForms
{
    /// <summary>Asked once for each stream a render writes (one per page for "Image"); the caller owns the stream.</summary>
    public delegate Stream CreateStreamCallback(string name, string extension, Encoding encoding, string mimeType, bool willSeek);

    public enum Severity
    {
        Warning,
        Error
    }

    /// <summary>Something a render noticed but got past (e.g. a report field missing from the data).</summary>
    public sealed class Warning
    {
        internal Warning(string code, string message, string objectName)
        {
            Code = code;
            Message = message;
            ObjectName = objectName;
            ObjectType = "Field";
            Severity = Severity.Warning;
        }

        public string Code { get; private set; }

        public string Message { get; private set; }

        public string ObjectName { get; private set; }

        public string ObjectType { get; private set; }

        public Severity Severity { get; private set; }

        public override string ToString()
        {
            return Code + ": " + Message;
        }
    }

    /// <summary>A format that Render accepts; LocalReport lists "Image" first and "Excel" second.</summary>
    public sealed class RenderingExtension
    {
        internal RenderingExtension(string name, string localizedName)
        {
            Name = name;
            LocalizedName = localizedName;
        }

        public string Name { get; private set; }

        public string LocalizedName { get; private set; }

        public bool Visible
        {
            get { return true; }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
