using System;
using System.Threading;
using System.Threading.Tasks;

namespace EzDotNetUtil.Threading
{
    /// <summary>
    /// Provides methods to handle timeouts.
    /// </summary>
    public static class TimeoutUtil
    {
        /// <summary>
        /// Waits for a <see cref="Task"/> to complete with a timeout.
        /// </summary>
        /// <param name="operationDescription">Description of the operation that the task is performing.</param>
        /// <param name="timeoutInMilliseconds">Timeout (in milliseconds).</param>
        /// <exception cref="TimeoutException">Raised if the task didn't complete by the timeout.</exception>
        public static void WaitWithExceptionOnTimeout(this Task task, string operationDescription, int timeoutInMilliseconds)
        {
            // A faulted task makes Wait throw an AggregateException, which propagates unchanged;
            // only a wait that runs out of time turns into TimeoutException. A timeout of -1 waits
            // indefinitely.
            if (!task.Wait(timeoutInMilliseconds))
            {
                // The task keeps running after the timeout; this only stops the wait.
                throw new TimeoutException(string.Format("Operation '{0}' has timed out.", operationDescription));
            }
        }

        /// <summary>
        /// Waits for a <see cref="Task"/> to complete with a timeout.
        /// </summary>
        /// <param name="operationDescription">Description of the operation that the task is performing.</param>
        /// <param name="timeoutInMilliseconds">Timeout (in milliseconds).</param>
        /// <exception cref="TimeoutException">Raised if the task didn't complete by the timeout.</exception>
        public static RESULT GetResultWithExceptionOnTimeout<RESULT>(this Task<RESULT> task, string operationDescription, int timeoutInMilliseconds)
        {
            task.WaitWithExceptionOnTimeout(operationDescription, timeoutInMilliseconds);
            // Result is read only after the task completes, so it does not block again; a faulted
            // task already threw during the wait.
            return task.Result;
        }

        /// <summary>
        /// Waits one with a timeout, raising an exception if the operation doesn't complete by the timeout.
        /// </summary>
        /// <param name="operationDescription">Description of the operation that is being waited for.</param>
        /// <param name="timeoutInMilliseconds">Timeout (in milliseconds).</param>
        /// <exception cref="TimeoutException">Raised if the event wasn't signaled by the timeout.</exception>
        public static void WaitOneWithExceptionOnTimeout(this ManualResetEvent manualResetEvent, string operationDescription, int timeoutInMilliseconds)
        {
            // Returns as soon as the event is signaled; the event's state is left unchanged, so it
            // stays signaled for later waiters.
            if (!manualResetEvent.WaitOne(timeoutInMilliseconds))
            {
                throw new TimeoutException(string.Format("Operation '{0}' has timed out.", operationDescription));
            }
        }
    }
}
