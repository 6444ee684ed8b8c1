using System;
using System.Windows.Input;

namespace SignerModule.Command
{
    /// <summary>
    /// A command that runs an action while its condition holds. WPF asks for the condition again
    /// whenever the CommandManager suggests a requery.
    /// </summary>
    public class CommandHandler : ICommand
    {
        private Action action;
        private Func<bool> canExecute;

        public CommandHandler(Action action, Func<bool> canExecute)
        {
            this.action = action;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return this.canExecute();
        }

        public void Execute(object parameter)
        {
            this.action();
        }
    }
}
