/*
 * Checks the arguments, signs in through LyncClientService, places one call and blocks on each
 * asynchronous step with Wait or Result. A TaskCompletionSource turns the call's Terminated event
 * into a task, so the final wait can time out. The service is shut down after success and after
 * failure, and gets the exception in the failure case. Main returns 0 on success and 1 for bad
 * arguments or any caught failure.
 */
using System;
using System.Threading.Tasks;
using Castle.Core.Logging;
using EzDotNetUtil.Threading;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using UcmaClient;

namespace UcmaClientExample
{
    /// <summary>
    /// Signs in, calls a SIP address, sends an optional number as keypad tones, then waits for the
    /// far end to hang up.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// In milliseconds, so one minute.
        /// </summary>
        private const int HANG_UP_TIMEOUT = 60000;

        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("Usage: SERVER USER_URI USER_NAME PASSWORD DESTINATION [NUMBER]");
                return 1;
            }
            SipAddressWrapper destination;
            // The address is checked before any sign-in, so a bad destination costs no connection.
            if (!SipAddressWrapper.TryParse(args[4], out destination))
            {
                Console.WriteLine("'{0}' is not a SIP address.", args[4]);
                return 1;
            }

            var service = new LyncClientService<AudioVideoCall>("UcmaClientExample", NullLogger.Instance);
            try
            {
                service.InitializeAsync(new UserEndpointWrapper.Settings
                {
                    ServerFullyQualifiedDomainName = args[0],
                    UserURI = args[1],
                    UserName = args[2],
                    UserPassword = args[3]
                }).Wait();

                var call = (AudioVideoCallWrapper)service.MakeCallAsync(destination, "UcmaClient example").Result;
                var hungUp = new TaskCompletionSource<bool>();
                call.Terminated += (sender, eventArgs) => hungUp.TrySetResult(true);
                // This check after subscribing covers a call that ended before the handler was
                // attached; TrySetResult makes a second completion harmless.
                if (call.WrappedObject.State == CallState.Terminated)
                {
                    hungUp.TrySetResult(true);
                }
                Console.WriteLine("Call to {0} established.", destination);

                if (args.Length > 5)
                {
                    call.WaitUntilReady();
                    // int.Parse throws on a non-number, which the catch reports; leading zeros are
                    // lost, so "007" sends 7.
                    call.ToneSender.SendNumAsync(int.Parse(args[5])).Wait();
                    Console.WriteLine("Sent {0} as tones.", args[5]);
                }

                // A timeout throws here and leads to the catch.
                hungUp.Task.WaitWithExceptionOnTimeout("waiting for the far end to hang up", HANG_UP_TIMEOUT);
                Console.WriteLine("The far end hung up.");
                service.ShutdownAsync("caller").Wait();
                return 0;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Failed: {0}", exception.GetAggregatedMessage());
                // If this shutdown throws, the exception leaves Main.
                service.ShutdownAsync("caller", exception).Wait();
                return 1;
            }
        }
    }
}
