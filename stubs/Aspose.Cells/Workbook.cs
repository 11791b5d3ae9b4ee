// Working replacement for the workbook of the outside spreadsheet library (Aspose.Cells), which is
// not to be had here. It reads .xls and .xlsx through NPOI into its own model and saves that model
// as .xlsx, .xls (NPOI), OpenDocument or XML Spreadsheet 2003.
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
