using System;
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using UcmaClient.Tones;

namespace UcmaClient
{

    /*!
     * \brief   A wrapper around audio, DTMF, video, and app-sharing calls.
     */
    public class AudioVideoCallWrapper : CallWrapper, IDisposable
    {
        private const ToneId FINISH_TONE = ToneId.Pound;

        // We need to do this to give UCMA some time to set up some of the media
        // components like the ToneController. If we try to send a tone right
        // away without waiting, UCMA will throw an OperationTimedOut exception.
        private const int WAIT_FOR_TONE_CONTROLLER_TIMEOUT = 30000;

        private ToneControllerWrapper _toneController;
        private ReceivedTones _receivedTones;

        //! The actual call object we're wrapping, casted down to AudioVideoCall.
        protected AudioVideoCall AudioVideoCall
        {
            get { return (AudioVideoCall) WrappedObject; }
        }

        //! Use ToneSender to send DTMF tones to the conversation.
        public ToneSender ToneSender { get; private set; }

        //! Received tones can be scanned for using this class.
        public IReceivedTones ReceivedTones
        {
            get { return _receivedTones; }
        }

        //! Constructor.
        public AudioVideoCallWrapper(AudioVideoCall call, ILogger logger) : base(call, logger)
        {
            // Created first because ToneSender needs it.
            _toneController = new ToneControllerWrapper(this.AudioVideoCall, OnToneReceived, Logger);
            AudioVideoCall.MediaTroubleshootingDataReported += OnMediaTroubleshootingDataReported;

            // The sender and the receiver share FINISH_TONE, so both sides treat the same tone as
            // the end of a sequence.
            this.ToneSender = new ToneSender(_toneController, FINISH_TONE, Logger);
            _receivedTones = new ReceivedTones(FINISH_TONE, Logger);
        }

        //! A convenience constructor that creates the AudioVideoCall for you.
        public AudioVideoCallWrapper(ConversationWrapper conversation, ILogger logger) :
            this(new AudioVideoCall(conversation.WrappedObject), logger)
        {
        }

        //! Deallocator.
        ~AudioVideoCallWrapper()
        {
            // Passing false skips managed cleanup, because other objects may already be collected
            // during finalization.
            Dispose(false);
        }

        //! Need this to implement IDisposable.
        public void Dispose()
        {
            Dispose(true);
        }

        //! Deallocator.
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this); // Tell the garbage collector to skip finalization since we already did it manually.

                // Only reached from Dispose(), so the finalizer path never touches the tone
                // collection, which may already have been finalized.
                _receivedTones.Dispose();
            }
        }

        /*!
         * \brief   Wait until this call is ready for a Lync user to send and
         *          receive media (such as audio).
         *
         * Blocking!
         */
        public void WaitUntilReady()
        {
            // Blocks the calling thread until the tone controller is usable or the timeout runs
            // out.
            _toneController.WaitUntilUsable(WAIT_FOR_TONE_CONTROLLER_TIMEOUT);
        }

        //! Handler for when UCMA informs us that we received a DTMF tone.
        private void OnToneReceived(object sender, ToneControllerEventArgs eventArgs)
        {
            // The cast is numeric, so each ToneId value must equal the matching UCMA tone number,
            // or received tones are recorded as the wrong key.
            var toneId = (ToneId) eventArgs.Tone;
            Logger.DebugFormat("Tone {0} has been received.", toneId);
            _receivedTones.Add(toneId);
        }

        //! Handler for when UCMA has new diagnostic information to pass along to us.
        private void OnMediaTroubleshootingDataReported(object sender, MediaTroubleshootingDataReportedEventArgs eventArgs)
        {
        }

    }

}
