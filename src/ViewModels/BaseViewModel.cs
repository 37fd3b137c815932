/*
 * Supplies change notification for the view models: SetProperty writes a backing field and raises
 * PropertyChanged under the caller's property name, but only when the value actually differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SyveRio.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares with object.Equals, so an equal string or number skips both the write and the
        /// event; callers use the bool result to raise extra notifications only on real changes.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
