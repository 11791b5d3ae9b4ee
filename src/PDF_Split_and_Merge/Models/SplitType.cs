namespace PDF_Split_and_Merge.Models
{
    /// <summary>
    /// None is never assigned by the options page: it stays when merging, and splitting picks
    /// Record, Size or Row.
    /// </summary>
    public enum SplitType
    {
        None,
        Record,
        Size,
        Row
    }
} 
