namespace PDF_Split_and_Merge.Models
{
    /// <summary>
    /// Merge settings from the options page; PrimaryFile is the file name placed first.
    /// </summary>
    public class MergeOptions
    {
        public bool UsePrimaryFile { get; set; }
        public string PrimaryFile { get; set; } = string.Empty;
        public bool IsSingleWorksheet { get; set; }
        public bool IsIndividualWorksheet { get; set; }
    }
}
