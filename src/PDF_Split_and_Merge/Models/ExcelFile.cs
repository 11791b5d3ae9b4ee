using PstSplit.Core;

namespace PDF_Split_and_Merge.Models
{
    /// <summary>
    /// A workbook in the home page list; IsSelected raises PropertyChanged so the select-all box
    /// can follow each row.
    /// </summary>
    public class ExcelFile : ObservableObject
    {
        private bool _isSelected;

        public string FileName { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
