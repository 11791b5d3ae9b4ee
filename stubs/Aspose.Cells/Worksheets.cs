// Working replacement for the sheets of the outside spreadsheet library (Aspose.Cells), which is
// not to be had here: named sheets with their cells, column widths and error-check settings.
using System.Collections;

namespace Aspose.Cells
{
    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly List<Worksheet> _sheets = new List<Worksheet>();

        public int Count => _sheets.Count;

        public Worksheet this[int index] => _sheets[index];

        /// <summary>
        /// Adds a sheet named "SheetN" with the first free N and returns its index.
        /// </summary>
        public int Add()
        {
            int number = 1;
            while (_sheets.Any(sheet => sheet.Name.Equals("Sheet" + number, StringComparison.OrdinalIgnoreCase)))
                number++;

            Add("Sheet" + number);
            return _sheets.Count - 1;
        }

        public Worksheet Add(string name)
        {
            var sheet = new Worksheet { Name = name };
            _sheets.Add(sheet);
            return sheet;
        }

        public void RemoveAt(int index) => _sheets.RemoveAt(index);

        public void Clear() => _sheets.Clear();

        public IEnumerator<Worksheet> GetEnumerator() => _sheets.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Worksheet
    {
        public string Name { get; set; }

        public Cells Cells { get; } = new Cells();

        public ErrorCheckOptionCollection ErrorCheckOptions { get; } = new ErrorCheckOptionCollection();

        /// <summary>
        /// Widths set by AutoFitColumns, in characters, by column index; written on save.
        /// </summary>
        internal Dictionary<int, int> ColumnWidths { get; private set; } = new Dictionary<int, int>();

        /// <summary>
        /// This sheet's cells become copies of the source's (values, formulas and styles), also
        /// across workbooks, and so do its column widths.
        /// </summary>
        public void Copy(Worksheet source)
        {
            Cells.Clear();
            Cells.CopyRows(source.Cells, 0, 0, source.Cells.MaxRow + 1);
            ColumnWidths = new Dictionary<int, int>(source.ColumnWidths);
        }

        /// <summary>
        /// Each column's width becomes the length of its longest shown text.
        /// </summary>
        public void AutoFitColumns()
        {
            foreach (var column in Cells.All.GroupBy(entry => entry.Column))
                ColumnWidths[column.Key] = column.Max(entry => entry.Cell.StringValue.Length);
        }

        /// <summary>
        /// The model keeps no row heights, so every row already takes the height of its content
        /// in each format's reader; there is nothing to change.
        /// </summary>
        public void AutoFitRows()
        {
        }
    }

    public enum ErrorCheckType
    {
        TextNumber
    }

    public struct CellArea
    {
        internal int StartRow;
        internal int StartColumn;
        internal int EndRow;
        internal int EndColumn;

        public static CellArea CreateCellArea(int startRow, int startColumn, int endRow, int endColumn) =>
            new CellArea { StartRow = startRow, StartColumn = startColumn, EndRow = endRow, EndColumn = endColumn };
    }

    /// <summary>
    /// Which error checks are on or off over some ranges of a sheet.
    /// </summary>
    public class ErrorCheckOption
    {
        internal Dictionary<ErrorCheckType, bool> Checks { get; } = new Dictionary<ErrorCheckType, bool>();

        internal List<CellArea> Ranges { get; } = new List<CellArea>();

        public void SetErrorCheck(ErrorCheckType errorCheckType, bool isCheck) => Checks[errorCheckType] = isCheck;

        public void AddRange(CellArea area) => Ranges.Add(area);
    }

    public class ErrorCheckOptionCollection
    {
        private readonly List<ErrorCheckOption> _options = new List<ErrorCheckOption>();

        public ErrorCheckOption this[int index] => _options[index];

        public int Add()
        {
            _options.Add(new ErrorCheckOption());
            return _options.Count - 1;
        }

        /// <summary>
        /// The non-empty ranges where "number stored as text" is not to be flagged.
        /// </summary>
        internal IEnumerable<CellArea> TextNumberIgnored => _options
            .Where(option => option.Checks.TryGetValue(ErrorCheckType.TextNumber, out var isCheck) && !isCheck)
            .SelectMany(option => option.Ranges)
            .Where(area => area.EndRow >= area.StartRow && area.EndColumn >= area.StartColumn);
    }
}
