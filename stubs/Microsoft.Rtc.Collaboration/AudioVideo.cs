// Stand-in for Microsoft's UCMA 4.0 SDK (see README.md): audio calls, their media flows and
// keypad tones. No sound is carried: a tone travels as a message through the server stand-in,
// and so does a far end's request to transfer a call (a TRANSFER line naming the target).
using System;
using System.Collections.Generic;

namespace Microsoft.Rtc.Collaboration.AudioVideo
{
    public enum MediaFlowState
    {
        Idle,
        Active,
        Terminated
    }

    /// <summary>
    /// The digits are the values 0 to 9.
    /// </summary>
    public enum ToneId
    {
        Tone0,
        Tone1,
        Tone2,
        Tone3,
        Tone4,
        Tone5,
        Tone6,
        Tone7,
        Tone8,
        Tone9,
        Star,
        Pound,
        A,
        B,
        C,
        D
    }

    public class MediaFlowStateChangedEventArgs : EventArgs
    {
    }

    public class AudioVideoFlowConfigurationRequestedEventArgs : EventArgs
    {
        internal AudioVideoFlowConfigurationRequestedEventArgs(AudioVideoFlow flow)
        {
            Flow = flow;
        }

        public AudioVideoFlow Flow { get; private set; }
    }

    public class MediaTroubleshootingDataReportedEventArgs : EventArgs
    {
    }

    public class ToneControllerEventArgs : EventArgs
    {
        internal ToneControllerEventArgs(int tone)
        {
            Tone = tone;
        }

        public int Tone { get; private set; }
    }

    public class AudioVideoCall : Call
    {
        public AudioVideoCall(Conversation conversation) : base(conversation)
        {
        }

        public event EventHandler<AudioVideoFlowConfigurationRequestedEventArgs> AudioVideoFlowConfigurationRequested;

        /// <summary>
        /// The stand-in has no media diagnostics, so it never raises this.
        /// </summary>
        public event EventHandler<MediaTroubleshootingDataReportedEventArgs> MediaTroubleshootingDataReported
        {
            add { }
            remove { }
        }

        public event EventHandler<AudioVideoCallTransferReceivedEventArgs> TransferReceived;

        internal AudioVideoFlow Flow { get; private set; }

        /// <summary>
        /// Each side gets a new flow before the call turns Established, and the flow turns Active
        /// after.
        /// </summary>
        internal override void Connect(CallStateTransitionReason reason)
        {
            if (State != CallState.Incoming && State != CallState.Establishing)
            {
                return;
            }
            Flow = new AudioVideoFlow(this);
            AudioVideoFlowConfigurationRequested?.Invoke(this, new AudioVideoFlowConfigurationRequestedEventArgs(Flow));
            base.Connect(reason);
            Flow.SetState(MediaFlowState.Active);
        }

        internal override void Close(CallStateTransitionReason reason)
        {
            base.Close(reason);
            Flow?.SetState(MediaFlowState.Terminated);
        }

        internal void ReceiveTone(int tone)
        {
            Flow?.ReceiveTone(tone);
        }

        /// <summary>
        /// The far end asks for this call to be transferred to the target.
        /// </summary>
        internal void ReceiveTransfer(string transferTarget)
        {
            TransferReceived?.Invoke(this, new AudioVideoCallTransferReceivedEventArgs(Conversation, transferTarget));
        }
    }

    public class AudioVideoFlow
    {
        private readonly List<ToneController> _toneControllers = new List<ToneController>();

        internal AudioVideoFlow(AudioVideoCall call)
        {
            Call = call;
        }

        internal AudioVideoCall Call { get; private set; }

        public MediaFlowState State { get; private set; }

        public event EventHandler<MediaFlowStateChangedEventArgs> StateChanged;

        internal void SetState(MediaFlowState state)
        {
            if (State == state || State == MediaFlowState.Terminated)
            {
                return;
            }
            State = state;
            StateChanged?.Invoke(this, new MediaFlowStateChangedEventArgs());
        }

        internal void Attach(ToneController toneController)
        {
            lock (_toneControllers)
            {
                _toneControllers.Add(toneController);
            }
        }

        internal void ReceiveTone(int tone)
        {
            ToneController[] toneControllers;
            lock (_toneControllers)
            {
                toneControllers = _toneControllers.ToArray();
            }
            foreach (var toneController in toneControllers)
            {
                toneController.Receive(tone);
            }
        }
    }

    public class ToneController
    {
        public AudioVideoFlow AudioVideoFlow { get; private set; }

        public event EventHandler<ToneControllerEventArgs> ToneReceived;

        public void AttachFlow(AudioVideoFlow flow)
        {
            AudioVideoFlow = flow;
            flow.Attach(this);
        }

        /// <summary>
        /// Sends the tone to the far end of the attached flow, which must be active.
        /// </summary>
        public void Send(ToneId tone)
        {
            if (AudioVideoFlow == null || AudioVideoFlow.State != MediaFlowState.Active)
            {
                throw new InvalidOperationException("Tones need an active flow.");
            }
            AudioVideoFlow.Call.SendToFarEnd("TONE", ((int)tone).ToString());
        }

        internal void Receive(int tone)
        {
            ToneReceived?.Invoke(this, new ToneControllerEventArgs(tone));
        }
    }

    public class AudioVideoCallTransferReceivedEventArgs : EventArgs
    {
        private readonly Conversation _conversation;
        private readonly string _transferTarget;

        internal AudioVideoCallTransferReceivedEventArgs(Conversation conversation, string transferTarget)
        {
            _conversation = conversation;
            _transferTarget = transferTarget;
        }

        /// <summary>
        /// Returns a new call that, established without a destination, dials the transfer's
        /// target.
        /// </summary>
        public AudioVideoCall Accept(object options)
        {
            return new AudioVideoCall(_conversation) { TransferTarget = _transferTarget };
        }
    }
}
