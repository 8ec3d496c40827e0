/*
 * The test joins a conference and establishes an audio call in the joined conversation without
 * naming a destination. It checks that the call was addressed to the conference URI. After
 * leaving, both leaving again and establishing another call in that conversation must throw
 * InvalidOperationException.
 */
using System;
using System.Threading.Tasks;
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration.AudioVideo;
using UcmaClient;
using UcmaClient.Conferences;
using Xunit;

namespace Tests
{
    public class ConferenceTests
    {
        [Fact]
        public async Task CallWithoutDestinationReachesTheJoinedConference()
        {
            var participant = await RecordingService<AudioVideoCall>.SignInAsync();
            var conferenceUri = new Uri("sip:" + Guid.NewGuid().ToString("N") + "@localhost");
            var conference = new ConferenceWrapper<AudioVideoCall>(conferenceUri, NullLogger.Instance);

            ConversationWrapper conversation = await participant.JoinConferenceAsync(conference);
            var call = new AudioVideoCallWrapper(conversation, NullLogger.Instance);
            // No destination is given, so the call's To header must be the conference's URI,
            // compared as its absolute form.
            var callInfo = await Waits.Within(call.EstablishAsync());
            await participant.LeaveConferenceAsync(conference, conversation);

            Assert.Equal(conferenceUri.AbsoluteUri, callInfo.MessageData.ToHeader.Uri);
            await Assert.ThrowsAsync<InvalidOperationException>(() => participant.LeaveConferenceAsync(conference, conversation));
            await Assert.ThrowsAsync<InvalidOperationException>(() => new AudioVideoCallWrapper(conversation, NullLogger.Instance).EstablishAsync());
        }
    }
}
