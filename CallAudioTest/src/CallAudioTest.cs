/*
 * Starts the injected client service with credentials taken from the login settings, then calls
 * its Listen method.
 */
using System.Threading.Tasks;
using UcmaClient;
using UcmaClient.Config;

namespace CallAudioTest
{
    public class CallAudioTest
    {
        LoginSettings _loginSettings;
        LyncClientService<Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall> _lyncClientService;

        public CallAudioTest(LoginSettings loginSettings, LyncClientService<Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall> lyncClientService)
        {
            _loginSettings = loginSettings;
            _lyncClientService = lyncClientService;
        }

        /// <summary>
        /// Listen runs only after InitializeAsync's task completes; if initialization throws, the
        /// returned task faults and Listen is never reached.
        /// </summary>
        public async Task ListenAsync()
        {
            // Initialize UCMA.
            await _lyncClientService.InitializeAsync(new UserEndpointWrapper.Settings
            {
                UserName = _loginSettings.Username,
                UserPassword = _loginSettings.Password,
                ServerFullyQualifiedDomainName = _loginSettings.ServerFullyQualifiedDomainName,
                UserURI = _loginSettings.UserUri
            });

            // Locate endpoint and start listening for call.
            _lyncClientService.Listen();
        }
    }
}
