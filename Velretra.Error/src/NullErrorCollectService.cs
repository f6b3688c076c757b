/*
 * Collector that does nothing: both methods return an already completed task, so callers can await
 * or ignore them.
 */
using System;
using System.Threading.Tasks;

namespace Velretra.Error
{
    class NullErrorCollectService : IErrorCollectService
    {
        public Task SendExceptionAsync(Exception ex)
        {
            return Task.FromResult(0);
        }

        public Task SendMessageAsync(string message)
        {
            return Task.FromResult(0);
        }
    }
}
