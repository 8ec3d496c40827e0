/*
 * Wraps a UCMA conversation, adding its conference URI, access to its local participant and a
 * Task-based TerminateAsync. ConferenceSession builds a new ConferenceSessionWrapper on every read
 * from the stored URI, the conversation's session and this logger. Those wrappers therefore share
 * no state beyond the underlying session.
 */
using System;
using System.Threading.Tasks;
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration;
using UcmaClient.Conferences;

namespace UcmaClient
{
    public class ConversationWrapper : ObjectWrapper<Conversation>
    {
       /// <summary>
       /// Only set by the three-argument constructor. With the two-argument one it stays null, and
       /// joining through ConferenceSession then fails.
       /// </summary>
       private readonly Uri _conferenceUri;
        
        public UcmaClient.Conferences.ConferenceSessionWrapper ConferenceSession
        {
            get
            {
                return new UcmaClient.Conferences.ConferenceSessionWrapper(_conferenceUri, WrappedObject.ConferenceSession, _logger);
            }
        }

        readonly ILogger _logger;

        public ConversationParticipant LocalParticipant { get { return WrappedObject.LocalParticipant; } }
        
        public ConversationWrapper(Conversation conversation, ILogger logger) : base(conversation)
        {
            _logger = logger;
            _logger.Debug("Creating conversation object...");

            _logger.Debug("Conversation object created.");
        }

        public ConversationWrapper(Uri conferenceUri, Conversation conversation, ILogger logger)
            :this(conversation, logger)
        {
            _conferenceUri = conferenceUri;
        }
        
        /// <summary>
        /// Ends the whole conversation; an exception from EndTerminate faults the returned task.
        /// </summary>
        public Task TerminateAsync()
        {
            return Task.Factory.FromAsync(
                (callback, state) =>
                {
                    _logger.Debug("Terminating conversation ...");
                    return WrappedObject.BeginTerminate(callback, state);
                },
                asyncResult =>
                {
                    WrappedObject.EndTerminate(asyncResult);
                    _logger.Debug("Conversation terminated.");
                },
                WrappedObject);
        }
    }
}
