/*
 * Picks the call wrapper subclass from the factory's type argument and builds a new call of that
 * kind on a given conversation.
 */
using System;
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;

namespace UcmaClient
{
    public class CallWrapperFactory<CALL> where CALL : Call
    {
        private ILogger _logger;

        public CallWrapperFactory(ILogger logger)
        {
            _logger = logger;
        }
        
        public CallWrapper Create(ConversationWrapper conversation)
        {
            // This is an exact type match, so Call itself, or any type derived from AudioVideoCall
            // or InstantMessagingCall, reaches the throw.
            if (typeof(CALL) == typeof(AudioVideoCall))
            {
                return new AudioVideoCallWrapper(conversation, _logger);
            }
            else if (typeof(CALL) == typeof(InstantMessagingCall))
            {
                return new InstantMessagingCallWrapper(conversation, _logger);
            }
            else
            {
                throw new InvalidOperationException("Cannot create call wrapper - unrecognised call type.");
            }
        }
    }
}
