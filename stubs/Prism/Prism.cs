// Stand-in for Prism 4's NotificationObject and DelegateCommand (Microsoft.Practices.Prism), not served by
// any package registry here: the members the client's view model uses.
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace Microsoft.Practices.Prism.ViewModel
{
    /// <summary>
    /// Base of view models: raises PropertyChanged for a property name.
    /// </summary>
    public abstract class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace Microsoft.Practices.Prism.Commands
{
    /// <summary>
    /// A command that runs an action and can always execute.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;

        public DelegateCommand(Action executeMethod)
        {
            if (executeMethod == null) throw new ArgumentNullException("executeMethod");
            execute = executeMethod;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute();
        }
    }
}
