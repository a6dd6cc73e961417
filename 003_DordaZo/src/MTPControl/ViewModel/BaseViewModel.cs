using System.ComponentModel;

namespace MTPControl.ViewModel
{
    /// <summary>
    /// Base of the MTP view models: raises PropertyChanged for the name given.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
