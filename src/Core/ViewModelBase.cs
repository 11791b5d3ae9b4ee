/*
 * Empty subclass of ObservableObject used as the base for view models.
 */
namespace PstSplit.Core
{
    public class ViewModelBase : ObservableObject
    {
        public ViewModelBase()
        {
        }
    }
}
