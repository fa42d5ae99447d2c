// A plain stand-in for Microsoft's ReportViewer renderer (no NuGet package serves it), used on this machine.
// A LocalReport reads the .rdlc at ReportPath (its data set's fields, a title, the page size) and renders the
// rows of the matching data source as a plain table: JPEG (or PNG/BMP/GIF) page images, or an Excel .xls sheet.

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace Microsoft.Reporting.WinForms
{
    public class LocalReport
    {
        private readonly ReportDataSourceCollection dataSources = new ReportDataSourceCollection();

        /// <summary>The .rdlc report definition file; read anew on each render.</summary>
        public string ReportPath { get; set; }

        public ReportDataSourceCollection DataSources
        {
            get { return dataSources; }
        }

        /// <summary>Kept for the callers; this renderer draws no images from the report.</summary>
        public bool EnableExternalImages { get; set; }

        /// <summary>Nothing is cached between renders, so there is nothing to refresh.</summary>
        public void Refresh()
        {
        }

        /// <summary>The formats Render accepts: "Image" at index 0, "Excel" at index 1.</summary>
        public RenderingExtension[] ListRenderingExtensions()
        {
            return new[]
            {
                new RenderingExtension("IMAGE", "Image"),
                new RenderingExtension("EXCEL", "Excel"),
            };
        }

        /// <summary>
        /// Renders the report, writing each output stream (one per page for "Image", one workbook for "Excel")
        /// to a stream obtained from createStream.
        /// </summary>
        public void Render(string format, string deviceInfo, CreateStreamCallback createStream, out Warning[] warnings)
        {
            if (createStream == null)
            {
                throw new ArgumentNullException("createStream");
            }

            List<Warning> found = new List<Warning>();
            ReportData data = Load(found);
            string name = Path.GetFileNameWithoutExtension(ReportPath.Replace('\\', '/'));

            if (IsFormat(format, "Image"))
            {
                PageImageRenderer renderer = new PageImageRenderer(data, deviceInfo);
                List<byte[]> pages = renderer.RenderPages();
                for (int i = 0; i < pages.Count; i++)
                {
                    string streamName = i == 0 ? name : name + "_" + (i + 1);
                    WriteStream(createStream, streamName, renderer.Extension, renderer.MimeType, pages[i]);
                }
            }
            else if (IsFormat(format, "Excel"))
            {
                WriteStream(createStream, name, "xls", ExcelWorkbookWriter.MimeType, ExcelWorkbookWriter.Write(data));
            }
            else
            {
                throw UnknownFormat(format);
            }

            warnings = found.ToArray();
        }

        /// <summary>
        /// Renders the report into one byte array: the workbook for "Excel"; for "Image", the first page only
        /// (a warning says so when there are more).
        /// </summary>
        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding,
            out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            List<Warning> found = new List<Warning>();
            ReportData data = Load(found);
            byte[] bytes;

            if (IsFormat(format, "Image"))
            {
                PageImageRenderer renderer = new PageImageRenderer(data, deviceInfo);
                List<byte[]> pages = renderer.RenderPages();
                if (pages.Count > 1)
                {
                    found.Add(new Warning("rsFirstPageOnly", "Only the first of " + pages.Count + " pages was returned.", null));
                }
                bytes = pages[0];
                mimeType = renderer.MimeType;
                fileNameExtension = renderer.Extension;
            }
            else if (IsFormat(format, "Excel"))
            {
                bytes = ExcelWorkbookWriter.Write(data);
                mimeType = ExcelWorkbookWriter.MimeType;
                fileNameExtension = "xls";
            }
            else
            {
                throw UnknownFormat(format);
            }

            encoding = null;
            streams = new string[0];
            warnings = found.ToArray();
            return bytes;
        }

        private ReportData Load(List<Warning> warnings)
        {
            if (string.IsNullOrEmpty(ReportPath))
            {
                throw new InvalidOperationException("The report definition has not been specified (ReportPath is empty).");
            }

            ReportDefinition definition = ReportDefinition.Load(ReportPath);

            ReportDefinition.DataSetInfo dataSet = null;
            ReportDataSource source = null;
            foreach (ReportDefinition.DataSetInfo candidate in definition.DataSets)
            {
                source = dataSources.Find(candidate.Name);
                if (source != null)
                {
                    dataSet = candidate;
                    break;
                }
            }

            if (dataSet == null)
            {
                if (definition.DataSets.Count == 0)
                {
                    throw new InvalidOperationException("The report definition '" + ReportPath + "' has no DataSet.");
                }
                throw new InvalidOperationException("A data source instance has not been supplied for the data source '"
                    + definition.DataSets[0].Name + "'.");
            }

            DataTable table = source.Value ?? new DataTable();
            List<DataColumn> columns = new List<DataColumn>();
            foreach (ReportDefinition.FieldInfo field in dataSet.Fields)
            {
                DataColumn column = table.Columns.Contains(field.DataField) ? table.Columns[field.DataField] : null;
                if (column == null)
                {
                    warnings.Add(new Warning("rsMissingFieldInDataSet",
                        "The data set '" + dataSet.Name + "' has no column '" + field.DataField + "'; field '" + field.Name + "' is left empty.",
                        field.Name));
                }
                columns.Add(column);
            }

            return new ReportData(definition, dataSet, table, columns);
        }

        private static void WriteStream(CreateStreamCallback createStream, string name, string extension, string mimeType, byte[] bytes)
        {
            Stream stream = createStream(name, extension, null, mimeType, false);
            if (stream == null)
            {
                throw new InvalidOperationException("CreateStreamCallback returned no stream for '" + name + "'.");
            }
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private static bool IsFormat(string format, string name)
        {
            return string.Equals(format == null ? null : format.Trim(), name, StringComparison.OrdinalIgnoreCase);
        }

        private static Exception UnknownFormat(string format)
        {
            return new NotSupportedException("The rendering extension '" + format + "' is not supported; use \"Image\" or \"Excel\".");
        }
    }

    /// <summary>What a render draws: the report's title and page, and the rows of its data set's fields.</summary>
    internal sealed class ReportData
    {
        public ReportData(ReportDefinition definition, ReportDefinition.DataSetInfo dataSet, DataTable table, List<DataColumn> columns)
        {
            Definition = definition;
            DataSet = dataSet;
            Table = table;
            Columns = columns;
        }

        public ReportDefinition Definition { get; private set; }

        public ReportDefinition.DataSetInfo DataSet { get; private set; }

        public DataTable Table { get; private set; }

        /// <summary>The table's column for each field, in field order; null where the table lacks one.</summary>
        public List<DataColumn> Columns { get; private set; }

        public string Title
        {
            get { return Definition.Title; }
        }

        public int FieldCount
        {
            get { return Columns.Count; }
        }

        public string Header(int field)
        {
            return DataSet.Fields[field].Name;
        }

        public IEnumerable<DataRow> Rows
        {
            get
            {
                foreach (DataRow row in Table.Rows)
                {
                    if (row.RowState != DataRowState.Deleted)
                    {
                        yield return row;
                    }
                }
            }
        }

        public object Value(DataRow row, int field)
        {
            DataColumn column = Columns[field];
            return column == null ? null : row[column];
        }

        public bool IsNumeric(int field)
        {
            DataColumn column = Columns[field];
            if (column == null)
            {
                return false;
            }
            switch (Type.GetTypeCode(column.DataType))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The text shown for a value: invariant culture, dates as yyyy/MM/dd HH:mm:ss, null as empty.</summary>
        public static string Text(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return "";
            }
            if (value is DateTime)
            {
                DateTime date = (DateTime)value;
                return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy/MM/dd" : "yyyy/MM/dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
