/*
 * Joins and leaves a conference by URI for a user endpoint. JoinAsync asks the endpoint for a
 * conversation on the conference URI and awaits that conversation's session join. LeaveAsync
 * awaits an eject of the conversation's local participant.
 */
using System;
using System.Threading.Tasks;
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration;

namespace UcmaClient.Conferences
{
    /// <summary>
    /// Represents a conference which a local user may join.
    /// A conference is equivalent to a chat/meeting session.
    /// </summary>
    public class ConferenceWrapper<CALL> where CALL : Call
    {
        private Uri _conferenceUri;
        private ILogger _logger;

        public ConferenceWrapper(Uri conferenceUri, ILogger logger)
        {
            _logger = logger;
            _logger.Debug("Creating conference object ...");
            _conferenceUri = conferenceUri;
            _logger.Debug("Conference object created.");
        }

        public async Task<ConversationWrapper> JoinAsync(UserEndpointWrapper participantEndpoint)
        {
            _logger.Debug("Joining conference ...");

            var conversation = participantEndpoint.CreateConversation(_conferenceUri);

            // ConferenceSession returns a fresh session wrapper on each read. If the join fails,
            // the exception propagates and the conversation is not returned.
            await conversation.ConferenceSession.JoinAsync();

            _logger.Debug("Joined conference.");
            return conversation;
        }

        public async Task LeaveAsync(ConversationWrapper conversation)
        {
            _logger.Debug("Leaving conference ...");
            await conversation.ConferenceSession.EjectAsync(conversation);
            _logger.Debug("Left conference.");
        }
    }
}
