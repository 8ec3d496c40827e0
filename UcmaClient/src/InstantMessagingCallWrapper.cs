/*
 * Instant messaging call wrapper that either wraps an existing call or creates a new instant
 * messaging call on a conversation's underlying object.
 */
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration;

namespace UcmaClient
{
    public class InstantMessagingCallWrapper : CallWrapper
    {
        public InstantMessagingCallWrapper(Call call, ILogger logger)
            :base(call, logger)
        {
        }

        public InstantMessagingCallWrapper(ConversationWrapper conversation, ILogger logger)
            : this(new InstantMessagingCall(conversation.WrappedObject), logger)
        {
        }
    }
}
