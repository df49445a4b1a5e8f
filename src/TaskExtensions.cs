/*
 * Adds a timeout to any task by racing it against a delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BTCOM
{
    public static class TaskExtensions
    {
        /// <summary>
        /// If the delay finishes first, TimeoutException is thrown while task keeps running. If
        /// task finishes first, awaiting it returns its result or rethrows its exception.
        /// </summary>
        public static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
                if (completedTask == task)
                {
                    timeoutCancellationTokenSource.Cancel(); // Cancel the delay task
                    return await task; // Return the result if the task completes in time
                }
                else
                {
                    throw new TimeoutException("The operation has timed out.");
                }
            }
        }
    }
}
