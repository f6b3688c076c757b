/*
 * Keeps at most one open error at a time. NewError sends the exception to the collect service,
 * stores it and raises OnNewError, and any later error is ignored until ResolveCurrentError raises
 * OnErrorResolved and clears the stored state. The parameterless constructor plugs in a collector
 * that does nothing.
 */
using System;

namespace Velretra.Error
{
    public class ErrorService : IErrorService
    {
        public event EventHandler<NewErrorEventArgs> OnNewError;
        public event EventHandler<EventArgs> OnErrorResolved;

        private readonly IErrorCollectService _errorCollectService;
        private Exception _currentException;
        private string _currentMessage;

        public ErrorService() : this(new NullErrorCollectService())
        {
        }

        public ErrorService(IErrorCollectService errorCollectService)
        {
            _errorCollectService = errorCollectService;
        }

        public void NewError(Exception ex)
        {
            NewError(ex, null);
        }

        public void NewError(Exception ex, string message)
        {
            if (_currentException != null)
            {
                // nested
                return;
            }

            // The returned task is not awaited, so NewError returns without waiting for the report
            // to be sent.
            _errorCollectService.SendExceptionAsync(ex);

            _currentException = ex;
            _currentMessage = message;
            OnNewError?.Invoke(this, new NewErrorEventArgs(ex, message));
        }

        public void ResolveCurrentError()
        {
            if (_currentException == null)
                return;

            OnErrorResolved?.Invoke(this, EventArgs.Empty);
            _currentException = null;
            _currentMessage = null;
        }
    }
}
