/*
 * Joins and ejects from a UCMA conference session through Tasks. It holds the conference URI, the
 * session and a logger, all set at construction. JoinAsync joins the URI's absolute form, and
 * EjectAsync removes a conversation's local participant. Each hands a Begin/End pair to
 * Task.Factory.FromAsync.
 */
using System;
using System.Threading.Tasks;
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration;

namespace UcmaClient.Conferences
{
    public class ConferenceSessionWrapper
    {
        private Uri _conferenceUri;
        private ConferenceSession _session;
        private Castle.Core.Logging.ILogger _logger;

        public ConferenceSessionWrapper(Uri conferenceUri, ConferenceSession session, Castle.Core.Logging.ILogger logger)
        {
            _logger = logger;
            _logger.Debug("Creating conference session object ...");
            _conferenceUri = conferenceUri;
            _session = session;
            _logger.Debug("Conference session object created.");
        }

        public Task JoinAsync()
        {
            return Task.Factory.FromAsync(
                (callback, state) =>
                {
                    _logger.Debug("Joining conference session ...");
                    // Needs a non-null conference URI. A ConversationWrapper built by its
                    // two-argument constructor passes null, and reading AbsoluteUri then throws.
                    // No join options are given.
                    return _session.BeginJoin(_conferenceUri.AbsoluteUri, null, callback, state);
                },
                asyncResult =>
                {
                    _session.EndJoin(asyncResult);
                    _logger.Debug("Joined conference session.");
                },
                _session);
        }

        public Task EjectAsync(ConversationWrapper conversation)
        {
            return Task.Factory.FromAsync(
                (callback, state) =>
                {
                    _logger.Debug("Ejecting from conference session ...");
                    // Ejects the local participant of the given conversation;
                    // ConferenceWrapper.LeaveAsync leaves a conference this way.
                    return _session.BeginEject(conversation.LocalParticipant, callback, state);
                },
                asyncResult =>
                {
                    _session.EndEject(asyncResult);
                    _logger.Debug("Ejected from conference session.");
                },
                _session);
        }
    }
}
