/*
 * Base for bindable objects. SetProperty stores a new value and raises PropertyChanged only when
 * the value differs by Equals, and returns whether it changed so callers can raise dependent
 * notifications. It also carries a settable FolderInfo from the Aspose.Email PST storage
 * namespace.
 */
using Aspose.Email.Storage.Pst;

using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PstSplit.Core
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public FolderInfo FolderInfo { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            // The static Equals handles nulls, so going from null to null counts as no change.
            if (Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
