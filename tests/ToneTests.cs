/*
 * These tests check tones on a live audio call. A number sent by the caller arrives at the callee,
 * and WaitUntilReady throws once the call has ended. They also check ReceivedTones buffering with
 * Pound as the finish tone: batches close at Pound, digits form a number, sorting is optional and
 * non-digit keys are skipped. A batch with no digits, a wrong expected number or a missing finish
 * tone all fail.
 */
using System;
using System.Threading.Tasks;
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration.AudioVideo;
using UcmaClient;
using UcmaClient.Tones;
using Xunit;

namespace Tests
{
    public class ToneTests
    {
        [Fact]
        public async Task NumberSentAsTonesArrivesAtTheFarEnd()
        {
            var (_, callee, call) = await RecordingService<AudioVideoCall>.CallListenerAsync();
            var received = (AudioVideoCallWrapper)await Waits.Within(callee.Received.Task);

            ((AudioVideoCallWrapper)call).WaitUntilReady();
            await ((AudioVideoCallWrapper)call).ToneSender.SendNumAsync(307);

            // The callee reads the whole number, waiting up to TIMEOUT milliseconds for the finish
            // tone.
            Assert.Equal(307, await received.ReceivedTones.GetNumAndClearAsync("number", Waits.TIMEOUT));
        }

        [Fact]
        public async Task WaitUntilReadyFailsOnceTheCallHasEnded()
        {
            var (_, _, call) = await RecordingService<AudioVideoCall>.CallListenerAsync();

            await call.TerminateAsync();

            Assert.Throws<InvalidOperationException>(() => ((AudioVideoCallWrapper)call).WaitUntilReady());
        }

        private static ReceivedTones Received(params ToneId[] tones)
        {
            // Pound is passed as the finish tone that closes each batch.
            var receivedTones = new ReceivedTones(ToneId.Pound, NullLogger.Instance);
            foreach (var tone in tones)
            {
                receivedTones.Add(tone);
            }
            return receivedTones;
        }

        [Fact]
        public async Task FinishToneClosesEachBatch()
        {
            var receivedTones = Received(ToneId.Tone1, ToneId.Pound, ToneId.Tone2);

            // Taking the first batch clears the buffer, including Tone2 received after the first
            // Pound, so the second batch holds only Tone3.
            Assert.Equal(new[] { ToneId.Tone1 }, await receivedTones.GetAndClearAsync("first", 0));
            receivedTones.Add(ToneId.Tone3);
            receivedTones.Add(ToneId.Pound);
            Assert.Equal(new[] { ToneId.Tone3 }, await receivedTones.GetAndClearAsync("second", 0));
        }

        [Fact]
        public async Task NumbersAreSortedOnRequestAndSkipOtherKeys()
        {
            // Tones 3, Star, 1, 2 give 312: the Star is skipped and the digits keep their arrival
            // order. With sorting on, 3, 1, 2 gives 123. A timeout of 0 works because the tones
            // are already buffered.
            Assert.Equal(312, await Received(ToneId.Tone3, ToneId.Star, ToneId.Tone1, ToneId.Tone2, ToneId.Pound).GetNumAndClearAsync("unsorted", 0));
            Assert.Equal(123, await Received(ToneId.Tone3, ToneId.Tone1, ToneId.Tone2, ToneId.Pound).GetNumAndClearAsync("sorted", 0, true));
            await Received(ToneId.Tone2, ToneId.Tone1, ToneId.Pound).WaitForNumAndClearAsync(12, "expected", 0);
            // Tone0 counts as a digit, so 1 then 0 gives 10.
            await Received(ToneId.Tone1, ToneId.Tone0, ToneId.Pound).WaitForNumAndClearAsync(10, "with a zero", 0);
        }

        [Fact]
        public async Task MissingWrongOrLateNumbersFail()
        {
            // The tasks are started first and awaited in the asserts. A batch holding only Star
            // has no digits, Tone4 does not match the expected 5, and without a Pound the 50 ms
            // wait times out.
            var noDigits = Received(ToneId.Star, ToneId.Pound).GetNumAndClearAsync("no digits", 0);
            var wrong = Received(ToneId.Tone4, ToneId.Pound).WaitForNumAndClearAsync(5, "wrong", 0);
            var late = Received(ToneId.Tone4).GetAndClearAsync("late", 50);

            await Assert.ThrowsAsync<InvalidOperationException>(() => noDigits);
            Assert.Equal("Incorrect tone signal for 'wrong'.", (await Assert.ThrowsAsync<Exception>(() => wrong)).Message);
            await Assert.ThrowsAsync<TimeoutException>(() => late);
        }
    }
}
