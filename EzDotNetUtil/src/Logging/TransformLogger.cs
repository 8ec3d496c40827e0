/*
 * Forwards every logging call to a wrapped ILogger after passing the message or format string
 * through a caller-supplied function. Plain messages are transformed at once. Factory messages are
 * transformed lazily inside a new factory. Format calls transform the format string before any
 * arguments are substituted. Level checks and child-logger creation go straight to the inner
 * logger without the transform.
 */
using System;
using Castle.Core.Logging;

namespace EzDotNetUtil.Logging
{
    /// <summary>
    /// An <see cref="ILogger"/> that transforms the message via a function.
    /// </summary>
    public class TransformLogger : ILogger
    {
        /// <summary>
        /// Receives every call. Nothing checks it for null, so a null logger fails on the first use
        /// rather than at construction.
        /// </summary>
        private ILogger _logger;
        /// <summary>
        /// Called with the raw message or format string and no guard before it, so it must cope
        /// with whatever text callers pass, including null.
        /// </summary>
        private Func<string, string> _messageTransform;

        /// <summary>
        /// Both references are stored as given and shared by every method that follows.
        /// </summary>
        public TransformLogger(ILogger logger, Func<string, string> messageTransform)
        {
            _logger = logger;
            _messageTransform = messageTransform;
        }

        /// <summary>
        /// The child comes straight from the inner logger, so messages logged through it skip the
        /// transform entirely.
        /// </summary>
        public ILogger CreateChildLogger(string loggerName)
        {
            return _logger.CreateChildLogger(loggerName);
        }

        /// <summary>
        /// Only the text is transformed; the exception is passed through unchanged.
        /// </summary>
        public void Debug(string message, Exception exception)
        {
            _logger.Debug(_messageTransform(message), exception);
        }

        /// <summary>
        /// The transform runs inside the replacement factory, so it runs only when the inner logger
        /// calls the factory, and again on each such call.
        /// </summary>
        public void Debug(Func<string> messageFactory)
        {
            _logger.Debug(() => _messageTransform(messageFactory()));
        }

        /// <summary>
        /// The transform runs before the inner logger is reached, so it runs even when debug output
        /// is disabled, unlike the factory overload.
        /// </summary>
        public void Debug(string message)
        {
            _logger.Debug(_messageTransform(message));
        }

        /// <summary>
        /// The format string, not the finished text, is transformed. With a "[42] " prefix, "Got
        /// {0}" becomes "[42] Got {0}" before the inner logger fills in args. The transform's
        /// output must therefore stay a valid format string, with its placeholders and braces
        /// intact.
        /// </summary>
        public void DebugFormat(Exception exception, IFormatProvider formatProvider, string format, params object[] args)
        {
            _logger.DebugFormat(exception, formatProvider, _messageTransform(format), args);
        }

        public void DebugFormat(IFormatProvider formatProvider, string format, params object[] args)
        {
            _logger.DebugFormat(formatProvider, _messageTransform(format), args);
        }

        public void DebugFormat(Exception exception, string format, params object[] args)
        {
            _logger.DebugFormat(exception, _messageTransform(format), args);
        }

        /// <summary>
        /// Same ordering as the other format overloads: transform first, then the args are applied
        /// by the inner logger.
        /// </summary>
        public void DebugFormat(string format, params object[] args)
        {
            _logger.DebugFormat(_messageTransform(format), args);
        }

        /// <summary>
        /// Error follows the same pattern as Debug, with the exception forwarded untouched.
        /// </summary>
        public void Error(string message, Exception exception)
        {
            _logger.Error(_messageTransform(message), exception);
        }

        public void Error(Func<string> messageFactory)
        {
            // Deferred like the other factory overloads; the original factory is called only from
            // inside the new one.
            _logger.Error(() => _messageTransform(messageFactory()));
        }

        public void Error(string message)
        {
            _logger.Error(_messageTransform(message));
        }

        public void ErrorFormat(Exception exception, IFormatProvider formatProvider, string format, params object[] args)
        {
            _logger.ErrorFormat(exception, formatProvider, _messageTransform(format), args);
        }

        public void ErrorFormat(IFormatProvider formatProvider, string format, params object[] args)
        {
            _logger.ErrorFormat(formatProvider, _messageTransform(format), args);
        }

        public void ErrorFormat(Exception exception, string format, params object[] args)
        {
            _logger.ErrorFormat(exception, _messageTransform(format), args);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            // Placeholders in the format string survive the transform only if the transform leaves
            // them alone.
            _logger.ErrorFormat(_messageTransform(format), args);
        }

        public void Fatal(string message, Exception exception)
        {
            _logger.Fatal(_messageTransform(message), exception);
        }

        public void Fatal(Func<string> messageFactory)
        {
            // A fatal entry built by a factory is transformed only if the inner logger invokes
            // that factory.
            _logger.Fatal(() => _messageTransform(messageFactory()));
        }

        public void Fatal(string message)
        {
            _logger.Fatal(_messageTransform(message));
        }

