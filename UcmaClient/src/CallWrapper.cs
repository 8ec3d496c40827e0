/*
 * Adapts a UCMA call to Tasks and .NET events. Establish, accept and terminate each pass a
 * Begin/End pair to Task.Factory.FromAsync and log around it. Establish and accept also log the
 * From and To URIs of the returned message data. The constructor subscribes to the call's
 * StateChanged, and OnStateChanged re-raises the Established and Terminated transitions on this
 * wrapper. The call, its conversation wrapper and the logger are set once, at construction.
 */
using System;
using System.Threading.Tasks;
using Castle.Core.Logging;
using EzDotNetUtil.Logging;
using Microsoft.Rtc.Collaboration;

namespace UcmaClient
{
    /// <summary>
    /// This class provides a managed wrapper around the Call object
    /// provided by the UCMA library.
    /// The purpose of the wrapper is partly to make using the Call
    /// object easier (through the use of Tasks as well as extra
    /// convenience methods), but also to allow the public API to
    /// expose async (non-IAsyncResult) call methods for use with
    /// async/await.
    /// </summary>
    public class CallWrapper : ObjectWrapper<Call>
    {
        /// <summary>
        /// Wrapped with the call, so every message from this wrapper and from its
        /// ConversationWrapper goes through IdentifierAppendingLogger.
        /// </summary>
        protected Castle.Core.Logging.ILogger Logger { get; private set; }
        public ConversationWrapper Conversation { get; private set; }

        public event EventHandler<CallStateChangedEventArgs> Established;
        public event EventHandler<CallStateChangedEventArgs> Terminated;

        /// <summary>
        /// Protected, so a call wrapper is only created through a subclass such as
        /// InstantMessagingCallWrapper.
        /// </summary>
        protected CallWrapper(Call call, Castle.Core.Logging.ILogger logger) : base(call)
        {
            Logger = new IdentifierAppendingLogger<Call>(logger, call);
            Logger.Debug("Creating call object ...");

            Conversation = new ConversationWrapper(this.WrappedObject.Conversation, Logger);

            // Subscribed in the constructor, so transitions caused by later EstablishAsync,
            // AcceptAsync or TerminateAsync calls reach OnStateChanged.
            WrappedObject.StateChanged += OnStateChanged;
            Logger.Debug("Call object created.");
        }

        /// <summary>
        /// Throws NullReferenceException if the message data or either header is null; it is called
        /// from the end step of each establish and accept.
        /// </summary>
        public void LogCallSenderAndReceiver(CallMessageData callMessageData)
        {
            var messageData = callMessageData.MessageData;
            Logger.DebugFormat("Call is from '{0}' to '{1}'.", messageData.FromHeader.Uri, messageData.ToHeader.Uri);
        }

        /// <summary>
        /// The address goes through SipAddressWrapper.ToString, so the call targets the
        /// 'sip:'-prefixed form, and no establish options are given. The task's result is the data
        /// from EndEstablish, logged before the task completes.
        /// </summary>
        public Task<CallMessageData> EstablishAsync(SipAddressWrapper destinationSipAddress)
        {
            return Task.Factory.FromAsync<CallMessageData>(
                (callback, state) =>
                {
                    Logger.DebugFormat("Establishing call to {0} ...", destinationSipAddress);
                    return WrappedObject.BeginEstablish(destinationSipAddress.ToString(), null, callback, state);
                },
                asyncResult =>
                {
                    var callMessageData = WrappedObject.EndEstablish(asyncResult);
                    LogCallSenderAndReceiver(callMessageData);
                    Logger.Debug("Call established.");
                    return callMessageData;
                },
                WrappedObject);
        }

        /// <summary>
        /// Uses the Begin overload with no destination or options; otherwise it behaves like the
        /// other EstablishAsync.
        /// </summary>
        public Task<CallMessageData> EstablishAsync()
        {
            return Task.Factory.FromAsync<CallMessageData>(
                (callback, state) =>
                {
                    Logger.Debug("Establishing call ...");
                    return WrappedObject.BeginEstablish(callback, state);
                },
                asyncResult =>
                {
                    var callMessageData = WrappedObject.EndEstablish(asyncResult);
                    LogCallSenderAndReceiver(callMessageData);
                    Logger.Debug("Call established.");
                    return callMessageData;
                },
                WrappedObject);
        }

        /// <summary>
        /// Accepts an incoming call; an exception from EndAccept faults the returned task instead
        /// of being thrown here.
        /// </summary>
        public Task<CallMessageData> AcceptAsync()
        {
            return Task.Factory.FromAsync<CallMessageData>(
                (callback, state) =>
                {
                    Logger.Debug("Accepting call ...");
                    return WrappedObject.BeginAccept(callback, state);
                },
                asyncResult =>
                {
                    var callMessageData = WrappedObject.EndAccept(asyncResult);
                    LogCallSenderAndReceiver(callMessageData);
                    Logger.Debug("Call accepted.");
                    return callMessageData;
                },
                WrappedObject);
        }

        public Task TerminateAsync()
        {
            return Task.Factory.FromAsync(
                (callback, state) =>
                {
                    Logger.Debug("Terminating call ...");
                    return WrappedObject.BeginTerminate(callback, state);
                },
                asyncResult =>
                {
                    WrappedObject.EndTerminate(asyncResult);
                    Logger.Debug("Call terminated.");
                },
                WrappedObject);
        }

        /// <summary>
        /// Every transition is logged, but only Established and Terminated are forwarded, with the
        /// original event arguments and this wrapper as sender. If no handler is attached, the
        /// event is dropped.
        /// </summary>
        void OnStateChanged(object sender, CallStateChangedEventArgs eventArgs)
        {
            Logger.DebugFormat("Notification received by call - state changed from {0} to {1} due to {2}.", eventArgs.PreviousState, eventArgs.State, eventArgs.TransitionReason);

            switch (eventArgs.State)
            {
                case CallState.Established:
                    if (Established != null) Established(this, eventArgs);
                    break;

                case CallState.Terminated:
                    if (Terminated != null) Terminated(this, eventArgs);
                    break;
            }
        }
    }
}
