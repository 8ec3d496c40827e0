// Stand-in for Microsoft's UCMA 4.0 SDK (see README.md): conversations, their participants and
// their conference sessions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    /// <summary>
    /// Each conversation keeps its calls so that terminating the conversation ends them all. It
    /// owns one conference session, which sends a request to the server to join or leave a
    /// conference and then stores or clears that conference's URI.
    /// </summary>
    public class ConversationSettings
    {
        public string Priority { get; set; }
        public string Subject { get; set; }
    }

    public class ConversationParticipant
    {
        internal ConversationParticipant()
        {
        }
    }

    public class Conversation
    {
        private readonly List<Call> _calls = new List<Call>();

        public Conversation(UserEndpoint endpoint) : this(endpoint, new ConversationSettings())
        {
        }

        /// <summary>
        /// The settings are not kept, so a subject or priority set here goes nowhere, unlike UCMA,
        /// which applies them to the conversation.
        /// </summary>
        public Conversation(UserEndpoint endpoint, ConversationSettings settings)
        {
            Endpoint = endpoint;
            ConferenceSession = new ConferenceSession(this);
        }

        internal UserEndpoint Endpoint { get; private set; }

        public ConversationParticipant LocalParticipant { get; } = new ConversationParticipant();

        public ConferenceSession ConferenceSession { get; private set; }

        internal void Add(Call call)
        {
            lock (_calls)
            {
                _calls.Add(call);
            }
        }

        /// <summary>
        /// Terminates every call of the conversation; terminated calls just stay so.
        /// </summary>
        public IAsyncResult BeginTerminate(AsyncCallback callback, object state)
        {
            Call[] calls;
            lock (_calls)
            {
                calls = _calls.ToArray();
            }
            return AsyncPair.Begin(Task.WhenAll(calls.Select(call => call.TerminateAsync())), callback, state);
        }

        public void EndTerminate(IAsyncResult result)
        {
            AsyncPair.End(result);
        }
    }

    public class ConferenceSession
    {
        private readonly Conversation _conversation;

        internal ConferenceSession(Conversation conversation)
        {
            _conversation = conversation;
        }

        /// <summary>
        /// The conference that this session has joined, if any.
        /// </summary>
        internal string ConferenceUri { get; private set; }

        public IAsyncResult BeginJoin(string conferenceUri, object options, AsyncCallback callback, object state)
        {
            return AsyncPair.Begin(JoinAsync(conferenceUri), callback, state);
        }

        public void EndJoin(IAsyncResult result)
        {
            AsyncPair.End(result);
        }

        public IAsyncResult BeginEject(ConversationParticipant participant, AsyncCallback callback, object state)
        {
            return AsyncPair.Begin(EjectAsync(participant), callback, state);
        }

        public void EndEject(IAsyncResult result)
        {
            AsyncPair.End(result);
        }

        private async Task JoinAsync(string conferenceUri)
        {
            if (!SipUriParser.TryParse(conferenceUri, out _))
            {
                throw new ArgumentException(string.Format("'{0}' is not a SIP URI.", conferenceUri));
            }
            await _conversation.Endpoint.RequestAsync("JOIN", conferenceUri, UserEndpoint.NewId());
            ConferenceUri = conferenceUri;
        }

        /// <summary>
        /// Only the local participant of a joined session can be ejected: it leaves the conference.
        /// </summary>
        private async Task EjectAsync(ConversationParticipant participant)
        {
            if (ConferenceUri == null || participant != _conversation.LocalParticipant)
            {
                throw new InvalidOperationException("Only the local participant of a joined conference can be ejected.");
            }
            await _conversation.Endpoint.RequestAsync("LEAVE", ConferenceUri, UserEndpoint.NewId());
            ConferenceUri = null;
        }
    }
}
