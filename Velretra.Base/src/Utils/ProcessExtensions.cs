/*
 * Turns a process exit into a Task. The task completes on the Exited event, or at once if the
 * process has already exited, and becomes canceled when the token fires. The token registration is
 * disposed once the task finishes either way.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Velretra.Base.Utils
{
    public static class ProcessExtensions
    {
        public static Task WaitForExitAsync(this Process process, CancellationToken cancellationToken = default)
        {
            var tcs = new TaskCompletionSource<bool>();
            process.EnableRaisingEvents = true;
            process.Exited += (s, e) => tcs.TrySetResult(true);
            // Checking after subscribing covers a process that exited before the handler was
            // attached.
            if (process.HasExited)
            {
                tcs.TrySetResult(true);
            }
            var registration = cancellationToken.Register(() => tcs.TrySetCanceled());
            tcs.Task.ContinueWith(_ => registration.Dispose());
            return tcs.Task;
        }
    }
}
