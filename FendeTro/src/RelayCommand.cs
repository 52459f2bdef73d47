/*
 * Wraps a parameterless action as an ICommand that always reports it can run and ignores the
 * command parameter.
 */
using System;
using System.Windows.Input;

namespace FendeTro
{
    /// <summary>A minimal, self-contained command for the reusable browser controls.</summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute) => _execute = execute;

        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// The parameter is discarded, and the stored action runs directly.
        /// </summary>
        public void Execute(object parameter) => _execute();

        public event EventHandler CanExecuteChanged;
    }
}
