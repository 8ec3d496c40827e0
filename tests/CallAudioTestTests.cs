using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Castle.Windsor;
using CallAudioTest;
using CallAudioTest.Config;
using Microsoft.Rtc.Collaboration.AudioVideo;
using UcmaClient;
using Xunit;

namespace Tests
{
    public class CallAudioTestTests
    {
        [Fact]
        public async Task AnsweredCallEndsWhenTheFileHasPlayed()
        {
            Server.Ensure();
            // The installer builds the container that supplies the program and its client service,
            // so this test exercises the production wiring.
            var container = new WindsorContainer();
            container.Install(new ContainerInstaller());
            // The program must be listening before the caller dials, because an endpoint with no
            // registered handler declines the invitation.
            await container.Resolve<CallAudioTest.CallAudioTest>().ListenAsync();
            var caller = await RecordingService<AudioVideoCall>.SignInAsync();
            SipAddressWrapper program;
            SipAddressWrapper.TryParse(CallAudioTestConfig.Get().Login.UserUri, out program);

            // The stopwatch starts just before dialling, so the measured time covers call set-up,
            // playback and the hang-up, hence the loose window asserted below.
            var watch = Stopwatch.StartNew();
            CallWrapper call = await caller.CallAsync(program);
            await Waits.TerminatedAsync(call);

            // silence.wma plays for three seconds.
            Assert.InRange(watch.ElapsedMilliseconds, 2500, 6000);
            // Shutting down both services signs their URIs out of the shared server, so later
            // tests start from a clean registry.
            await container.Resolve<LyncClientService<AudioVideoCall>>().ShutdownAsync();
            await caller.ShutdownAsync();
        }

        [Fact]
        public async Task AFinishedPlaybackEndsNoEarlierCall()
        {
            Server.Ensure();
            var logger = new CapturingLogger();
            // The service is built by hand here rather than through the container, so that a
            // CapturingLogger can be handed in and its output read afterwards.
            var service = new CallAudioTestLyncClientService(CallAudioTestConfig.Get().Audio, logger);
            await new CallAudioTest.CallAudioTest(CallAudioTestConfig.Get().Login, service).ListenAsync();
            var caller = await RecordingService<AudioVideoCall>.SignInAsync();
            SipAddressWrapper program;
            SipAddressWrapper.TryParse(CallAudioTestConfig.Get().Login.UserUri, out program);

            await Waits.TerminatedAsync(await caller.CallAsync(program));
            await Waits.TerminatedAsync(await caller.CallAsync(program));

            // Exactly two "Terminating call" lines means one termination per call. A third would
            // mean the first call's finished playback also ended the second call.
            Assert.Equal(2, Regex.Matches(logger.Output, "Terminating call").Count);
            await service.ShutdownAsync();
            await caller.ShutdownAsync();
        }

        [Fact]
        public void WmaFileNameIsRequired()
        {
            string path = Path.GetTempFileName();
            // A temporary copy of the test host's configuration is written with the audio
            // element's wmaFileName attribute removed, leaving every other setting intact.
            File.WriteAllText(path, File.ReadAllText("testhost.dll.config").Replace("<audio wmaFileName=\"silence.wma\" />", "<audio />"));
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);

            // Reading the section is what runs its validation, so GetSection is the call expected
            // to throw, and the message must name the missing attribute.
            var exception = Assert.Throws<ConfigurationErrorsException>(() => configuration.GetSection("telveBex/callAudioTest"));
            Assert.Contains("wmaFileName", exception.Message);
        }
    }
}
