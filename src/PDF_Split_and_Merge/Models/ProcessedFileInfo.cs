using PstSplit.Core;

namespace PDF_Split_and_Merge.Models
{
    /// <summary>
    /// A row of the progress page; its size, status and record count change while it is shown.
    /// </summary>
    public class ProcessedFileInfo : ObservableObject
    {
        private string _size = string.Empty;
        private string _status = string.Empty;
        private int _recordrow;

        public string FileName { get; set; } = string.Empty;

        public string Size
        {
            get => _size;
            set => SetProperty(ref _size, value);
        }

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public int Recordrow
        {
            get => _recordrow;
            set => SetProperty(ref _recordrow, value);
        }
    }
}
