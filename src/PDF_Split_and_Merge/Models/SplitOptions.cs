namespace PDF_Split_and_Merge.Models
{
    /// <summary>
    /// Split settings from the options page; also read for the header rules when merging.
    /// </summary>
    public class SplitOptions
    {
        public SplitType SplitType { get; set; }
        public int RecordCount { get; set; }
        public long Size { get; set; }
        public string SizeUnit { get; set; } = string.Empty;
        public int SplitEveryRow { get; set; }
        public bool HasHeaderRow { get; set; }
        public bool CreateFolder { get; set; }
        public int KeepFirstRows { get; set; }
        public bool AllSheets { get; set; }
        public int FromSheet { get; set; }
        public int ToSheet { get; set; }
        public string OutputType { get; set; } = string.Empty;
        public bool KeepHeaderRows { get; set; }
    }
}
