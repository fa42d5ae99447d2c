// A plain stand-in for Microsoft's ReportViewer renderer (no NuGet package serves it), used on this machine.
// Reads the little of an .rdlc report definition that this renderer uses: each DataSet's fields, a title
// (the first textbox with literal text outside any data region) and the page size and margins.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
    /// <summary>
    /// Reads an .rdlc with LINQ to XML but keeps only each DataSet's field list, a title taken from
    /// the first textbox outside Tablix, Table, Matrix, List and Chart whose values are literal or
    /// ="..." strings, and the page size and margins in centimetres. The real ReportViewer
    /// processes the whole definition; here every other element, and any textbox with another
    /// expression, is dropped.
    /// </summary>
    internal sealed class ReportDefinition
    {
        internal sealed class FieldInfo
        {
            public string Name;
            public string DataField;
        }

        internal sealed class DataSetInfo
        {
            public string Name;
            public List<FieldInfo> Fields = new List<FieldInfo>();
        }

        private static readonly string[] DataRegions = { "Tablix", "Table", "Matrix", "List", "Chart" };

        public List<DataSetInfo> DataSets = new List<DataSetInfo>();

        public string SourcePath;

        public string Title;

        /// <summary>Page size and margins in centimetres, where the report gives them.</summary>
        public double? PageWidth, PageHeight, MarginTop, MarginLeft, MarginRight, MarginBottom;

        public static ReportDefinition Load(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The report definition '" + path + "' was not found.", path);
            }

            XDocument document;
            using (FileStream stream = File.OpenRead(path))
            {
                document = XDocument.Load(stream);
            }

            XElement report = document.Root;
            if (report == null || report.Name.LocalName != "Report")
            {
                throw new InvalidDataException("'" + path + "' is not a report definition (no Report element).");
            }

            ReportDefinition definition = new ReportDefinition { SourcePath = path };

            foreach (XElement dataSet in Children(Child(report, "DataSets"), "DataSet"))
            {
                DataSetInfo info = new DataSetInfo { Name = (string)dataSet.Attribute("Name") ?? "" };
                foreach (XElement field in Children(Child(dataSet, "Fields"), "Field"))
                {
                    string name = (string)field.Attribute("Name");
                    XElement dataField = Child(field, "DataField");
                    if (name == null && dataField == null)
                    {
                        continue;
                    }
                    info.Fields.Add(new FieldInfo
                    {
                        Name = name ?? dataField.Value.Trim(),
                        DataField = dataField != null ? dataField.Value.Trim() : name,
                    });
                }
                definition.DataSets.Add(info);
            }

            definition.Title = FindTitle(report);

            // RDL 2008 and later keep the page under Report/Page; RDL 2005 puts the same elements on Report.
            XElement page = Child(report, "Page") ?? report;
            definition.PageWidth = Size(Child(page, "PageWidth"));
            definition.PageHeight = Size(Child(page, "PageHeight"));
            definition.MarginTop = Size(Child(page, "TopMargin"));
            definition.MarginLeft = Size(Child(page, "LeftMargin"));
            definition.MarginRight = Size(Child(page, "RightMargin"));
            definition.MarginBottom = Size(Child(page, "BottomMargin"));

            return definition;
        }

        /// <summary>
        /// Parses a size such as "29.7cm", "210mm", "11in", "72pt" or "6pc" into centimetres; a bare number is taken
        /// as centimetres. Returns null for null, empty or unreadable text.
        /// </summary>
        public static double? ParseSize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            text = text.Trim().ToLowerInvariant();
            int split = text.Length;
            while (split > 0 && char.IsLetter(text[split - 1]))
            {
                split--;
            }
            double number;
            if (!double.TryParse(text.Substring(0, split).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return null;
            }
            switch (text.Substring(split))
            {
                case "":
                case "cm":
                    return number;
                case "mm":
                    return number / 10;
                case "in":
                    return number * 2.54;
                case "pt":
                    return number * 2.54 / 72;
                case "pc":
                    return number * 2.54 / 6;
                default:
                    return null;
            }
        }

        private static string FindTitle(XElement report)
        {
            IEnumerable<XElement> textboxes = report.Descendants()
                .Where(e => e.Name.LocalName == "Textbox")
                .Where(e => !e.Ancestors().Any(a => DataRegions.Contains(a.Name.LocalName)));
            foreach (XElement textbox in textboxes)
            {
                string text = LiteralText(textbox);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }
            return null;
        }

        /// <summary>The textbox's text when it is literal (or a ="..." string expression); null for other expressions.</summary>
        private static string LiteralText(XElement textbox)
        {
            List<string> parts = new List<string>();
            foreach (XElement value in textbox.Descendants().Where(e => e.Name.LocalName == "Value"))
            {
                string text = value.Value;
                if (text.StartsWith("=", StringComparison.Ordinal))
                {
                    string expression = text.Substring(1).Trim();
                    if (expression.Length >= 2 && expression[0] == '"' && expression[expression.Length - 1] == '"'
                        && expression.IndexOf('"', 1) == expression.Length - 1)
                    {
                        text = expression.Substring(1, expression.Length - 2);
                    }
                    else
                    {
                        return null;
                    }
                }
                parts.Add(text);
            }
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }

        private static double? Size(XElement element)
        {
            return element == null ? null : ParseSize(element.Value);
        }

        private static XElement Child(XElement parent, string localName)
        {
            return parent == null ? null : parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        }

        private static IEnumerable<XElement> Children(XElement parent, string localName)
        {
            return parent == null ? Enumerable.Empty<XElement>() : parent.Elements().Where(e => e.Name.LocalName == localName);
        }
    }
}
