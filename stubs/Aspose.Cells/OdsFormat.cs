// Part of the working replacement for the outside spreadsheet library (Aspose.Cells): writes an
// OpenDocument spreadsheet (a zip with mimetype, META-INF/manifest.xml and content.xml), as no
// served package writes one.
// A formula cell is written as its last result: the program writes only values to this format.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Aspose.Cells
{
    internal static class OdsFormat
    {
        private const string MimeType = "application/vnd.oasis.opendocument.spreadsheet";
        private const string Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        private const string Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        private const string Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        private const string StyleNs = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
        private const string Manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";

        public static void Write(string path, WorksheetCollection sheets)
        {
            File.Delete(path);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);

            // The mimetype comes first and uncompressed, so that readers can tell the type.
            using (var writer = new StreamWriter(zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open()))
                writer.Write(MimeType);

            WriteXml(zip, "META-INF/manifest.xml", xml =>
            {
                xml.WriteStartElement("manifest", "manifest", Manifest);
                xml.WriteAttributeString("manifest", "version", Manifest, "1.2");
                foreach (var (fullPath, mediaType) in new[] { ("/", MimeType), ("content.xml", "text/xml") })
                {
                    xml.WriteStartElement("file-entry", Manifest);
                    xml.WriteAttributeString("full-path", Manifest, fullPath);
                    xml.WriteAttributeString("media-type", Manifest, mediaType);
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            });

            // Only content.xml follows the manifest: no styles.xml or meta.xml is written, while
            // Aspose.Cells includes them in the ODS files it saves.
            WriteXml(zip, "content.xml", xml => WriteContent(xml, sheets));
        }

        private static void WriteXml(ZipArchive zip, string name, Action<XmlWriter> write)
        {
            using var stream = zip.CreateEntry(name).Open();
            using var xml = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
            xml.WriteStartDocument();
            write(xml);
            xml.WriteEndDocument();
        }

        private static void WriteContent(XmlWriter xml, WorksheetCollection sheets)
        {
            xml.WriteStartElement("office", "document-content", Office);
            xml.WriteAttributeString("xmlns", "table", null, Table);
            xml.WriteAttributeString("xmlns", "text", null, Text);
            xml.WriteAttributeString("xmlns", "style", null, StyleNs);
            xml.WriteAttributeString("office", "version", Office, "1.2");

            // One column style for each width that AutoFitColumns gave.
            xml.WriteStartElement("automatic-styles", Office);
            foreach (int width in sheets.SelectMany(sheet => sheet.ColumnWidths.Values).Distinct())
            {
                xml.WriteStartElement("style", "style", StyleNs);
                xml.WriteAttributeString("name", StyleNs, "co" + width);
                xml.WriteAttributeString("family", StyleNs, "table-column");
                xml.WriteStartElement("table-column-properties", StyleNs);
                xml.WriteAttributeString("column-width", StyleNs, ((width + 2) * 0.2).ToString("0.##", CultureInfo.InvariantCulture) + "cm");
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
            xml.WriteEndElement();

            xml.WriteStartElement("body", Office);
            xml.WriteStartElement("spreadsheet", Office);
            foreach (var sheet in sheets)
                WriteSheet(xml, sheet);
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndElement();
        }

        private static void WriteSheet(XmlWriter xml, Worksheet sheet)
        {
            xml.WriteStartElement("table", Table);
            xml.WriteAttributeString("name", Table, sheet.Name);

            for (int column = 0; column <= Math.Max(0, sheet.Cells.MaxColumn); column++)
            {
                xml.WriteStartElement("table-column", Table);
                if (sheet.ColumnWidths.TryGetValue(column, out int width))
                    xml.WriteAttributeString("style-name", Table, "co" + width);
                xml.WriteEndElement();
            }

            // Rows and cells that hold nothing are written as repeated empty ones.
            int nextRow = 0;
            foreach (var row in sheet.Cells.All.GroupBy(entry => entry.Row))
            {
                if (row.Key > nextRow)
                    WriteEmptyRows(xml, row.Key - nextRow);

                xml.WriteStartElement("table-row", Table);
                int nextColumn = 0;
                foreach (var entry in row)
                {
                    if (entry.Column > nextColumn)
                    {
                        xml.WriteStartElement("table-cell", Table);
                        xml.WriteAttributeString("number-columns-repeated", Table, (entry.Column - nextColumn).ToString(CultureInfo.InvariantCulture));
                        xml.WriteEndElement();
                    }

                    WriteCell(xml, entry.Cell);
                    nextColumn = entry.Column + 1;
                }
                xml.WriteEndElement();
                nextRow = row.Key + 1;
            }

            // A table needs at least one row.
            if (nextRow == 0)
                WriteEmptyRows(xml, 1);

            xml.WriteEndElement();
        }

        private static void WriteEmptyRows(XmlWriter xml, int count)
        {
            xml.WriteStartElement("table-row", Table);
            xml.WriteAttributeString("number-rows-repeated", Table, count.ToString(CultureInfo.InvariantCulture));
            xml.WriteStartElement("table-cell", Table);
            xml.WriteEndElement();
            xml.WriteEndElement();
        }

        private static void WriteCell(XmlWriter xml, Cell cell)
        {
            xml.WriteStartElement("table-cell", Table);

            // Only the value is written, with no data style for the cell's number format, so a
            // number or date keeps that format only in the shown text below, while Aspose.Cells
            // also saves the cell's style.
            switch (cell.Value)
            {
                case double number:
                    xml.WriteAttributeString("value-type", Office, "float");
                    xml.WriteAttributeString("value", Office, number.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case DateTime date:
                    xml.WriteAttributeString("value-type", Office, "date");
                    xml.WriteAttributeString("date-value", Office, date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                    break;
                case bool flag:
                    xml.WriteAttributeString("value-type", Office, "boolean");
                    xml.WriteAttributeString("boolean-value", Office, flag ? "true" : "false");
                    break;
                case string:
                    xml.WriteAttributeString("value-type", Office, "string");
                    break;
            }

            if (cell.Value != null)
                xml.WriteElementString("p", Text, cell.StringValue);

            xml.WriteEndElement();
        }
    }
}
