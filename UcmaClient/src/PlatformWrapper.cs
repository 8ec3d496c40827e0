/*
 * Wraps a UCMA CollaborationPlatform, built for a client application over TLS, and turns its
 * Begin/End startup and shutdown calls into tasks. The platform is created once by a static helper
 * during the base-constructor call and handed to the base wrapper. The async methods reach it from
 * there as WrappedObject, and each method logs before and after the underlying call.
 */
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using System.Threading.Tasks;

namespace UcmaClient
{
    /// <summary>
    /// An instance of the CollaborationPlatform class (contained in wrapped object field) and its startup ...
    /// and shutdown methods (contained in wrapped object field).
    /// </summary>
    public class PlatformWrapper : ObjectWrapper<CollaborationPlatform>
    {
        private ILogger _logger;

        public PlatformWrapper(string applicationName, ILogger logger) : base(CreateWrappedObject(applicationName))
        {
            _logger = logger;
            _logger.Debug("Creating platform object ...");
            _logger.Debug("Platform object created.");
        }

        /// <summary>
        /// Startup.
        /// </summary>
        public Task StartupAsync()
        {
            // FromAsync calls the first lambda at once to begin startup and runs the second when
            // the operation completes. EndStartup rethrows any startup failure, which faults the
            // returned task, so the completion log line is written only on success.
            return Task.Factory.FromAsync(
                (callback, state) =>
                {
                    _logger.Debug("Starting platform ...");
                    return WrappedObject.BeginStartup(callback, state);
                },
                asyncResult =>
                {
                    WrappedObject.EndStartup(asyncResult);
                    _logger.Debug("Platform started.");
                },
                WrappedObject
            );
        }

        /// <summary>
        /// Shutdown.
        /// </summary>
        public Task ShutdownAsync()
        {
            // Same Begin/End pattern as StartupAsync; a failed shutdown surfaces as a faulted
            // task.
            return Task.Factory.FromAsync(
                (callback, state) =>
                {
                    _logger.Debug("Shutting down platform ...");
                    return WrappedObject.BeginShutdown(callback, state);
                },
                asyncResult =>
                {
                    WrappedObject.EndShutdown(asyncResult);
                    _logger.Debug("Platform shut down.");
                },
                WrappedObject
            );
        }

        /// <summary>
        /// Static because it is evaluated as the base-constructor argument, before the instance or
        /// its logger exists.
        /// </summary>
        private static CollaborationPlatform CreateWrappedObject(string applicationName)
        {
            ClientPlatformSettings platformSettings = new ClientPlatformSettings(
                applicationName,
                SipTransportType.Tls
                );
            return new CollaborationPlatform(platformSettings);
        }
    }
}
