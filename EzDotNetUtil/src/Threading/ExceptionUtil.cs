using Castle.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EzDotNetUtil.Threading
{
    /// <summary>
    /// Provides methods for exceptions.
    /// </summary>
    public static class ExceptionUtil
    {
        /// <summary>
        /// Flattens nested AggregateExceptions depth-first in order, so only non-aggregate
        /// exceptions ever reach the list.
        /// </summary>
        private static void AddAggregated(this IList<Exception> exceptions, Exception exception)
        {
            var aggregateException = exception as AggregateException;
            if (aggregateException == null)
            {
                exceptions.Add(exception);
                return;
            }

            // An aggregate with no inner exceptions adds nothing.
            foreach (var innerException in aggregateException.InnerExceptions)
            {
                AddAggregated(exceptions, innerException);
            }
        }

        /// <summary>
        /// Logs an exception, expanding aggregate exceptions into individual log entries of their internal exceptions.
        /// </summary>
        public static void LogAggregated(this Exception exception, ILogger logger)
        {
            var exceptions = new List<Exception>();
            AddAggregated(exceptions, exception);
            // Each leaf is logged as a separate error entry with its own message and stack.
            exceptions.ForEach(ex => logger.Error(ex.Message, ex));
        }

        /// <summary>
        /// Creates a message for an exception, expanding aggregate exceptions into a single message.
        /// </summary>
        public static string GetAggregatedMessage(this Exception exception)
        {
            var exceptions = new List<Exception>();
            AddAggregated(exceptions, exception);
            // Example: leaves with messages "A" and "B" give "A; B"; an empty aggregate gives an
            // empty string.
            return string.Join("; ", exceptions.Select(ex => ex.Message));
        }
    }
}
