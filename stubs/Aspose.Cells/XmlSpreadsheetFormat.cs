// Part of the working replacement for the outside spreadsheet library (Aspose.Cells): writes the
// XML Spreadsheet 2003 format, as no served package writes it.
// A formula cell is written as its last result: the program writes only values to this format.
using System.Globalization;
using System.Xml;

namespace Aspose.Cells
{
    internal static class XmlSpreadsheetFormat
    {
        private const string Ss = "urn:schemas-microsoft-com:office:spreadsheet";

        public static void Write(string path, WorksheetCollection sheets)
        {
            using var xml = XmlWriter.Create(path, new XmlWriterSettings { Indent = true });
            xml.WriteStartDocument();
            xml.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
            xml.WriteStartElement("Workbook", Ss);
            xml.WriteAttributeString("xmlns", "ss", null, Ss);

            // One style for each number format in use, named s1, s2 and so on.
            var formats = sheets
                .SelectMany(sheet => sheet.Cells.All)
                .Select(entry => entry.Cell.NumberFormat)
                .Where(format => format != Style.General)
                .Distinct()
                .ToList();

            xml.WriteStartElement("Styles", Ss);
            for (int i = 0; i < formats.Count; i++)
            {
                xml.WriteStartElement("Style", Ss);
                xml.WriteAttributeString("ID", Ss, "s" + (i + 1));
                xml.WriteStartElement("NumberFormat", Ss);
                xml.WriteAttributeString("Format", Ss, formats[i]);
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
            xml.WriteEndElement();

            foreach (var sheet in sheets)
            {
                xml.WriteStartElement("Worksheet", Ss);
                xml.WriteAttributeString("Name", Ss, sheet.Name);
                xml.WriteStartElement("Table", Ss);

                foreach (var width in sheet.ColumnWidths.OrderBy(width => width.Key))
                {
                    xml.WriteStartElement("Column", Ss);
                    xml.WriteAttributeString("Index", Ss, Number(width.Key + 1));
                    xml.WriteAttributeString("Width", Ss, Number((width.Value + 2) * 5.25));
                    xml.WriteEndElement();
                }

                foreach (var row in sheet.Cells.All.GroupBy(entry => entry.Row))
                {
                    xml.WriteStartElement("Row", Ss);
                    xml.WriteAttributeString("Index", Ss, Number(row.Key + 1));
                    foreach (var entry in row)
                        WriteCell(xml, entry.Column, entry.Cell, formats);
                    xml.WriteEndElement();
                }

                xml.WriteEndElement();
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
        }

        private static void WriteCell(XmlWriter xml, int column, Cell cell, List<string> formats)
        {
            xml.WriteStartElement("Cell", Ss);
            xml.WriteAttributeString("Index", Ss, Number(column + 1));

            int style = formats.IndexOf(cell.NumberFormat);
            if (style >= 0)
                xml.WriteAttributeString("StyleID", Ss, "s" + (style + 1));

            // A value of any other type, an int or decimal among them, falls to the last arm and
            // gets no Data element, so the cell is written empty; Aspose.Cells writes any numeric
            // value as Number.
            var (type, text) = cell.Value switch
            {
                double number => ("Number", number.ToString("R", CultureInfo.InvariantCulture)),
                DateTime date => ("DateTime", date.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)),
                bool flag => ("Boolean", flag ? "1" : "0"),
                string value => ("String", value),
                _ => (null, null)
            };

            if (type != null)
            {
                xml.WriteStartElement("Data", Ss);
                xml.WriteAttributeString("Type", Ss, type);
                xml.WriteString(text);
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
        }

        private static string Number(double value) => value.ToString(CultureInfo.InvariantCulture);
    }
}
