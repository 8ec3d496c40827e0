using System;
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using UcmaClient;
using UcmaClient.Audio;
using CallAudioTest.Config;

namespace CallAudioTest
{
    /// <summary>
    /// Answers each incoming audio call and plays the configured WMA file to the caller through one
    /// Player that all calls share.
    /// </summary>
    public class CallAudioTestLyncClientService : LyncClientService<AudioVideoCall>
    {
        AudioSettings _audioSettings;
        Player _player = new Player();

        public CallAudioTestLyncClientService(
            AudioSettings audioSettings,
            ILogger logger) : base("CallAudioTest", logger, null)
        {
            _audioSettings = audioSettings;
        }

        /// <summary>
        /// The handler has to be attached before the call is accepted, or the flow configuration
        /// event could fire before anyone is listening for it.
        /// </summary>
        protected override void BeforeCallAccept(CallWrapper call)
        {
            // Register for notification for when flow is available.
            ((AudioVideoCall)call.WrappedObject).AudioVideoFlowConfigurationRequested += AudioVideoFlowConfigurationRequested;
        }

        void AudioVideoFlowConfigurationRequested(
            object sender,
            AudioVideoFlowConfigurationRequestedEventArgs eventArgs)
        {
            Logger.Debug("Notification received by call - flow is available.");

            // Attach flow to player.
            _player.AttachFlow(eventArgs.Flow);
        }

        /// <summary>
        /// This is async void, so an exception from preparing the source is not seen by the caller.
        /// Each call adds a StateChanged handler to the shared player until its playback completes.
        /// </summary>
        protected async override void ReceiveCall(CallWrapper call, CallMessageData callInfo)
        {
            string fileName = _audioSettings.WmaFileName;
            Logger.DebugFormat("Starting player to play from file source '{0}' ...", fileName);

            var audioSource = new WmaFileSourceWrapper(fileName, Logger);
            await audioSource.PrepareSourceAsync();
            _player.SetMode(PlayerMode.Automatic);
            _player.SetSource(audioSource.WrappedObject);
            // The lambda captures this call, so the matching handler is the one that ends it when
            // playback completes; it then removes itself and closes this call's source.
            EventHandler<PlayerStateChangedEventArgs> onStateChanged = null;
            onStateChanged = (sender, eventArgs) =>
            {
                if (eventArgs.TransitionReason == PlayerStateTransitionReason.PlayCompleted)
                {
                    _player.StateChanged -= onStateChanged;
                    audioSource.WrappedObject.Close();
                }
                OnPlayerStateChanged(call, eventArgs.TransitionReason);
            };
            _player.StateChanged += onStateChanged;
            _player.Start();

            Logger.Debug("Player started.");
        }

        // If playback has completed, clean up call by terminating call and conversation.
        async void OnPlayerStateChanged(CallWrapper call, PlayerStateTransitionReason reason)
        {
            // Other transitions, such as start or pause, are ignored. Only a finished playback
            // tears the call down.
            if (reason == PlayerStateTransitionReason.PlayCompleted)
            {
                // The call ends first and the conversation after it, once the call termination has
                // finished.
                await call.TerminateAsync();
                await call.Conversation.TerminateAsync();
            }
        }
    }
}
