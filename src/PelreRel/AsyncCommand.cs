/*
 * Command wrapper for an asynchronous delegate that reports itself unavailable while a run is in
 * progress, raising CanExecuteChanged when a run starts and again when it ends.
 */
using System;
using System.Threading.Tasks;

namespace PelreRel
{
    public class AsyncCommand
    {
        private readonly Func<object, Task> _execute;
        private readonly Func<bool> _canExecute;

        private bool _isExecuting;

        public AsyncCommand(Func<Task> execute)
            : this(_ => execute(), () => true)
        {
        }

        public AsyncCommand(Func<object, Task> execute)
            : this(execute, () => true)
        {
        }

        public AsyncCommand(Func<object, Task> execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // False during a run even if the predicate allows it; ExecuteAsync doesn't consult
            // this itself.
            return !_isExecuting && _canExecute();
        }

        public event EventHandler CanExecuteChanged;

        public async Task ExecuteAsync(object parameter = null)
        {
            _isExecuting = true;
            OnCanExecuteChanged();
            try
            {
                await _execute(parameter);
            }
            finally
            {
                _isExecuting = false;
                OnCanExecuteChanged();
            }
        }

        protected virtual void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
