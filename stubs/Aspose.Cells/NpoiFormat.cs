// Part of the working replacement for the outside spreadsheet library (Aspose.Cells): reads and
// writes .xls and .xlsx files by handing the file work on to the NPOI package.
using NPOI;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Aspose.Cells
{
    internal static class NpoiFormat
    {
        /// <summary>
        /// Reads every sheet; the format comes from the file's content.
        /// </summary>
        public static void Read(string path, string password, WorksheetCollection sheets)
        {
            IWorkbook book;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                try
                {
                    book = WorkbookFactory.Create(stream, password, true);
                }
                // NPOI tells a wrong or missing password of an encrypted .xlsx by an IOException
                // that says so, and of an .xls by EncryptedDocumentException.
                catch (Exception ex) when (ex is EncryptedDocumentException || ex is IOException && ex.Message.Contains("password"))
                {
                    throw new CellsException(ExceptionType.IncorrectPassword, ex.Message);
                }
            }

            using (book)
            {
                for (int i = 0; i < book.NumberOfSheets; i++)
                {
                    var cells = sheets.Add(book.GetSheetName(i)).Cells;
                    // Only cell contents and number formats are carried over: merged areas, column
                    // widths, pictures and charts in the file are dropped, while Aspose.Cells
                    // keeps them on load.
                    foreach (IRow row in book.GetSheetAt(i))
                    {
                        foreach (var cell in row.Cells)
                            ReadCell(cell, cells[cell.RowIndex, cell.ColumnIndex]);
                    }
                }
            }
        }

        private static void ReadCell(ICell source, Cell target)
        {
            // Fonts, fills, borders and alignment are not read, unlike Aspose.Cells, which keeps a
            // cell's whole style.
            target.SetStyle(new Style { NumberFormat = source.CellStyle?.GetDataFormatString() ?? Style.General });

            var type = source.CellType;
            if (type == CellType.Formula)
            {
                target.Formula = source.CellFormula;
                type = source.CachedFormulaResultType;
            }

            // An error result becomes its error text, such as #DIV/0!, so the cell's Type is
            // IsString, where Aspose.Cells reports IsError.
            target.Value = type switch
            {
                CellType.Numeric when DateUtil.IsCellDateFormatted(source) => source.DateCellValue,
                CellType.Numeric => source.NumericCellValue,
                CellType.String => string.IsNullOrEmpty(source.StringCellValue) ? null : source.StringCellValue,
                CellType.Boolean => source.BooleanCellValue,
                CellType.Error => FormulaError.ForInt(source.ErrorCellValue).String,
                _ => null
            };
        }

        public static void Write(string path, bool xlsx, WorksheetCollection sheets)
        {
            using IWorkbook book = xlsx ? new XSSFWorkbook() : new HSSFWorkbook();
            var styles = new Dictionary<string, ICellStyle>();

            foreach (var sheet in sheets)
            {
                var target = book.CreateSheet(sheet.Name);

                // Nothing here calculates formulas, so the reader is asked to.
                target.ForceFormulaRecalculation = true;

                foreach (var (rowIndex, columnIndex, cell) in sheet.Cells.All)
                {
                    var output = (target.GetRow(rowIndex) ?? target.CreateRow(rowIndex)).CreateCell(columnIndex);
                    WriteCell(cell, output, book, styles);
                }

                foreach (var width in sheet.ColumnWidths)
                    target.SetColumnWidth(width.Key, Math.Min(255, width.Value + 2) * 256);

                if (target is XSSFSheet xssfSheet)
                {
                    foreach (var area in sheet.ErrorCheckOptions.TextNumberIgnored)
                    {
                        xssfSheet.AddIgnoredErrors(
                            new CellRangeAddress(area.StartRow, area.EndRow, area.StartColumn, area.EndColumn),
                            IgnoredErrorType.NumberStoredAsText);
                    }
                }
            }

            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                book.Write(stream, false);
            }
        }

        /// <summary>
        /// A formula is written with its last result, when it has one, as the cached value.
        /// </summary>
        private static void WriteCell(Cell cell, ICell output, IWorkbook book, Dictionary<string, ICellStyle> styles)
        {
            string format = cell.NumberFormat;
            if (format != Style.General)
            {
                if (!styles.TryGetValue(format, out var style))
                {
                    style = book.CreateCellStyle();
                    style.DataFormat = book.CreateDataFormat().GetFormat(format);
                    styles[format] = style;
                }

                output.CellStyle = style;
            }

            if (cell.IsFormula)
                output.SetCellFormula(cell.Formula.Substring(1));

            switch (cell.Value)
            {
                case string text:
                    output.SetCellValue(text);
                    break;
                case double number:
                    output.SetCellValue(number);
                    break;
                case DateTime date:
                    output.SetCellValue(date);
                    break;
                case bool flag:
                    output.SetCellValue(flag);
                    break;
            }
        }
    }
}
