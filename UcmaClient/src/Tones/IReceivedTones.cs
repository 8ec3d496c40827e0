using Microsoft.Rtc.Collaboration.AudioVideo;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UcmaClient.Tones
{
    /// <summary>
    /// Collects tones received from the far end. Each read clears what it returns, so tones are
    /// consumed only once.
    /// </summary>
    public interface IReceivedTones
    {
        /// <summary>
        /// Gets and then clears already received tones.
        /// </summary>
        /// <param name="timeoutInMilliseconds">Timeout if not received in this number of milliseconds.</param>
        /// <param name="description">Description of event for logging purposes.</param>
        /// <returns>A list of tones.</returns>
        Task<IEnumerable<ToneId>> GetAndClearAsync(string description, int timeoutInMilliseconds);

        /// <summary>
        /// Gets and then clears already received tones and returns these numbers numbers as a single integer.
        /// </summary>
        /// <param name="timeoutInMilliseconds">Timeout if not received in this number of milliseconds.</param>
        /// <param name="description">Description of event for logging purposes.</param>
        /// <param name="sort">Whether to sort the tone numbers after return.</param>
        /// <returns>Tone number digits that have already arrived.</returns>
        Task<int> GetNumAndClearAsync(string description, int timeoutInMilliseconds, bool sort = false);

        /// <summary>
        /// Waits until the specified number of tones has been received and then clears all tones.
        /// </summary>
        /// <param name="num">The tones are considered a number and the number is not returned until it has this number
        /// of tone number digits.</param>
        /// <param name="timeoutInMilliseconds">Timeout if not received in this number of milliseconds.</param>
        /// <param name="description">Description of event for logging purposes.</param>
        Task WaitForNumAndClearAsync(int num, string description, int timeoutInMilliseconds);
    }
}
