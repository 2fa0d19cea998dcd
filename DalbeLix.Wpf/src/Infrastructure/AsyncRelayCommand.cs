/*
 * Wraps an asynchronous delegate as an ICommand for WPF binding. Unless concurrent runs are
 * allowed, Execute sets _running for as long as the awaited task lasts and CanExecute reports
 * false meanwhile, so a bound control disables itself until the task finishes. CanExecuteChanged
 * is tied to CommandManager.RequerySuggested, which Execute triggers both when it starts and when
 * it finishes.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DalbeLix.Wpf.Infrastructure
{
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<object, Task> _action;
        private readonly Func<object, bool> _can;
        private readonly bool _allowConcurrentExecutions;
        private bool _running;

        /// <summary>
        /// The parameterless overloads ignore the command parameter and block overlapping runs by
        /// default.
        /// </summary>
        public AsyncRelayCommand(Func<Task> action, Func<bool> can = null)
            : this(_ => action(), can == null ? null : new Func<object, bool>(_ => can()), false) { }

        public AsyncRelayCommand(Func<Task> action, Func<bool> can, bool allowConcurrentExecutions)
            : this(_ => action(), can == null ? null : new Func<object, bool>(_ => can()), allowConcurrentExecutions) { }

        public AsyncRelayCommand(Func<object, Task> action, Func<object, bool> can = null) : this(action, can, false) { }

        public AsyncRelayCommand(Func<object, Task> action, Func<object, bool> can, bool allowConcurrentExecutions)
        {
            _action = action;
            _can = can;
            _allowConcurrentExecutions = allowConcurrentExecutions;
        }

        public bool CanExecute(object p) => (_allowConcurrentExecutions || !_running) && (_can == null || _can(p));

        public async void Execute(object p)
        {
            // The check is repeated here because Execute can be called directly; a call made while
            // a run is in progress returns without starting another task.
            if (!CanExecute(p)) return;
            if (!_allowConcurrentExecutions)
            {
                _running = true;
                CommandManager.InvalidateRequerySuggested();
            }
            try
            {
                await _action(p);
            }
            finally
            {
                // This sits in finally so that a faulted or cancelled task still clears the flag
                // and re-enables the command.
                if (!_allowConcurrentExecutions)
                {
                    _running = false;
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
