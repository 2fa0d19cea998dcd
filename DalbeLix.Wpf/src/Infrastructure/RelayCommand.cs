/*
 * Wraps a synchronous delegate as an ICommand; without a can-execute delegate the command is
 * always enabled. CanExecuteChanged hooks CommandManager.RequerySuggested, so WPF re-queries when
 * CommandManager raises it or when Refresh is called.
 */
using System;
using System.Windows.Input;

namespace DalbeLix.Wpf.Infrastructure
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _action;
        private readonly Func<object, bool> _can;

        /// <summary>
        /// Parameterless actions ignore the command parameter.
        /// </summary>
        public RelayCommand(Action action) : this(_ => action(), (Func<object, bool>)null) { }

        public RelayCommand(Action action, Func<bool> can)
            : this(_ => action(), can == null ? null : new Func<object, bool>(_ => can())) { }

        public RelayCommand(Action<object> action, Func<object, bool> can = null)
        {
            _action = action;
            _can = can;
        }

        public bool CanExecute(object p) => _can == null || _can(p);

        public void Execute(object p) => _action(p);

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public static void Refresh() => CommandManager.InvalidateRequerySuggested();
    }
}
