// Stand-in for Microsoft's UCMA 4.0 SDK (see README.md): a user endpoint signs in to the Lync
// server stand-in over loopback TCP and exchanges one text line per message with it:
// "KIND TO FROM ID [ARGUMENT]".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Rtc.Collaboration.ConferenceManagement;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    public class UserEndpoint
    {
        /// <summary>
        /// The SIP over TLS port; the stand-in's messages are plain text.
        /// </summary>
        internal const int ServerPort = 5061;

        private readonly CollaborationPlatform _platform;
        private readonly UserEndpointSettings _settings;
        private readonly Dictionary<string, (Delegate Handler, Action<Call> Offer)> _incomingCallHandlers =
            new Dictionary<string, (Delegate Handler, Action<Call> Offer)>();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pendingRequests =
            new ConcurrentDictionary<string, TaskCompletionSource<string>>();
        private readonly ConcurrentDictionary<string, Call> _calls = new ConcurrentDictionary<string, Call>();
        private TcpClient _connection;
        private StreamWriter _writer;

        public UserEndpoint(CollaborationPlatform platform, UserEndpointSettings settings)
        {
            _platform = platform;
            _settings = settings;
        }

        public ConferenceServices ConferenceServices { get; } = new ConferenceServices();

        internal string OwnerUri
        {
            get { return _settings.OwnerUri; }
        }

        public IAsyncResult BeginEstablish(AsyncCallback callback, object state)
        {
            return AsyncPair.Begin(EstablishAsync(), callback, state);
        }

        public SipResponseData EndEstablish(IAsyncResult result)
        {
            // EndEstablish hands back a new, empty SipResponseData in this stub, whereas UCMA
            // returns the data carried by the server's response to the registration.
            return AsyncPair.End<SipResponseData>(result);
        }

        public IAsyncResult BeginTerminate(AsyncCallback callback, object state)
        {
            return AsyncPair.Begin(TerminateAsync(), callback, state);
        }

        public void EndTerminate(IAsyncResult result)
        {
            AsyncPair.End(result);
        }

        public void RegisterForIncomingCall<TCall>(IncomingCallDelegate<TCall> handler) where TCall : Call
        {
            lock (_incomingCallHandlers)
            {
                _incomingCallHandlers[typeof(TCall).Name] =
                    (handler, call => handler(this, new CallReceivedEventArgs<TCall>((TCall)call)));
            }
        }

        public void UnregisterForIncomingCall<TCall>(IncomingCallDelegate<TCall> handler) where TCall : Call
        {
            lock (_incomingCallHandlers)
            {
                if (_incomingCallHandlers.TryGetValue(typeof(TCall).Name, out var registered) && registered.Handler.Equals(handler))
                {
                    _incomingCallHandlers.Remove(typeof(TCall).Name);
                }
            }
        }

        private async Task<SipResponseData> EstablishAsync()
        {
            if (!_platform.IsStarted)
            {
                throw new InvalidOperationException("The platform has not been started.");
            }
            var connection = new TcpClient();
            await connection.ConnectAsync(_settings.ServerFqdn, ServerPort);
            _connection = connection;
            _writer = new StreamWriter(connection.GetStream()) { AutoFlush = true };
            _ = ReadAsync(new StreamReader(connection.GetStream()));
            await RequestAsync("REGISTER", OwnerUri, NewId());
            return new SipResponseData();
        }

        /// <summary>
        /// Signs out, so that the server forgets this URI before the connection closes.
        /// </summary>
        private async Task TerminateAsync()
        {
            try
            {
                if (_writer != null)
                {
                    await RequestAsync("UNREGISTER", OwnerUri, NewId());
                }
            }
            finally
            {
                _writer = null;
                _connection?.Dispose();
            }
        }

        internal static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Sends a message and returns the kind of its answer; throws unless the answer is OK or
        /// ACCEPT.
        /// </summary>
        internal async Task<string> RequestAsync(string kind, string to, string id, string argument = null)
        {
            var answer = new TaskCompletionSource<string>();
            _pendingRequests[id] = answer;
            if (!Send(kind, to, id, argument))
            {
                _pendingRequests.TryRemove(id, out _);
                throw new InvalidOperationException("The endpoint is not established.");
            }
            string reply = await answer.Task;
            switch (reply)
            {
                case "OK":
                case "ACCEPT":
                    return reply;
                case "DECLINE":
                    throw new InvalidOperationException(string.Format("{0} declined {1}.", to, kind));
                case "NOTFOUND":
                    throw new InvalidOperationException(string.Format("{0} is not signed in.", to));
                default:
                    throw new InvalidOperationException(string.Format("{0} to {1} ended before it was answered.", kind, to));
            }
        }

        /// <summary>
        /// Returns false when the endpoint is not signed in.
        /// </summary>
        internal bool Send(string kind, string to, string id, string argument = null)
        {
            StreamWriter writer = _writer;
            if (writer == null)
            {
                return false;
            }
            string line = string.Join(" ", kind, to, OwnerUri, id) + (argument == null ? "" : " " + argument);
            lock (writer)
            {
                writer.WriteLine(line);
            }
            return true;
        }

        internal void Track(string callId, Call call)
        {
            _calls[callId] = call;
        }

        /// <summary>
        /// A call that ends while it waits for an answer ends that wait too.
        /// </summary>
        internal void Forget(string callId)
        {
            _calls.TryRemove(callId, out _);
            Answer(callId, "BYE");
        }

        private void Answer(string id, string kind)
        {
            if (_pendingRequests.TryRemove(id, out var answer))
            {
                answer.TrySetResult(kind);
            }
        }

        private async Task ReadAsync(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    string[] parts = line.Split(' ');
                    Receive(parts[0], parts[2], parts[3], parts.Length > 4 ? parts[4] : null);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            _writer = null;
            foreach (string id in _pendingRequests.Keys)
            {
                Answer(id, "CLOSED");
            }
        }

        /// <summary>
        /// Runs on the reading task, so each call sees its messages in the order they were sent.
        /// </summary>
        private void Receive(string kind, string from, string id, string argument)
        {
            _calls.TryGetValue(id, out Call call);
            switch (kind)
            {
                case "INVITE":
                    Offer(from, id, argument);
                    break;
                case "TONE":
                    (call as AudioVideo.AudioVideoCall)?.ReceiveTone(int.Parse(argument));
                    break;
                case "TRANSFER":
                    (call as AudioVideo.AudioVideoCall)?.ReceiveTransfer(argument);
                    break;
                case "ACCEPT":
                    call?.Connect(CallStateTransitionReason.Remote);
                    Answer(id, kind);
                    break;
                default:
                    Answer(id, kind);
                    call?.Close(CallStateTransitionReason.Remote);
                    break;
            }
        }

        /// <summary>
        /// An invitation for a call type with no registered handler is declined.
        /// </summary>
        private void Offer(string from, string callId, string callType)
        {
            (Delegate Handler, Action<Call> Offer) registered;
            lock (_incomingCallHandlers)
            {
                if (!_incomingCallHandlers.TryGetValue(callType, out registered))
                {
                    Send("DECLINE", from, callId);
                    return;
                }
            }
            var conversation = new Conversation(this);
            Call call = callType == nameof(AudioVideo.AudioVideoCall)
                ? new AudioVideo.AudioVideoCall(conversation)
                : new InstantMessagingCall(conversation);
            call.Receive(from, callId);
            Task.Run(() => registered.Offer(call));
        }
    }
}
