/*
 * Wraps a UCMA WMA file source so it can be built from a file name and prepared through a Task.
 * PrepareSourceAsync hands the Begin/End pair to Task.Factory.FromAsync, opening the source
 * unbuffered and logging before and after.
 */
using System.Threading.Tasks;
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration.AudioVideo;

namespace UcmaClient.Audio
{
    public class WmaFileSourceWrapper : ObjectWrapper<WmaFileSource>
    {
        private readonly ILogger _logger;

        public WmaFileSourceWrapper(WmaFileSource fileSource, ILogger logger)
            : base(fileSource)
        {
            _logger = logger;

            _logger.Debug("Creating WMA file source object...");
            _logger.Debug("WMA file source object created.");
        }

        public WmaFileSourceWrapper(string fileName, ILogger logger)
            : this(new WmaFileSource(fileName), logger)
        {
        }

        public Task PrepareSourceAsync()
        {
            // The begin lambda runs at once; the end lambda runs on completion, so an exception
            // from EndPrepareSource faults the returned task.
            return Task.Factory.FromAsync(
                (callback, state) =>
                {
                    _logger.Debug("Preparing source ...");
                    return WrappedObject.BeginPrepareSource(MediaSourceOpenMode.Unbuffered, callback, state);
                },
                asyncResult =>
                {
                    WrappedObject.EndPrepareSource(asyncResult);
                    _logger.Debug("Source prepared.");
                },
                WrappedObject);
        }
    }
}
