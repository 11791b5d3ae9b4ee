namespace PDF_Split_and_Merge.Models
{
    /// <summary>
    /// None is never assigned by the options page, which always picks Record, Size or Row.
    /// </summary>
    public enum SplitType
    {
        None,
        Record,
        Size,
        Row
    }
} 
