using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZaltaTor.Helpers
{
    /// <summary>
    /// Base ViewModel to handle Directed Binding Notifications of Observable Properties.
    /// </summary>
    public class ObservableObject : INotifyPropertyChanged
    {
        #region Notifiers
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? p_PropertyName = null)
        { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p_PropertyName)); }

        //Utility method to use a notifier on a property of complex type.
        protected bool SetField<T>(ref T p_Field, T p_Value, [CallerMemberName] string? p_PropertyName = null)
        {
            // An equal value returns false without raising PropertyChanged, so setting the same
            // value twice notifies once.
            if (EqualityComparer<T>.Default.Equals(p_Field, p_Value)) return false;
            p_Field = p_Value;
            // The field is assigned first, so handlers reading the property see the new value;
            // CallerMemberName supplies the property's name.
            OnPropertyChanged(p_PropertyName);
            return true;
        }
        #endregion
    }
}
