// Working replacement for the workbook of the outside spreadsheet library (Aspose.Cells), which is
// not to be had here. It reads .xls and .xlsx through NPOI, or a file as delimited text, into its
// own model and saves that model as .xlsx, .xls (NPOI), OpenDocument or XML Spreadsheet 2003.
using System.Text;

namespace Aspose.Cells
{
    public enum SaveFormat
    {
        Xlsx,
        Excel97To2003,
        Xml,
        Ods
    }

    public enum ExceptionType
    {
        IncorrectPassword
    }

    public class CellsException : Exception
    {
        internal CellsException(ExceptionType code, string message) : base(message)
        {
            Code = code;
        }

        public ExceptionType Code { get; }
    }

    public class LoadOptions
    {
        /// <summary>
        /// Opens an encrypted workbook.
        /// </summary>
        public string Password { get; set; }
    }

    /// <summary>
    /// Loads the file as delimited text into one sheet.
    /// </summary>
    public class TxtLoadOptions : LoadOptions
    {
        public char Separator { get; set; } = ',';

        public Encoding Encoding { get; set; } = Encoding.UTF8;
    }

    public class Workbook : IDisposable
    {
        /// <summary>
        /// A new workbook holds one empty sheet, "Sheet1".
        /// </summary>
        public Workbook()
        {
            Worksheets.Add();
        }

        public Workbook(string path) : this(path, new LoadOptions())
        {
        }

        /// <summary>
        /// A missing or wrong password throws CellsException with IncorrectPassword.
        /// </summary>
        public Workbook(string path, LoadOptions options)
        {
            if (options is TxtLoadOptions text)
                ReadDelimitedText(path, text);
            else
                NpoiFormat.Read(path, options?.Password, Worksheets);
        }

        public WorksheetCollection Worksheets { get; } = new WorksheetCollection();

        public void Save(string path, SaveFormat format)
        {
            switch (format)
            {
                case SaveFormat.Ods:
                    OdsFormat.Write(path, Worksheets);
                    break;
                case SaveFormat.Xml:
                    XmlSpreadsheetFormat.Write(path, Worksheets);
                    break;
                default:
                    NpoiFormat.Write(path, format == SaveFormat.Xlsx, Worksheets);
                    break;
            }
        }

        public void Dispose()
        {
            Worksheets.Clear();
        }

        private void ReadDelimitedText(string path, TxtLoadOptions options)
        {
            var cells = Worksheets[Worksheets.Add()].Cells;
            var lines = File.ReadAllLines(path, options.Encoding ?? Encoding.UTF8);

            for (int row = 0; row < lines.Length; row++)
            {
                var fields = SplitFields(lines[row], options.Separator).ToList();
                for (int column = 0; column < fields.Count; column++)
                    cells[row, column].PutValue(fields[column]);
            }
        }

        /// <summary>
        /// Splits one line at the separator; a field may be quoted, with "" standing for a quote.
        /// </summary>
        private static IEnumerable<string> SplitFields(string line, char separator)
        {
            var field = new StringBuilder();
            bool quoted = false;

            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else if (ch == '"')
                {
                    quoted = !quoted;
                }
                else if (ch == separator && !quoted)
                {
                    yield return field.ToString();
                    field.Clear();
                }
                else
                {
                    field.Append(ch);
                }
            }

            yield return field.ToString();
        }
    }

    /// <summary>
    /// This replacement has no licensed mode: whatever licence it is given is read and refused.
    /// </summary>
    public class License
    {
        public void SetLicense(Stream stream) => Refuse(stream);

        internal static void Refuse(Stream stream)
        {
            stream.CopyTo(Stream.Null);
            throw new InvalidOperationException("The licence is refused: this replacement library has no licensed mode.");
        }
    }
}
