/*
 * Sends DTMF tones through a ToneControllerWrapper, either one at a time or as the decimal digits
 * of a number followed by a finish tone fixed at construction.
 */
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration.AudioVideo;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace UcmaClient.Tones
{
    public class ToneSender
    {
        private ToneControllerWrapper _toneController;
        private readonly ToneId _finishTone;
        private ILogger _logger;

        public ToneSender(ToneControllerWrapper toneController, ToneId finishTone, ILogger logger)
        {
            _toneController = toneController;
            _finishTone = finishTone;
            _logger = logger;
        }

        public void Send(ToneId tone)
        {
            _toneController.SendTone(tone);
        }

        /// <summary>
        /// Sends num as tones then finishes.
        /// </summary>
        /// <param name="num">Number to send.</param>
        public Task SendNumAsync(int num)
        {
            _logger.DebugFormat("Sending number {0} as tones terminated by {1} ...", num, _finishTone);
            // Runs on the thread pool and sends one tone at a time in digit order, so 305 goes out
            // as tones 3, 0, 5 and then the finish tone. Each digit is cast straight to ToneId, so
            // digit values must equal their tone values. For a negative number, int.Parse throws
            // on '-' and the task faults.
            return Task.Run(() =>
            {
                string numAsString = num.ToString();
                foreach (char c in numAsString)
                {
                    int i = int.Parse(c.ToString());
                    Send((ToneId)i);
                }
                Send(_finishTone);
                _logger.Debug("Number sent.");
            });
        }
    }
}
