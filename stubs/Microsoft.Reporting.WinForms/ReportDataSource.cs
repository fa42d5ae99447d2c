// A plain stand-in for Microsoft's ReportViewer renderer (no NuGet package serves it), used on this machine.
// A named table of rows for a report, and the list of them a LocalReport holds.

using System;
using System.Collections.ObjectModel;
using System.Data;

namespace Microsoft.Reporting.WinForms
{
    /// <summary>The rows behind one of a report's data sets; Name matches the DataSet's Name in the .rdlc.</summary>
    public class ReportDataSource
    {
        public ReportDataSource(string name, DataTable value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public DataTable Value { get; set; }
    }

    /// <summary>The data sources supplied to a LocalReport.</summary>
    public sealed class ReportDataSourceCollection : Collection<ReportDataSource>
    {
        internal ReportDataSource Find(string name)
        {
            foreach (ReportDataSource source in this)
            {
                if (source != null && string.Equals(source.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return source;
                }
            }
            return null;
        }
    }
}
