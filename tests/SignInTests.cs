/*
 * These tests cover sign-in and shutdown. ShutdownAsync must reach the success or failure hook and
 * sign the URI out, and a listen timeout must report a failure. Missing settings must all be named
 * in one ArgumentException, and an unreachable server must fail sign-in with a SocketException.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Xunit;

namespace Tests
{
    public class SignInTests
    {
        [Fact]
        public async Task ShutdownReachesTheHooksAndSignsOut()
        {
            var caller = await RecordingService<AudioVideoCall>.SignInAsync();
            var succeeding = await RecordingService<AudioVideoCall>.SignInAsync();
            var failing = await RecordingService<AudioVideoCall>.SignInAsync();
            var timingOut = await RecordingService<AudioVideoCall>.SignInAsync();
            var failure = new Exception("Failed.");

            await succeeding.ShutdownAsync("role");
            await failing.ShutdownAsync("role", failure);
            // OnListenTimeout is called directly, so the failure message checked below is built
            // without any real wait.
            timingOut.OnListenTimeout("role");

            Assert.True(succeeding.Succeeded);
            Assert.Null(succeeding.Failure);
            Assert.Same(failure, failing.Failure);
            Assert.False(failing.Succeeded);
            Assert.Equal("Timeout waiting for call to be received by listener.", timingOut.Failure.Message);
            // After its shutdown succeeding is signed out, so the server answers the call with
            // NOTFOUND, which gives the "not signed in" message.
            var notSignedIn = await Assert.ThrowsAsync<InvalidOperationException>(() => caller.CallAsync(succeeding.Address));
            Assert.Contains("not signed in", notSignedIn.Message);
        }

        [Fact]
        public async Task MissingSettingsAreEachNamed()
        {
            var service = new RecordingService<AudioVideoCall>();
            // An empty server name counts as missing, alongside the null password. The expected
            // message lists both in that order, separated by a comma.
            var settings = service.Settings("");
            settings.UserPassword = null;

            var exception = await Assert.ThrowsAsync<ArgumentException>(() => service.InitializeAsync(settings));
            Assert.Equal("Required settings are missing: ServerFullyQualifiedDomainName, UserPassword.", exception.Message);
        }

        [Fact]
        public async Task UnreachableServerFailsSignIn()
        {
            // Nothing listens on this loopback address.
            var service = new RecordingService<AudioVideoCall>();

            await Assert.ThrowsAsync<SocketException>(() => service.InitializeAsync(service.Settings("127.0.0.2")));
        }
    }
}
