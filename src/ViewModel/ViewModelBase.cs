using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValteLin.ViewModel
{
    /// <summary>
    /// Keeps property values by property name, so a property reads null until it is set, and
    /// raises PropertyChanged on each set.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected object GetValue([CallerMemberName] string propertyName = null)
        {
            lock (_values)
            {
                return _values.TryGetValue(propertyName, out var value) ? value : null;
            }
        }

        protected void SetValue(object value, [CallerMemberName] string propertyName = null)
        {
            lock (_values)
            {
                _values[propertyName] = value;
            }
            OnPropertyChanged(propertyName);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
