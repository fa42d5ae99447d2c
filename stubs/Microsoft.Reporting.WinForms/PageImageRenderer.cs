// A plain stand-in for Microsoft's ReportViewer renderer (no NuGet package serves it), used on this machine.
// Draws a report as page images with System.Drawing: the title on top of each page, a header line with the
// field names, then one line per data row, as many pages as the rows need, and "Page n of m" at the foot.

using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
    internal sealed class PageImageRenderer
    {
        private const float BodyPoints = 9f;
        private const float MinBodyPoints = 5f;
        private const float TitlePoints = 14f;
        private const float FooterPoints = 7f;
        private const float CellPaddingPoints = 3f;

        private readonly ReportData data;
        private readonly ImageFormat format;
        private readonly float dpiX, dpiY;
        private readonly int pageWidth, pageHeight;
        private readonly RectangleF printable;

        public PageImageRenderer(ReportData data, string deviceInfo)
        {
            this.data = data;

            Dictionary<string, string> settings = ParseDeviceInfo(deviceInfo);
            string outputFormat;
            // ReportViewer's Image renderer also accepts BMP, EMF, GIF, PNG and TIFF, and uses
            // TIFF when OutputFormat is absent. This stub uses JPEG when the setting is absent and
            // throws NotSupportedException for any other value.
            settings.TryGetValue("OutputFormat", out outputFormat);
            // Global asks for JPEG pages only.
            if (!(outputFormat ?? "JPEG").Trim().Equals("JPEG", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The image OutputFormat '" + outputFormat + "' is not supported; use JPEG.");
            }
            format = ImageFormat.Jpeg; MimeType = "image/jpeg"; Extension = "jpg";

            dpiX = Number(settings, "DpiX") ?? 96f;
            dpiY = Number(settings, "DpiY") ?? dpiX;

            ReportDefinition page = data.Definition;
            double widthCm = Centimetres(settings, "PageWidth") ?? page.PageWidth ?? 29.7;
            double heightCm = Centimetres(settings, "PageHeight") ?? page.PageHeight ?? 21.0;
            double topCm = Centimetres(settings, "MarginTop") ?? page.MarginTop ?? 0.5;
            double leftCm = Centimetres(settings, "MarginLeft") ?? page.MarginLeft ?? 0.5;
            double rightCm = Centimetres(settings, "MarginRight") ?? page.MarginRight ?? 0.5;
            double bottomCm = Centimetres(settings, "MarginBottom") ?? page.MarginBottom ?? 0.5;

            pageWidth = Math.Max(1, (int)Math.Round(widthCm / 2.54 * dpiX));
            pageHeight = Math.Max(1, (int)Math.Round(heightCm / 2.54 * dpiY));
            float left = (float)(leftCm / 2.54 * dpiX);
            float top = (float)(topCm / 2.54 * dpiY);
            float right = pageWidth - (float)(rightCm / 2.54 * dpiX);
            float bottom = pageHeight - (float)(bottomCm / 2.54 * dpiY);
            if (right - left < 10 || bottom - top < 10)
            {
                throw new ArgumentException("The page is too small for its margins.");
            }
            printable = RectangleF.FromLTRB(left, top, right, bottom);
        }

        public string MimeType { get; private set; }

        public string Extension { get; private set; }

        /// <summary>Draws every page and returns each one encoded in the output format.</summary>
        public List<byte[]> RenderPages()
        {
            // ReportViewer draws the report body as laid out in the .rdlc. This stub instead
            // always draws a plain table of the data set's fields, and takes nothing from the
            // definition but the title, the page size and the margins.
            List<DataRow> rows = data.Rows.ToList();
            int fields = data.FieldCount;
            string[] headers = Enumerable.Range(0, fields).Select(data.Header).ToArray();
            string[][] cells = rows.Select(row => Enumerable.Range(0, fields).Select(f => ReportData.Text(data.Value(row, f))).ToArray()).ToArray();
            bool[] numeric = Enumerable.Range(0, fields).Select(data.IsNumeric).ToArray();

            List<byte[]> pages = new List<byte[]>();
            using (Bitmap measureBitmap = NewBitmap(1, 1))
            using (Graphics measure = Graphics.FromImage(measureBitmap))
            {
                // Column widths: each column's widest text (header or value), at the body size or smaller until the
                // table fits the page width; then stretched to the full width, or squeezed if even the smallest is too wide.
                float padding = CellPaddingPoints / 72f * dpiX;
                List<string>[] longest = new List<string>[fields];
                for (int f = 0; f < fields; f++)
                {
                    // Measuring every value is slow under libgdiplus; the longest few by length stand in for all.
                    int column = f;
                    longest[f] = cells.Select(row => row[column]).Distinct().OrderByDescending(t => t.Length).Take(5).ToList();
                }
                float bodyPoints = BodyPoints;
                float[] natural = MeasureColumns(measure, headers, longest, bodyPoints, padding);
                while (natural.Sum(w => Math.Min(w, printable.Width * 0.4f)) > printable.Width && bodyPoints > MinBodyPoints)
                {
                    bodyPoints = Math.Max(MinBodyPoints, bodyPoints - 0.5f);
                    natural = MeasureColumns(measure, headers, longest, bodyPoints, padding);
                }
                float[] capped = natural.Select(w => Math.Min(w, printable.Width * 0.4f)).ToArray();
                float total = capped.Sum();
                float[] widths = capped.Select(w => total > 0 ? w * printable.Width / total : 0).ToArray();
                bool[] squeezed = widths.Select((w, f) => w < natural[f] - 0.5f).ToArray();

                using (Font title = new Font(FontFamily.GenericSansSerif, TitlePoints, FontStyle.Bold, GraphicsUnit.Point))
                using (Font header = new Font(FontFamily.GenericSansSerif, bodyPoints, FontStyle.Bold, GraphicsUnit.Point))
                using (Font body = new Font(FontFamily.GenericSansSerif, bodyPoints, FontStyle.Regular, GraphicsUnit.Point))
                using (Font footer = new Font(FontFamily.GenericSansSerif, FooterPoints, FontStyle.Regular, GraphicsUnit.Point))
                {
                    float titleHeight = string.IsNullOrEmpty(data.Title) ? 0 : title.GetHeight(dpiY) * 1.6f;
                    float rowHeight = body.GetHeight(dpiY) * 1.5f;
                    float footerHeight = footer.GetHeight(dpiY) * 1.5f;
                    float tableTop = printable.Top + titleHeight;
                    float tableBottom = printable.Bottom - footerHeight;
                    int rowsPerPage = Math.Max(1, (int)((tableBottom - tableTop - rowHeight) / rowHeight));
                    int pageCount = Math.Max(1, (cells.Length + rowsPerPage - 1) / rowsPerPage);

                    for (int p = 0; p < pageCount; p++)
                    {
                        using (Bitmap bitmap = NewBitmap(pageWidth, pageHeight))
                        {
                            using (Graphics g = Graphics.FromImage(bitmap))
                            {
                                g.Clear(Color.White);
                                g.SmoothingMode = SmoothingMode.AntiAlias;
                                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

                                if (titleHeight > 0)
                                {
                                    DrawText(g, data.Title, title, new RectangleF(printable.Left, printable.Top, printable.Width, titleHeight), false);
                                }

                                float y = tableTop;
                                using (Brush shade = new SolidBrush(Color.FromArgb(225, 225, 225)))
                                {
                                    g.FillRectangle(shade, printable.Left, y, printable.Width, rowHeight);
                                }
                                DrawRow(g, headers, header, y, rowHeight, widths, padding, numeric, squeezed);
                                y += rowHeight;
                                using (Pen rule = new Pen(Color.Black, 1f))
                                {
                                    g.DrawLine(rule, printable.Left, y, printable.Right, y);
                                }

                                using (Pen line = new Pen(Color.FromArgb(210, 210, 210), 1f))
                                {
                                    int end = Math.Min(cells.Length, (p + 1) * rowsPerPage);
                                    for (int r = p * rowsPerPage; r < end; r++)
                                    {
                                        DrawRow(g, cells[r], body, y, rowHeight, widths, padding, numeric, squeezed);
                                        y += rowHeight;
                                        g.DrawLine(line, printable.Left, y, printable.Right, y);
                                    }
                                }

                                string pageText = "Page " + (p + 1) + " of " + pageCount;
                                DrawText(g, pageText, footer, new RectangleF(printable.Left, tableBottom, printable.Width, footerHeight), true);
                            }
                            pages.Add(Encode(bitmap));
                        }
                    }
                }
            }
            return pages;
        }

        private float[] MeasureColumns(Graphics measure, string[] headers, List<string>[] longest, float points, float padding)
        {
            float[] widths = new float[headers.Length];
            using (Font bold = new Font(FontFamily.GenericSansSerif, points, FontStyle.Bold, GraphicsUnit.Point))
            using (Font regular = new Font(FontFamily.GenericSansSerif, points, FontStyle.Regular, GraphicsUnit.Point))
            {
                for (int f = 0; f < headers.Length; f++)
                {
                    float widest = measure.MeasureString(headers[f], bold).Width;
                    foreach (string text in longest[f])
                    {
                        widest = Math.Max(widest, measure.MeasureString(text, regular).Width);
                    }
                    widths[f] = widest + 2 * padding;
                }
            }
            return widths;
        }

        private void DrawRow(Graphics g, string[] texts, Font font, float y, float height, float[] widths, float padding,
            bool[] numeric, bool[] squeezed)
        {
            float x = printable.Left;
            for (int f = 0; f < texts.Length; f++)
            {
                RectangleF cell = new RectangleF(x + padding, y, Math.Max(1f, widths[f] - 2 * padding), height);
                string text = squeezed[f] ? Shorten(g, texts[f], font, cell.Width) : texts[f];
                g.SetClip(new RectangleF(x, y, widths[f], height));
                DrawText(g, text, font, cell, numeric[f]);
                g.ResetClip();
                x += widths[f];
            }
        }

        /// <summary>The text, cut short with an ellipsis where it is wider than the cell.</summary>
        private static string Shorten(Graphics g, string text, Font font, float width)
        {
            if (g.MeasureString(text, font).Width <= width)
            {
                return text;
            }
            int low = 0, high = text.Length;
            while (low < high)
            {
                int middle = (low + high + 1) / 2;
                if (g.MeasureString(text.Substring(0, middle) + "\u2026", font).Width <= width)
                {
                    low = middle;
                }
                else
                {
                    high = middle - 1;
                }
            }
            return text.Substring(0, low) + "\u2026";
        }

        private static void DrawText(Graphics g, string text, Font font, RectangleF box, bool alignRight)
        {
            using (StringFormat layout = new StringFormat(StringFormatFlags.NoWrap))
            {
                layout.Trimming = StringTrimming.EllipsisCharacter;
                layout.Alignment = alignRight ? StringAlignment.Far : StringAlignment.Near;
                layout.LineAlignment = StringAlignment.Center;
                g.DrawString(text, font, Brushes.Black, box, layout);
            }
        }

        private Bitmap NewBitmap(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            bitmap.SetResolution(dpiX, dpiY);
            return bitmap;
        }

        private byte[] Encode(Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                if (format.Guid == ImageFormat.Jpeg.Guid)
                {
                    ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (EncoderParameters parameters = new EncoderParameters(1))
                    {
                        parameters.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
                        bitmap.Save(stream, codec, parameters);
                    }
                    byte[] jpeg = stream.ToArray();
                    SetJfifDensity(jpeg, dpiX, dpiY);
                    return jpeg;
                }
                else
                {
                    bitmap.Save(stream, format);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// libgdiplus writes JFIF density 1:1 with no unit, which readers take as 72 dpi and so size the page wrong
        /// (a PDF page drawn from it comes out too large); this sets the density to the dpi the page was drawn at.
        /// </summary>
        private static void SetJfifDensity(byte[] jpeg, float dpiX, float dpiY)
        {
            bool jfif = jpeg.Length > 18 && jpeg[0] == 0xFF && jpeg[1] == 0xD8 && jpeg[2] == 0xFF && jpeg[3] == 0xE0
                && jpeg[6] == (byte)'J' && jpeg[7] == (byte)'F' && jpeg[8] == (byte)'I' && jpeg[9] == (byte)'F' && jpeg[10] == 0;
            if (!jfif)
            {
                return;
            }
            int x = (int)Math.Round(dpiX), y = (int)Math.Round(dpiY);
            jpeg[13] = 1;                                                      // units: dots per inch
            jpeg[14] = (byte)(x >> 8); jpeg[15] = (byte)x;
            jpeg[16] = (byte)(y >> 8); jpeg[17] = (byte)y;
        }

        /// <summary>
        /// Only OutputFormat, DpiX, DpiY, PageWidth, PageHeight and the four margins are ever
        /// looked up. Other device info elements that ReportViewer's Image renderer honours, such
        /// as StartPage and EndPage, are read into the dictionary and then ignored, so every page
        /// is always rendered.
        /// </summary>
        private static Dictionary<string, string> ParseDeviceInfo(string deviceInfo)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(deviceInfo))
            {
                foreach (XElement element in XElement.Parse(deviceInfo).Elements())
                {
                    settings[element.Name.LocalName] = element.Value.Trim();
                }
            }
            return settings;
        }

        private static double? Centimetres(Dictionary<string, string> settings, string key)
        {
            string text;
            return settings.TryGetValue(key, out text) ? ReportDefinition.ParseSize(text) : null;
        }

        private static float? Number(Dictionary<string, string> settings, string key)
        {
            string text;
            float value;
            if (settings.TryGetValue(key, out text)
                && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0)
            {
                return value;
            }
            return null;
        }
    }
}
