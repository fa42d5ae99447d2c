// A plain stand-in for Microsoft's ReportViewer renderer (no NuGet package serves it), used on this machine.
// Writes a report as a real Excel 97-2003 .xls: one worksheet (the title, a bold header line with the field
// names, then one line per data row) as BIFF8 records in a "Workbook" stream of an OLE2 compound file.

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Reporting.WinForms
{
    internal static class ExcelWorkbookWriter
    {
        public const string MimeType = "application/vnd.ms-excel";

        private const int MaxRecordData = 8224;
        private const int MaxCellChars = 4000;
        private const int MaxRows = 65536;
        private const ushort CellXf = 15;
        private const ushort BoldXf = 16;

        /// <summary>
        /// ReportViewer's Excel renderer lays out the report's own tables, text boxes and
        /// formatting. This stub ignores that layout and always writes a single sheet holding the
        /// title, a bold header line with the field names and one line per data row.
        /// </summary>
        public static byte[] Write(ReportData data)
        {
            return CompoundFile(Workbook(data));
        }

        // ---- BIFF8 workbook stream ----

        private static byte[] Workbook(ReportData data)
        {
            int fields = data.FieldCount;
            List<DataRow> rows = data.Rows.ToList();
            int firstHeaderRow = string.IsNullOrEmpty(data.Title) ? 0 : 2;
            if (firstHeaderRow + 1 + rows.Count > MaxRows)
            {
                throw new NotSupportedException("The report has more rows than an .xls sheet holds (" + MaxRows + ").");
            }

            SharedStrings strings = new SharedStrings();
            MemoryStream sheetCells = new MemoryStream();
            BinaryWriter cells = new BinaryWriter(sheetCells);
            int[] widths = new int[fields];

            if (!string.IsNullOrEmpty(data.Title))
            {
                Label(cells, strings, 0, 0, BoldXf, data.Title);
            }
            for (int f = 0; f < fields; f++)
            {
                string header = data.Header(f);
                Label(cells, strings, firstHeaderRow, f, BoldXf, header);
                widths[f] = header.Length;
            }
            for (int r = 0; r < rows.Count; r++)
            {
                int row = firstHeaderRow + 1 + r;
                for (int f = 0; f < fields; f++)
                {
                    object value = data.Value(rows[r], f);
                    if (value == null || value == DBNull.Value)
                    {
                        continue;
                    }
                    string text = ReportData.Text(value);
                    widths[f] = Math.Max(widths[f], text.Length);
                    // A numeric column is written as a raw double with the plain cell format, so
                    // any Format the report sets on its text boxes is not applied, unlike
                    // ReportViewer's Excel output. Every other column is written as text from
                    // ReportData.Text.
                    if (data.IsNumeric(f))
                    {
                        Record(cells, 0x0203, w =>
                        {
                            Cell(w, row, f, CellXf);
                            w.Write(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture));
                        });
                    }
                    else
                    {
                        Label(cells, strings, row, f, CellXf, text);
                    }
                }
            }

            // Globals substream.
            MemoryStream stream = new MemoryStream();
            BinaryWriter o = new BinaryWriter(stream);
            Bof(o, 0x0005);
            Record(o, 0x0042, w => w.Write((ushort)1200));                    // CODEPAGE: UTF-16
            Record(o, 0x003D, w =>                                             // WINDOW1
            {
                w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0x4000); w.Write((ushort)0x2000);
                w.Write((ushort)0x0038); w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)0x0258);
            });
            for (int i = 0; i < 5; i++)                                        // FONT 0-3 and 5 (index 4 is never used)
            {
                bool bold = i == 4;
                Record(o, 0x0031, w =>
                {
                    w.Write((ushort)200); w.Write((ushort)0); w.Write((ushort)0x7FFF); w.Write((ushort)(bold ? 700 : 400));
                    w.Write((ushort)0); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0);
                    ShortString(w, "Arial");
                });
            }
            for (int i = 0; i < 15; i++)                                       // XF 0-14: style XFs
            {
                Xf(o, 0, 0xFFF5, (byte)(i == 0 ? 0x00 : 0xF4));
            }
            Xf(o, 0, 0x0001, 0x00);                                            // XF 15: plain cell
            Xf(o, 5, 0x0001, 0x08);                                            // XF 16: bold cell
            Record(o, 0x0293, w => { w.Write((ushort)0x8000); w.Write((byte)0); w.Write((byte)0xFF); }); // STYLE: Normal
            long sheetOffsetField = stream.Position + 4;
            Record(o, 0x0085, w =>                                             // BOUNDSHEET
            {
                w.Write(0); w.Write((byte)0); w.Write((byte)0);
                ShortString(w, SheetName(data));
            });
            strings.WriteTo(o);
            Record(o, 0x000A, new byte[0]);                                    // EOF

            // Worksheet substream.
            long sheetStart = stream.Position;
            Bof(o, 0x0010);
            for (int f = 0; f < fields; f++)                                   // COLINFO
            {
                int column = f;
                int width = Math.Min(60, Math.Max(8, widths[f] + 2)) * 256;
                Record(o, 0x007D, w =>
                {
                    w.Write((ushort)column); w.Write((ushort)column); w.Write((ushort)width);
                    w.Write(CellXf); w.Write((ushort)0); w.Write((ushort)0);
                });
            }
            int lastRow = firstHeaderRow + rows.Count;
            int lastColumn = Math.Max(fields, 1) - 1;
            Record(o, 0x0200, w =>                                             // DIMENSIONS
            {
                w.Write(0); w.Write(lastRow + 1); w.Write((ushort)0); w.Write((ushort)(lastColumn + 1)); w.Write((ushort)0);
            });
            o.Write(sheetCells.ToArray());
            Record(o, 0x023E, w =>                                             // WINDOW2
            {
                w.Write((ushort)0x06B6); w.Write((ushort)0); w.Write((ushort)0); w.Write(0x40);
                w.Write((ushort)0); w.Write((ushort)0); w.Write(0);
            });
            Record(o, 0x000A, new byte[0]);                                    // EOF

            o.Flush();
            byte[] bytes = stream.ToArray();
            BitConverter.GetBytes((uint)sheetStart).CopyTo(bytes, (int)sheetOffsetField);
            return bytes;
        }

        private static void Bof(BinaryWriter o, ushort type)
        {
            Record(o, 0x0809, w =>
            {
                w.Write((ushort)0x0600); w.Write(type); w.Write((ushort)0x0DBB); w.Write((ushort)0x07CC);
                w.Write(0); w.Write(6);
            });
        }

        private static void Xf(BinaryWriter o, ushort font, ushort flags, byte usedAttributes)
        {
            Record(o, 0x00E0, w =>
            {
                w.Write(font); w.Write((ushort)0); w.Write(flags);
                w.Write((byte)0x20); w.Write((byte)0); w.Write((byte)0); w.Write(usedAttributes);
                w.Write(0); w.Write(0); w.Write((ushort)0x20C0);
            });
        }

        private static void Label(BinaryWriter o, SharedStrings strings, int row, int column, ushort xf, string text)
        {
            int index = strings.Add(text);
            Record(o, 0x00FD, w => { Cell(w, row, column, xf); w.Write(index); });
        }

        private static void Cell(BinaryWriter w, int row, int column, ushort xf)
        {
            w.Write((ushort)row); w.Write((ushort)column); w.Write(xf);
        }

        private static void Record(BinaryWriter o, ushort type, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            BinaryWriter w = new BinaryWriter(data);
            body(w);
            w.Flush();
            Record(o, type, data.ToArray());
        }

        private static void Record(BinaryWriter o, ushort type, byte[] data)
        {
            o.Write(type);
            o.Write((ushort)data.Length);
            o.Write(data);
        }

        private static void ShortString(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write((byte)1);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static string SheetName(ReportData data)
        {
            string name = Path.GetFileNameWithoutExtension((data.Definition.SourcePath ?? "").Replace('\\', '/'));
            name = new string(name.Where(c => "[]:*?/\\".IndexOf(c) < 0).ToArray());
            if (name.Length > 31)
            {
                name = name.Substring(0, 31);
            }
            return name.Length == 0 ? "Sheet1" : name;
        }

        /// <summary>The SST record (with CONTINUE records as it grows) and its EXTSST index.</summary>
        private sealed class SharedStrings
        {
            private readonly List<string> unique = new List<string>();
            private readonly Dictionary<string, int> indexes = new Dictionary<string, int>(StringComparer.Ordinal);
            private int total;

            public int Add(string text)
            {
                if (text.Length > MaxCellChars)
                {
                    text = text.Substring(0, MaxCellChars);
                }
                total++;
                int index;
                if (!indexes.TryGetValue(text, out index))
                {
                    index = unique.Count;
                    unique.Add(text);
                    indexes.Add(text, index);
                }
                return index;
            }

            public void WriteTo(BinaryWriter o)
            {
                int perBucket = Math.Max(8, (unique.Count + 127) / 128);
                List<long> bucketPositions = new List<long>();
                List<int> bucketOffsets = new List<int>();

                MemoryStream record = new MemoryStream();
                BinaryWriter w = new BinaryWriter(record);
                ushort type = 0x00FC;
                w.Write(total);
                w.Write(unique.Count);
                for (int i = 0; i < unique.Count; i++)
                {
                    byte[] bytes = StringBytes(unique[i]);
                    if (record.Length + bytes.Length > MaxRecordData)
                    {
                        w.Flush();
                        Record(o, type, record.ToArray());
                        type = 0x003C;                                         // CONTINUE
                        record = new MemoryStream();
                        w = new BinaryWriter(record);
                    }
                    if (i % perBucket == 0)
                    {
                        o.Flush();
                        bucketPositions.Add(o.BaseStream.Position + 4 + record.Length);
                        bucketOffsets.Add(4 + (int)record.Length);
                    }
                    w.Write(bytes);
                }
                w.Flush();
                Record(o, type, record.ToArray());

                Record(o, 0x00FF, x =>                                         // EXTSST
                {
                    x.Write((ushort)perBucket);
                    for (int b = 0; b < bucketPositions.Count; b++)
                    {
                        x.Write((uint)bucketPositions[b]); x.Write((ushort)bucketOffsets[b]); x.Write((ushort)0);
                    }
                });
            }

            private static byte[] StringBytes(string text)
            {
                bool compressed = text.All(c => c <= '\u00FF');
                MemoryStream data = new MemoryStream();
                BinaryWriter w = new BinaryWriter(data);
                w.Write((ushort)text.Length);
                w.Write((byte)(compressed ? 0 : 1));
                w.Write(compressed ? text.Select(c => (byte)c).ToArray() : Encoding.Unicode.GetBytes(text));
                w.Flush();
                return data.ToArray();
            }
        }

        // ---- OLE2 compound file holding the one "Workbook" stream ----

        private const int SectorSize = 512;
        private const uint FreeSector = 0xFFFFFFFF, EndOfChain = 0xFFFFFFFE, FatSector = 0xFFFFFFFD, NoStream = 0xFFFFFFFF;

        private static byte[] CompoundFile(byte[] workbook)
        {
            // Streams under 4096 bytes would belong in the mini stream; padding the workbook avoids needing one.
            int streamLength = Math.Max(4096, (workbook.Length + SectorSize - 1) / SectorSize * SectorSize);
            int streamSectors = streamLength / SectorSize;
            int fatSectors = 1;
            while (fatSectors * (SectorSize / 4) < fatSectors + 1 + streamSectors)
            {
                fatSectors++;
            }
            if (fatSectors > 109)
            {
                throw new NotSupportedException("The workbook is too large for this writer (" + workbook.Length + " bytes).");
            }
            int directorySector = fatSectors;
            int firstStreamSector = fatSectors + 1;

            MemoryStream file = new MemoryStream();
            BinaryWriter o = new BinaryWriter(file);

            // Header.
            o.Write(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
            o.Write(new byte[16]);
            o.Write((ushort)0x003E); o.Write((ushort)0x0003); o.Write((ushort)0xFFFE);
            o.Write((ushort)9); o.Write((ushort)6); o.Write(new byte[6]);
            o.Write(0); o.Write(fatSectors); o.Write(directorySector); o.Write(0);
            o.Write(0x1000); o.Write(EndOfChain); o.Write(0); o.Write(EndOfChain); o.Write(0);
            for (int i = 0; i < 109; i++)
            {
                o.Write(i < fatSectors ? (uint)i : FreeSector);
            }

            // FAT.
            for (int i = 0; i < fatSectors * SectorSize / 4; i++)
            {
                uint entry = FreeSector;
                if (i < fatSectors) entry = FatSector;
                else if (i == directorySector) entry = EndOfChain;
                else if (i >= firstStreamSector && i < firstStreamSector + streamSectors)
                    entry = i == firstStreamSector + streamSectors - 1 ? EndOfChain : (uint)(i + 1);
                o.Write(entry);
            }

            // Directory: the root, the Workbook stream, two unused entries.
            DirectoryEntry(o, "Root Entry", 5, NoStream, 1, EndOfChain, 0);
            DirectoryEntry(o, "Workbook", 2, NoStream, NoStream, (uint)firstStreamSector, streamLength);
            DirectoryEntry(o, null, 0, NoStream, NoStream, 0, 0);
            DirectoryEntry(o, null, 0, NoStream, NoStream, 0, 0);

            o.Write(workbook);
            o.Write(new byte[streamLength - workbook.Length]);
            o.Flush();
            return file.ToArray();
        }

        private static void DirectoryEntry(BinaryWriter o, string name, byte type, uint sibling, uint child, uint start, int size)
        {
            byte[] nameBytes = new byte[64];
            int nameLength = 0;
            if (name != null)
            {
                Encoding.Unicode.GetBytes(name).CopyTo(nameBytes, 0);
                nameLength = (name.Length + 1) * 2;
            }
            o.Write(nameBytes);
            o.Write((ushort)nameLength);
            o.Write(type);
            o.Write((byte)(name == null ? 0 : 1));                              // black
            o.Write(sibling); o.Write(sibling); o.Write(child);
            o.Write(new byte[16]);                                             // CLSID
            o.Write(0);                                                        // state bits
            o.Write(0L); o.Write(0L);                                          // creation and modified times
            o.Write(start);
            o.Write(size); o.Write(0);
        }
    }
}
