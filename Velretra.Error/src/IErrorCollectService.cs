/*
 * Contract for sending exceptions and free-text messages to an error collector asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace Velretra.Error
{
    public interface IErrorCollectService
    {
        Task SendExceptionAsync(Exception ex);
        Task SendMessageAsync(string message);
    }
}
