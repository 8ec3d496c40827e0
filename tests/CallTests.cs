using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using UcmaClient;
using Xunit;

namespace Tests
{
    public class CallTests
    {
        [Fact]
        public async Task AudioCallIsAcceptedAndHangUpIsSeenByTheFarEnd()
        {
            // CallListenerAsync returns once the caller's side is set up. The callee's Received
            // may still be pending, hence the bounded wait.
            var (caller, callee, call) = await RecordingService<AudioVideoCall>.CallListenerAsync();
            CallWrapper received = await Waits.Within(callee.Received.Task);

            Assert.IsType<AudioVideoCallWrapper>(call);
            Assert.IsType<AudioVideoCallWrapper>(received);
            // CallMade holds the message data of the outgoing call: From is the caller's own URI
            // and To is the callee's.
            Assert.Equal(caller.Uri, caller.CallMade.MessageData.FromHeader.Uri);
            Assert.Equal(callee.Uri, caller.CallMade.MessageData.ToHeader.Uri);
            // A previous state of Incoming shows that the callee's call went from incoming
            // straight to established when it was accepted.
            Assert.Equal(CallState.Incoming, (await Waits.Within(callee.ReceivedEstablished.Task)).PreviousState);
            // The callee hangs up and the caller's call must turn Terminated within the timeout.
            await received.TerminateAsync();
            await Waits.TerminatedAsync(call);
        }

        [Fact]
        public async Task InstantMessagingCallIsAccepted()
        {
            var (_, callee, call) = await RecordingService<InstantMessagingCall>.CallListenerAsync();

            Assert.IsType<InstantMessagingCallWrapper>(call);
            Assert.IsType<InstantMessagingCallWrapper>(await Waits.Within(callee.Received.Task));
            // The caller's call is already Established when CallAsync returns, without waiting for
            // an event.
            Assert.Equal(CallState.Established, call.WrappedObject.State);
        }

        [Fact]
        public async Task TransferAskedByTheFarEndIsAcceptedAndDialsItsTarget()
        {
            var first = await RecordingService<AudioVideoCall>.SignInAsync();
            var target = await RecordingService<AudioVideoCall>.SignInAsync();
            first.Listen();
            target.Listen();
            // The far end gets a random URI in the same form RecordingService uses, so it cannot
            // clash with another sign-in.
            string farEnd = "sip:" + Guid.NewGuid().ToString("N") + "@localhost";

            // The far end is a Lync client outside the project, speaking the server stand-in's lines.
            using (var client = new TcpClient("localhost", LyncServer.LyncServer.Port))
            {
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                var reader = new StreamReader(client.GetStream());
                // Lines follow "KIND TO FROM ID [ARGUMENT]". REGISTER is addressed to the far end
                // itself, and its ID "register" only has to match its answer.
                writer.WriteLine("REGISTER {0} {0} register", farEnd);
                Assert.StartsWith("OK", await reader.ReadLineAsync());
                // The argument AudioVideoCall is the call type that the endpoint matches against
                // its registered handlers by type name; the ID "call" identifies this call in
                // later lines.
                writer.WriteLine("INVITE {0} {1} call AudioVideoCall", first.Uri, farEnd);
                Assert.StartsWith("ACCEPT", await reader.ReadLineAsync());
                // TRANSFER carries the target's URI as its argument. No answer is read, because
                // the test waits on the target instead.
                writer.WriteLine("TRANSFER {0} {1} call {2}", first.Uri, farEnd, target.Uri);

                await Waits.Within(target.Received.Task);
            }
            // The target sees the transferred call as coming from first, not from the far end,
            // which shows that first dialled it.
            Assert.Equal(first.Uri, target.CallReceived.MessageData.FromHeader.Uri);
        }

        [Fact]
        public async Task CallFailsWhenTheDestinationIsNotSignedInOrDeclines()
        {
            var caller = await RecordingService<AudioVideoCall>.SignInAsync();
            var unlistened = await RecordingService<AudioVideoCall>.SignInAsync();
            SipAddressWrapper absent;
            SipAddressWrapper.TryParse("absent@localhost", out absent);
            // Listening and then unlistening leaves this service signed in with no handler, so its
            // endpoint declines the invitation instead of the server reporting it absent.
            unlistened.Listen();
            unlistened.Unlisten();

            var notSignedIn = await Assert.ThrowsAsync<InvalidOperationException>(() => caller.CallAsync(absent));
            var declined = await Assert.ThrowsAsync<InvalidOperationException>(() => caller.CallAsync(unlistened.Address));

            // "not signed in" comes from a NOTFOUND answer and "declined" from a DECLINE answer,
            // in the endpoint's RequestAsync.
            Assert.Contains("not signed in", notSignedIn.Message);
            Assert.Contains("declined", declined.Message);
            // Neither failed attempt reached OnCallMade, so CallMade stays null.
            Assert.Null(caller.CallMade);
        }

        [Fact]
        public async Task TerminateCallOptionHangsUpAfterReceiveCall()
        {
            var (_, callee, call) = await RecordingService<AudioVideoCall>.CallListenerAsync(
                new LyncClientService<AudioVideoCall>.Options { TerminateCall = true });

            await Waits.TerminatedAsync(call);
            Assert.Equal(CallState.Terminated, (await callee.Received.Task).WrappedObject.State);
        }

        [Fact]
        public async Task CallWhoseHandlingFailedIsCleanedUp()
        {
            // throwOnReceive makes the callee's ReceiveCall throw after recording the call. Both
            // sides must still end up Terminated.
            var (_, callee, call) = await RecordingService<AudioVideoCall>.CallListenerAsync(throwOnReceive: true);

            await Waits.TerminatedAsync(call);
            Assert.Equal(CallState.Terminated, (await callee.Received.Task).WrappedObject.State);
        }
    }
}
