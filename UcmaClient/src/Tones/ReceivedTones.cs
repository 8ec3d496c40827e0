/*
 * Collects tones as they arrive until a designated finish tone comes in, then hands them out one
 * batch at a time. Add stores each non-finish tone under a lock, while the finish tone is not
 * stored but sets a manual-reset event. GetAndClearAsync waits for that event on a pool thread,
 * copies and clears the list, and resets the event so the next batch must end with a new finish
 * tone. The numeric helpers then turn a batch into an integer, keeping only digit tones and
 * optionally sorting them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Castle.Core.Logging;
using EzDotNetUtil.Threading;
using Microsoft.Rtc.Collaboration.AudioVideo;

namespace UcmaClient.Tones {
    public class ReceivedTones : IReceivedTones, IDisposable {
        private readonly ToneId _finishTone;
        private readonly ILogger _logger;
        private readonly List<ToneId> _tones = new List<ToneId>();

        /// <summary>
        /// Holds the finished state itself through the Finished property, so it can be polled
        /// without taking _syncObj.
        /// </summary>
        private readonly ManualResetEvent _finishedEvent = new ManualResetEvent(false);
        private readonly object _syncObj = new object();

        public ReceivedTones(ToneId finishTone, ILogger logger) {
            _finishTone = finishTone;
            _logger = logger;
        }

        ~ReceivedTones() {
            // Passes false, so the finalizer path touches no managed objects.
            Dispose(false);
        }

        public void Dispose() => Dispose(true);
        
        /// <summary>
        /// Only an explicit Dispose suppresses finalization and releases the event.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                GC.SuppressFinalize(this);
                _finishedEvent.Dispose();
            }
        }

        public void Add(ToneId tone) {
            lock (_syncObj) {
                // Once the finish tone is in, later tones are dropped until a GetAndClearAsync
                // call resets the batch.
                if (Finished) {
                    _logger.DebugFormat("Tone {0} ignored because finish tone {1} had already been received.", tone, _finishTone);
                    return;
                }

                if (tone == _finishTone) {
                    Finished = true;
                } else {
                    _tones.Add(tone);
                } // if
            }
        }

        public Task<IEnumerable<ToneId>> GetAndClearAsync(string description, int timeoutInMilliseconds) {
            _logger.Debug("Getting tones ...");
            return Task.Run<IEnumerable<ToneId>>(() => {
                // Checked without the lock, so an already finished batch is returned without
                // waiting.
                if (!Finished) {
                    _logger.Debug("Waiting for finish tone ...");
                    _finishedEvent.WaitOneWithExceptionOnTimeout($"waiting for tones for {description}", timeoutInMilliseconds);
                    _logger.DebugFormat("Finish tone {0} received.", _finishTone);
                } // if

                List<ToneId> ret = new List<ToneId>();

                lock (_syncObj) {
                    ret.AddRange(_tones);

                    _logger.Debug("Tones got.");

                    _logger.Debug("Clearing tones ...");
                    _tones.Clear();
                    _logger.Debug("Tones cleared.");

                    // Reset inside the same lock as the clear, so a tone added concurrently either
                    // lands in this batch or starts the next one.
                    Finished = false;
                }

                _logger.Debug("Got tones and then cleared them.");
                
                return ret;
            });
        }

        public async Task<int> GetNumAndClearAsync(string description, int timeoutInMilliseconds, bool sort = false) {
            _logger.DebugFormat("Getting {0}number from tones ...", sort ? "sorted " : "");
            IEnumerable<ToneId> tones = await GetAndClearAsync(description, timeoutInMilliseconds);
            if (sort) {
                tones = GetSorted(tones);
            }
            // Digit tones are joined left to right, e.g. tones 4 then 2 give "42".
            string numStr = tones
                .Aggregate("", AppendToString);
            // An empty batch gives "", and too many digits overflow int; both fail TryParse and
            // throw here.
            if (!int.TryParse(numStr, out int ret)) {
                throw new InvalidOperationException($"Cannot convert tones string '{numStr}' to a number.");
            }
            _logger.DebugFormat("Got number {0} from tones.", ret);
            return ret;
        }

        public async Task WaitForNumAndClearAsync(int num, string description, int timeoutInMilliseconds) {
            _logger.DebugFormat("Receiving tone signal for '{0}' ...", description);
            // Sorted, so the press order does not matter: 3,1,2 becomes "123" and matches 123. The
            // expected number's digits are sorted the same way, so 1,0 matches 10.
            int input = await GetNumAndClearAsync(description, timeoutInMilliseconds, true);
            if (input != int.Parse(string.Concat(num.ToString().OrderBy(digit => digit)))) {
                throw new Exception($"Incorrect tone signal for '{description}'.");
            }
            _logger.DebugFormat("Tone signal for '{0}' received.", description);
        }
        
        private bool Finished {
            // A zero timeout makes WaitOne a non-blocking poll of the event's state.
            get => _finishedEvent.WaitOne(0);
            set {
                if (value) {
                    _finishedEvent.Set();
                } else {
                    _finishedEvent.Reset();
                } // if
            }
        }

        private static bool IsNumericKeypress(ToneId tone) {
            int toneInt = (int) tone;
            // Only underlying values 0 through 9 count as digits.
            return toneInt >= 0 && toneInt <= 9;
        }

        private static IEnumerable<ToneId> GetSorted(IEnumerable<ToneId> input) {
            List<ToneId> tonesList = input.ToList();
            // Sorts by the enum's underlying value, so digit tones end up in ascending order.
            tonesList.Sort();
            return tonesList;
        }

        private string AppendToString(string str, ToneId tone) {
            if (!IsNumericKeypress(tone)) {
                _logger.DebugFormat("Non-numeric tone {0} ignored.", tone);
                return str;
            }

            // Appends the tone's integer value as text, not its enum name.
            return str + (int) tone;
        }
    }
}
