/*
 * Attaches a UCMA ToneController to the audio/video flow of a call so callers can send DTMF tones
 * and receive them through a supplied handler. The constructor only subscribes to the call's
 * flow-configuration event. The controller is created later, when that event delivers the flow,
 * and the same handler also hooks flow state changes for logging. The controller is null until
 * then, so callers must run WaitUntilUsable before SendTone; it polls until the call is
 * established and the flow is active. The private LogCallAndFlowState overloads log the call state
 * alone, or together with the flow state when a flow is known.
 */
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using System;
using System.Threading;

namespace UcmaClient
{
    /// <summary>
    /// An instance of the ToneController class and its attachment to a flow
    /// obtained from an incoming call.
    /// </summary>
    public class ToneControllerWrapper
    {
        private ToneController _toneController;
        private AudioVideoCall _call;
        private EventHandler<ToneControllerEventArgs> _toneReceivedHandler;
        private ILogger _logger;

        public ToneControllerWrapper(AudioVideoCall call, EventHandler<ToneControllerEventArgs> toneReceivedHandler, ILogger logger)
        {
            _logger = logger;
            _logger.Debug("Creating tone controller object ...");
            _call = call;
            _toneReceivedHandler = toneReceivedHandler;
            // Without this subscription the controller is never created, so WaitUntilUsable can
            // only end by timing out.
            _call.AudioVideoFlowConfigurationRequested += AudioVideoFlowConfigurationRequested;
            _logger.Debug("Tone controller object created.");
        }

        /// <summary>
        /// Polls every 100 ms. A terminated flow is checked before the timeout, so its exception
        /// wins when both hold. With a timeout of 250, the checks fall near 0, 100, 200 and 300 ms,
        /// and the TimeoutException is thrown at the fourth. A timeout of 0 throws on the first
        /// failed check.
        /// </summary>
        public void WaitUntilUsable(int timeoutInMilliseconds)
        {
            LogCallAndFlowState();
            DateTime startTime = DateTime.Now;
            while (!IsUsable)
            {
                if (_toneController != null && _toneController.AudioVideoFlow.State == MediaFlowState.Terminated)
                {
                    throw new InvalidOperationException("Audio video flow has been terminated.");
                }
                if ((DateTime.Now - startTime).TotalMilliseconds >= timeoutInMilliseconds)
                {
                    throw new TimeoutException("Timed out waiting for tone controller to become usable.");
                }
                _logger.DebugFormat("Pausing for {0} milliseconds before retesting whether tone controller is usable.", 100);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Sends a (already known) tone.
        /// </summary>
        /// <param name="tone">Tone to send.</param>
        public void SendTone(ToneId tone)
        {
            _logger.DebugFormat("Sending tone {0} ...", tone);
            // Throws NullReferenceException if no flow has arrived yet, which is why
            // WaitUntilUsable must come first.
            _toneController.Send(tone);
            _logger.Debug("Tone sent.");
        }

        private void Create(AudioVideoFlow flow)
        {
            _logger.Debug("Creating tone controller ...");
            // A second flow-configuration event for the same call ends here and throws inside the
            // event handler, leaving the first controller in place.
            if (_toneController != null)
            {
                throw new InvalidOperationException("Tone controller already exists.");
            }
            _toneController = new ToneController();
            _toneController.AttachFlow(flow);
            // Received tones go straight to the caller's handler; this class keeps no record of
            // them.
            _toneController.ToneReceived += _toneReceivedHandler;
            _logger.Debug("Tone controller created.");
            LogCallAndFlowState();
        }

        private void AudioVideoFlowConfigurationRequested(object sender, AudioVideoFlowConfigurationRequestedEventArgs eventArgs)
        {
            _logger.Debug("Notification received by call - flow is available.");
            AudioVideoFlow flow = eventArgs.Flow;
            LogCallAndFlowState(flow.State);
            // This subscription only feeds logging; usability is read from the flow again on each
            // poll.
            eventArgs.Flow.StateChanged += OnFlowStateChanged;
            Create(flow);
        }

        /// <summary>
        /// Logs the call and flow state whenever the flow state changes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void OnFlowStateChanged(object sender, MediaFlowStateChangedEventArgs eventArgs)
        {
            _logger.Debug("Notification received by flow - flow state changed.");
            AudioVideoFlow flow = sender as AudioVideoFlow;
            LogCallAndFlowState(flow.State);
        }

        /// <summary>
        /// Usable only when the call is Established and the attached flow is Active. A missing
        /// controller, or either state alone, counts as not usable. Each read also logs the states.
        /// </summary>
        private bool IsUsable
        {
            get
            {
                CallState callState = _call.State;
                bool returnValue;
                if (_toneController == null)
                {
                    LogCallAndFlowState(callState);
                    returnValue = false;
                }
                else
                {
                    var flowState = _toneController.AudioVideoFlow.State;
                    LogCallAndFlowState(callState, flowState);
                    returnValue = callState == CallState.Established
                        && flowState == MediaFlowState.Active;
                }
                _logger.Debug(returnValue ? "Tone controller is usable." : "Tone controller is not yet usable.");
                return returnValue;
            }
        }

        private void LogCallAndFlowState(CallState callState, MediaFlowState? flowState = null)
        {
            if (flowState == null)
            {
                _logger.DebugFormat("Call State = {0}.", callState);
            }
            else
            {
                _logger.DebugFormat("Call State = {0}, Flow State = {1}.", callState, flowState.Value);
            }
        }

        private void LogCallAndFlowState(MediaFlowState flowState)
        {
            LogCallAndFlowState(_call.State, flowState);
        }

        /// <summary>
        /// Picks the overload by whether a controller, and with it a flow, exists yet.
        /// </summary>
        private void LogCallAndFlowState()
        {
            if (_toneController == null)
            {
                LogCallAndFlowState(_call.State);
            }
            else
            {
                LogCallAndFlowState(_call.State, _toneController.AudioVideoFlow.State);
            }
        }
    }
}
