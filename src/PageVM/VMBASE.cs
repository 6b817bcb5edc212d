/*
 * Base for view models: a derived class calls OnPropertyChanged with a property's name so bindings
 * reread it, and with no subscribers the call does nothing.
 */
using System.ComponentModel;

namespace PelraRa.Main.PageVM
{
    class VMBASE : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
