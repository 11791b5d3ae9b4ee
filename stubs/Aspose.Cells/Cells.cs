// Working replacement for the cell model of the outside spreadsheet library (Aspose.Cells), which
// is not to be had here: a sheet's cells are kept in memory, free of any file format, so that they
// can be read from one format, copied between workbooks and saved in another.
using System.Text.RegularExpressions;
using NPOI.SS.UserModel;

namespace Aspose.Cells
{
    public enum CellValueType
    {
        IsNull,
        IsString,
        IsNumeric,
        IsDateTime,
        IsBool
    }

    /// <summary>
    /// A cell's look. Only the number format is kept: it decides how numbers and dates are shown.
    /// </summary>
    public class Style
    {
        internal const string General = "General";

        /// <summary>
        /// Format for a date that has none of its own (Excel's built-in format 14).
        /// </summary>
        internal const string DefaultDateFormat = "m/d/yy";

        internal string NumberFormat { get; set; } = General;

        internal Style Clone() => new Style { NumberFormat = NumberFormat };
    }

    public class Cell
    {
        [ThreadStatic]
        private static DataFormatter _formatter;

        private string _formula;
        private Style _style = new Style();

        /// <summary>
        /// Null, string, double, DateTime or bool. For a formula cell it is the last result read
        /// from a file; a formula set here has no result, as nothing calculates it.
        /// </summary>
        internal object Value { get; set; }

        internal bool HasData => Value != null || _formula != null;

        /// <summary>
        /// The format the value is shown and saved with: a date without a format of its own gets
        /// the default date format.
        /// </summary>
        internal string NumberFormat =>
            Value is DateTime && (string.IsNullOrEmpty(_style.NumberFormat) || _style.NumberFormat == Style.General)
                ? Style.DefaultDateFormat
                : _style.NumberFormat;

        public bool IsFormula => _formula != null;

        public string Formula
        {
            get => _formula;
            set
            {
                _formula = string.IsNullOrEmpty(value) ? null : value.StartsWith("=") ? value : "=" + value;
                Value = null;
            }
        }

        public CellValueType Type => Value switch
        {
            string => CellValueType.IsString,
            double => CellValueType.IsNumeric,
            DateTime => CellValueType.IsDateTime,
            bool => CellValueType.IsBool,
            _ => CellValueType.IsNull
        };

        public double DoubleValue => Value switch
        {
            double number => number,
            DateTime date => date.ToOADate(),
            _ => 0
        };

        public DateTime DateTimeValue => Value switch
        {
            DateTime date => date,
            _ => DateTime.MinValue
        };

        public bool BoolValue => Value is bool flag && flag;

        /// <summary>
        /// The text as shown: text as it is, numbers and dates through the number format.
        /// </summary>
        public string StringValue => Value switch
        {
            string text => text,
            bool flag => flag ? "TRUE" : "FALSE",
            double or DateTime => WithLeadingZero((_formatter ??= new DataFormatter()).FormatRawCellContents(DoubleValue, -1, NumberFormat)),
            _ => string.Empty
        };

        /// <summary>
        /// NPOI shows a General number between -1 and 1 without its leading zero (".25"); Excel
        /// shows "0.25" and "-0.5".
        /// </summary>
        private string WithLeadingZero(string shown) =>
            Value is double number && Math.Abs(number) < 1 && NumberFormat == Style.General
                ? Regex.Replace(shown, @"^(-?)(?=[^\d-])", "${1}0")
                : shown;

        /// <summary>
        /// Text is stored as text, never turned into a number; null or "" empties the cell.
        /// </summary>
        public void PutValue(string value) => Put(string.IsNullOrEmpty(value) ? null : value);

        public void PutValue(double value) => Put(value);

        public void PutValue(DateTime value) => Put(value);

        public void PutValue(bool value) => Put(value);

        private void Put(object value)
        {
            _formula = null;
            Value = value;
        }

        public Style GetStyle() => _style.Clone();

        public void SetStyle(Style style) => _style = style?.Clone() ?? new Style();

        internal void CopyFrom(Cell source)
        {
            _formula = source._formula;
            Value = source.Value;
            _style = source._style.Clone();
        }
    }

    /// <summary>
    /// The cells of one sheet, by row and then by column, both 0-based.
    /// </summary>
    public class Cells
    {
        private SortedDictionary<int, SortedDictionary<int, Cell>> _rows = new SortedDictionary<int, SortedDictionary<int, Cell>>();

        /// <summary>
        /// The cell is created on first use.
        /// </summary>
        public Cell this[int row, int column]
        {
            get
            {
                if (!_rows.TryGetValue(row, out var cells))
                    _rows[row] = cells = new SortedDictionary<int, Cell>();

                if (!cells.TryGetValue(column, out var cell))
                    cells[column] = cell = new Cell();

                return cell;
            }
        }

        /// <summary>
        /// Highest row index that holds a value or formula, -1 when none.
        /// </summary>
        public int MaxDataRow => _rows
            .Where(row => row.Value.Values.Any(cell => cell.HasData))
            .Select(row => row.Key)
            .DefaultIfEmpty(-1)
            .Max();

        public int MaxDataColumn => _rows.Values
            .SelectMany(row => row.Where(cell => cell.Value.HasData).Select(cell => cell.Key))
            .DefaultIfEmpty(-1)
            .Max();

        /// <summary>
        /// Highest row index of any cell, empty ones included, -1 when none.
        /// </summary>
        public int MaxRow => _rows.Keys.DefaultIfEmpty(-1).Max();

        public int MaxColumn => _rows.Values.SelectMany(row => row.Keys).DefaultIfEmpty(-1).Max();

        /// <summary>
        /// Every cell in row order, then column order.
        /// </summary>
        internal IEnumerable<(int Row, int Column, Cell Cell)> All =>
            _rows.SelectMany(row => row.Value.Select(cell => (row.Key, cell.Key, cell.Value)));

        internal void Clear() => _rows.Clear();

        /// <summary>
        /// Each destination row becomes a copy of its source row: values, formulas and styles.
        /// </summary>
        public void CopyRows(Cells source, int sourceRowIndex, int destinationRowIndex, int rowNumber)
        {
            for (int i = 0; i < rowNumber; i++)
            {
                _rows.Remove(destinationRowIndex + i);

                if (!source._rows.TryGetValue(sourceRowIndex + i, out var sourceRow))
                    continue;

                foreach (var cell in sourceRow)
                    this[destinationRowIndex + i, cell.Key].CopyFrom(cell.Value);
            }
        }

        /// <summary>
        /// Removes the rows, and the rows below move up to take their place.
        /// </summary>
        public void DeleteRows(int rowIndex, int totalRows)
        {
            var rows = new SortedDictionary<int, SortedDictionary<int, Cell>>();

            foreach (var row in _rows)
            {
                if (row.Key < rowIndex)
                    rows[row.Key] = row.Value;
                else if (row.Key >= rowIndex + totalRows)
                    rows[row.Key - totalRows] = row.Value;
            }

            _rows = rows;
        }
    }
}
