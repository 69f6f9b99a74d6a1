using System.ComponentModel;

namespace PELLERIX.Common
{
    /// <summary>
    /// Base of the view models and detail objects: raises PropertyChanged.
    /// </summary>
    public class PropertyNotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
