// Stand-in for Microsoft's UCMA 4.0 SDK (see README.md): calls, placed and answered through the
// Lync server stand-in.
using System;
using System.Threading.Tasks;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    /// <summary>
    /// Each call keeps an id and a far-end URI and registers itself with its endpoint under that
    /// id. Its state changes under a lock and raises StateChanged outside that lock, and Terminated
    /// is final. UCMA also has Transferring and Terminating states, but a call here goes straight
    /// from any state to Terminated.
    /// </summary>
    public enum CallState
    {
        Idle,
        Incoming,
        Establishing,
        Established,
        Terminated
    }

    /// <summary>
    /// Whether this side or the far end brought the change about.
    /// </summary>
    public enum CallStateTransitionReason
    {
        Local,
        Remote
    }

    public class CallStateChangedEventArgs : EventArgs
    {
        internal CallStateChangedEventArgs(CallState previousState, CallState state, CallStateTransitionReason transitionReason)
        {
            PreviousState = previousState;
            State = state;
            TransitionReason = transitionReason;
        }

        public CallState PreviousState { get; private set; }
        public CallState State { get; private set; }
        public CallStateTransitionReason TransitionReason { get; private set; }
    }

    public class CallMessageData
    {
        internal CallMessageData(string fromUri, string toUri)
        {
            MessageData = new SipMessageData(fromUri, toUri);
        }

        public SipMessageData MessageData { get; private set; }
    }

    public abstract class Call
    {
        private readonly object _stateLock = new object();
        private string _id;
        private string _remoteUri;

        protected Call(Conversation conversation)
        {
            Conversation = conversation;
            conversation.Add(this);
        }

        public Conversation Conversation { get; private set; }

        public CallState State { get; private set; }

        public event EventHandler<CallStateChangedEventArgs> StateChanged;

        /// <summary>
        /// Where a call established without a destination goes, when it was made for a transfer.
        /// </summary>
        internal string TransferTarget { get; set; }

        private UserEndpoint Endpoint
        {
            get { return Conversation.Endpoint; }
        }

        public IAsyncResult BeginEstablish(string destinationUri, object options, AsyncCallback callback, object state)
        {
            return AsyncPair.Begin(EstablishAsync(destinationUri), callback, state);
        }

        /// <summary>
        /// Dials the conference that the conversation joined, or the transfer's target.
        /// </summary>
        public IAsyncResult BeginEstablish(AsyncCallback callback, object state)
        {
            return AsyncPair.Begin(EstablishAsync(Conversation.ConferenceSession.ConferenceUri ?? TransferTarget), callback, state);
        }

        public CallMessageData EndEstablish(IAsyncResult result)
        {
            return AsyncPair.End<CallMessageData>(result);
        }

        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            return AsyncPair.Begin(AcceptAsync(), callback, state);
        }

        public CallMessageData EndAccept(IAsyncResult result)
        {
            return AsyncPair.End<CallMessageData>(result);
        }

        public IAsyncResult BeginTerminate(AsyncCallback callback, object state)
        {
            return AsyncPair.Begin(TerminateAsync(), callback, state);
        }

        public void EndTerminate(IAsyncResult result)
        {
            AsyncPair.End(result);
        }

        private async Task<CallMessageData> EstablishAsync(string destinationUri)
        {
            if (destinationUri == null)
            {
                throw new InvalidOperationException("The call has no destination.");
            }
            if (State != CallState.Idle)
            {
                throw new InvalidOperationException(string.Format("A call in state {0} cannot be established.", State));
            }
            _id = UserEndpoint.NewId();
            _remoteUri = destinationUri;
            Endpoint.Track(_id, this);
            SetState(CallState.Establishing, CallStateTransitionReason.Local);
            try
            {
                await Endpoint.RequestAsync("INVITE", destinationUri, _id, GetType().Name);
            }
            catch
            {
                Close(CallStateTransitionReason.Remote);
                throw;
            }
            return new CallMessageData(Endpoint.OwnerUri, destinationUri);
        }

        private Task<CallMessageData> AcceptAsync()
        {
            if (State != CallState.Incoming)
            {
                return Task.FromException<CallMessageData>(new InvalidOperationException("Only an incoming call can be accepted."));
            }
            Connect(CallStateTransitionReason.Local);
            Endpoint.Send("ACCEPT", _remoteUri, _id);
            return Task.FromResult(new CallMessageData(_remoteUri, Endpoint.OwnerUri));
        }

        /// <summary>
        /// Tells the far end, unless the call has ended already.
        /// </summary>
        internal Task TerminateAsync()
        {
            if (_id != null && State != CallState.Terminated)
            {
                Endpoint.Send("BYE", _remoteUri, _id);
            }
            Close(CallStateTransitionReason.Local);
            return Task.CompletedTask;
        }

        /// <summary>
        /// An invitation from the far end makes this an incoming call.
        /// </summary>
        internal void Receive(string remoteUri, string id)
        {
            _id = id;
            _remoteUri = remoteUri;
            Endpoint.Track(id, this);
            SetState(CallState.Incoming, CallStateTransitionReason.Remote);
        }

        internal virtual void Connect(CallStateTransitionReason reason)
        {
            SetState(CallState.Established, reason);
        }

        internal virtual void Close(CallStateTransitionReason reason)
        {
            if (SetState(CallState.Terminated, reason) && _id != null)
            {
                Endpoint.Forget(_id);
            }
        }

        internal void SendToFarEnd(string kind, string argument)
        {
            Endpoint.Send(kind, _remoteUri, _id, argument);
        }

        /// <summary>
        /// Returns false when the call is in that state already or has ended.
        /// </summary>
        private bool SetState(CallState state, CallStateTransitionReason reason)
        {
            CallState previousState;
            lock (_stateLock)
            {
                previousState = State;
                if (previousState == state || previousState == CallState.Terminated)
                {
                    return false;
                }
                State = state;
            }
            StateChanged?.Invoke(this, new CallStateChangedEventArgs(previousState, state, reason));
            return true;
        }
    }

    /// <summary>
    /// This call has no flow and carries no messages, unlike UCMA's instant messaging call, which
    /// exposes an InstantMessagingFlow once it is established.
    /// </summary>
    public class InstantMessagingCall : Call
    {
        public InstantMessagingCall(Conversation conversation) : base(conversation)
        {
        }
    }
}