        public void FatalFormat(Exception exception, IFormatProvider formatProvider, string format, params object[] args)
        {
            _logger.FatalFormat(exception, formatProvider, _messageTransform(format), args);
        }

        public void FatalFormat(IFormatProvider formatProvider, string format, params object[] args)
        {
            _logger.FatalFormat(formatProvider, _messageTransform(format), args);
        }

        public void FatalFormat(Exception exception, string format, params object[] args)
        {
            _logger.FatalFormat(exception, _messageTransform(format), args);
        }

        public void FatalFormat(string format, params object[] args)
        {
            _logger.FatalFormat(_messageTransform(format), args);
        }

        public void Info(string message, Exception exception)
        {
            _logger.Info(_messageTransform(message), exception);
        }

        /// <summary>
        /// The info levels repeat the debug pattern: eager text, lazy factory, transformed format
        /// strings.
        /// </summary>
        public void Info(Func<string> messageFactory)
        {
            _logger.Info(() => _messageTransform(messageFactory()));
        }

        public void Info(string message)
        {
            _logger.Info(_messageTransform(message));
        }

        public void InfoFormat(Exception exception, IFormatProvider formatProvider, string format, params object[] args)
        {
            _logger.InfoFormat(exception, formatProvider, _messageTransform(format), args);
        }

        public void InfoFormat(IFormatProvider formatProvider, string format, params object[] args)
        {
            _logger.InfoFormat(formatProvider, _messageTransform(format), args);
        }

        public void InfoFormat(Exception exception, string format, params object[] args)
        {
            _logger.InfoFormat(exception, _messageTransform(format), args);
        }

        public void InfoFormat(string format, params object[] args)
        {
            _logger.InfoFormat(_messageTransform(format), args);
        }

        /// <summary>
        /// Level checks are delegated as-is. The transform never affects whether a level is
        /// enabled, so callers can still skip costly message building.
        /// </summary>
        public bool IsDebugEnabled
        {
            get
            {
                return _logger.IsDebugEnabled;
            }
        }

        public bool IsErrorEnabled
        {
            get
            {
                return _logger.IsErrorEnabled;
            }
        }

        public bool IsFatalEnabled
        {
            get { return _logger.IsFatalEnabled; }
        }

        public bool IsInfoEnabled
        {
            get
            {
                return _logger.IsInfoEnabled;
            }
        }

        public bool IsWarnEnabled
        {
            get
            {
                return _logger.IsWarnEnabled;
            }
        }

        public bool IsTraceEnabled
        {
            get
            {
                return _logger.IsTraceEnabled;
            }
        }

        /// <summary>
        /// Trace has the same three forms as every other level, each transforming only the text.
        /// </summary>
        public void Trace(string message, Exception exception)
        {
            _logger.Trace(_messageTransform(message), exception);
        }

        public void Trace(Func<string> messageFactory)
        {
            // The trace factory is wrapped, not called here, keeping the inner logger in control
            // of evaluation.
            _logger.Trace(() => _messageTransform(messageFactory()));
        }

        public void Trace(string message)
        {
            _logger.Trace(_messageTransform(message));
        }

        public void TraceFormat(Exception exception, IFormatProvider formatProvider, string format, params object[] args)
        {
            _logger.TraceFormat(exception, formatProvider, _messageTransform(format), args);
        }

        public void TraceFormat(IFormatProvider formatProvider, string format, params object[] args)
        {
            _logger.TraceFormat(formatProvider, _messageTransform(format), args);
        }

        public void TraceFormat(Exception exception, string format, params object[] args)
        {
            _logger.TraceFormat(exception, _messageTransform(format), args);
        }

        public void TraceFormat(string format, params object[] args)
        {
            // The args array is forwarded unchanged; only the format string passes through the
            // transform.
            _logger.TraceFormat(_messageTransform(format), args);
        }

        public void Warn(string message, Exception exception)
        {
            _logger.Warn(_messageTransform(message), exception);
        }

        public void Warn(Func<string> messageFactory)
        {
            // The warn factory is wrapped the same way, so an inner logger that skips disabled
            // levels never runs the transform.
            _logger.Warn(() => _messageTransform(messageFactory()));
        }

        public void Warn(string message)
        {
            _logger.Warn(_messageTransform(message));
        }

        public void WarnFormat(Exception exception, IFormatProvider formatProvider, string format, params object[] args)
        {
            _logger.WarnFormat(exception, formatProvider, _messageTransform(format), args);
        }

        public void WarnFormat(IFormatProvider formatProvider, string format, params object[] args)
        {
            _logger.WarnFormat(formatProvider, _messageTransform(format), args);
        }

        public void WarnFormat(Exception exception, string format, params object[] args)
        {
            _logger.WarnFormat(exception, _messageTransform(format), args);
        }

        public void WarnFormat(string format, params object[] args)
        {
            // The last format overload also transforms only the format string, keeping every level
            // consistent.
            _logger.WarnFormat(_messageTransform(format), args);
        }
    }
}
