using System.Collections.ObjectModel;

namespace PDF_Split_and_Merge.Models
{
    /// <summary>
    /// A node of a source tree, with the number of items it holds.
    /// </summary>
    public class SourceNode
    {
        public bool IsSelected { get; set; }
        public int ItemCount { get; set; }
        public ObservableCollection<SourceNode> Children { get; set; } = new ObservableCollection<SourceNode>();
    }
}
