// Stand-in for Microsoft's UCMA 4.0 SDK (see README.md): turns the stand-in's tasks into the
// SDK's Begin/End pairs.
using System;
using System.Threading.Tasks;

namespace Microsoft.Rtc.Collaboration
{
    internal static class AsyncPair
    {
        /// <summary>
        /// The returned result completes when the work ends, and only then is the callback called.
        /// </summary>
        internal static IAsyncResult Begin<T>(Task<T> work, AsyncCallback callback, object state)
        {
            var result = new TaskCompletionSource<T>(state);
            work.ContinueWith(done =>
            {
                if (done.IsFaulted)
                {
                    result.SetException(done.Exception.InnerExceptions);
                }
                else
                {
                    result.SetResult(done.Result);
                }
                callback?.Invoke(result.Task);
            }, TaskScheduler.Default);
            return result.Task;
        }

        internal static IAsyncResult Begin(Task work, AsyncCallback callback, object state)
        {
            return Begin(WithoutResult(work), callback, state);
        }

        /// <summary>
        /// Returns the work's result or throws its failure.
        /// </summary>
        internal static T End<T>(IAsyncResult result)
        {
            return ((Task<T>)result).GetAwaiter().GetResult();
        }

        internal static void End(IAsyncResult result)
        {
            ((Task)result).GetAwaiter().GetResult();
        }

        private static async Task<bool> WithoutResult(Task work)
        {
            await work;
            return true;
        }
    }
}
