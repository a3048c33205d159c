// Stand-in for SAP Crystal Reports for .NET (CrystalDecisions.CrystalReports.Engine.ReportDocument and
// CrystalDecisions.Shared.ExportFormatType), which is not to be had here. Only what the site calls:
// Load, SetDataSource, ExportToDisk as PDF, Close and Dispose. It does not read the .rpt layout: the PDF it
// writes holds the report's name and then, table by table, every row of the data set, one "column: value" line each.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace CrystalDecisions.Shared
{
    public enum ExportFormatType
    {
        PortableDocFormat = 5
    }
}

namespace CrystalDecisions.CrystalReports.Engine
{
    using CrystalDecisions.Shared;

    public class ReportDocument : IDisposable
    {
        const int LinesPerPage = 60;
        const int LineWidth = 95;
        string reportName;
        DataSet dataSource;

        /// <summary>Takes the report file; its name becomes the title of what is exported.</summary>
        public void Load(string filename)
        {
            reportName = Path.GetFileNameWithoutExtension(filename);
        }

        public void SetDataSource(DataSet dataSet)
        {
            dataSource = dataSet;
        }

        /// <summary>Writes the report with the data set's rows to the file, as a PDF of text pages.</summary>
        public void ExportToDisk(ExportFormatType formatType, string fileName)
        {
            if (reportName == null)
                throw new InvalidOperationException("Load report failed: no report is loaded.");
            if (formatType != ExportFormatType.PortableDocFormat)
                throw new NotSupportedException("Only PortableDocFormat is exported.");
            File.WriteAllBytes(fileName, Pdf(Lines()));
        }

        public void Close()
        {
            reportName = null;
            dataSource = null;
        }

        public void Dispose()
        {
            Close();
        }

        List<string> Lines()
        {
            var lines = new List<string> { reportName, "" };
            if (dataSource == null)
                return lines;
            foreach (DataTable table in dataSource.Tables)
            {
                lines.Add(table.TableName);
                foreach (DataRow row in table.Rows)
                {
                    foreach (DataColumn column in table.Columns)
                    {
                        object value = row[column];
                        string text = value is byte[] bytes ? "(image, " + bytes.Length + " bytes)" : Convert.ToString(value);
                        string line = "  " + column.ColumnName + ": " + text;
                        for (int i = 0; i < line.Length; i += LineWidth)
                            lines.Add((i > 0 ? "    " : "") + line.Substring(i, Math.Min(LineWidth, line.Length - i)));
                    }
                    lines.Add("");
                }
            }
            return lines;
        }

        /// <summary>A PDF 1.4 file: one Helvetica text page per LinesPerPage lines, on A4.</summary>
        static byte[] Pdf(List<string> lines)
        {
            int pages = Math.Max(1, (lines.Count + LinesPerPage - 1) / LinesPerPage);
            var objects = new List<byte[]>
            {
                Latin("<< /Type /Catalog /Pages 2 0 R >>"),
                null,
                Latin("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>")
            };
            var kids = new StringBuilder();
            for (int p = 0; p < pages; p++)
            {
                var content = new StringBuilder("BT /F1 10 Tf 12 TL 40 800 Td\n");
                for (int i = p * LinesPerPage; i < Math.Min(lines.Count, (p + 1) * LinesPerPage); i++)
                    content.Append('(').Append(Escape(lines[i])).Append(") Tj T*\n");
                content.Append("ET\n");
                byte[] stream = Latin(content.ToString());
                int pageObject = objects.Count + 1;
                objects.Add(Latin("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (pageObject + 1) + " 0 R >>"));
                objects.Add(Concat(Latin("<< /Length " + stream.Length + " >>\nstream\n"), stream, Latin("endstream")));
                kids.Append(pageObject).Append(" 0 R ");
            }
            objects[1] = Latin("<< /Type /Pages /Kids [" + kids.ToString().Trim() + "] /Count " + pages + " >>");

            var pdf = new MemoryStream();
            Write(pdf, Latin("%PDF-1.4\n"));
            var offsets = new List<long>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Position);
                Write(pdf, Concat(Latin((i + 1) + " 0 obj\n"), objects[i], Latin("\nendobj\n")));
            }
            long xref = pdf.Position;
            var table = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long offset in offsets)
                table.Append(offset.ToString("D10")).Append(" 00000 n \n");
            table.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            Write(pdf, Latin(table.ToString()));
            return pdf.ToArray();
        }

        static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }

        /// <summary>The text in WinAnsiEncoding, the encoding of the page font; characters it lacks become '?'.</summary>
        static byte[] Latin(string text)
        {
            var bytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bytes[i] = c == '€' ? (byte)0x80 : c < 256 && (c < 0x80 || c > 0x9F) ? (byte)c : (byte)'?';
            }
            return bytes;
        }

        static byte[] Concat(params byte[][] parts)
        {
            var all = new MemoryStream();
            foreach (byte[] part in parts)
                Write(all, part);
            return all.ToArray();
        }

        static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
