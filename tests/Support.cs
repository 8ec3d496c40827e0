using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration;
using UcmaClient;

namespace Tests
{
    /// <summary>
    /// Starts the Lync server stand-in's listener once for all tests.
    /// </summary>
    public static class Server
    {
        /// <summary>
        /// Lazy runs the factory once, even when tests run in parallel. If Start throws anything
        /// other than address-in-use, Lazy caches that exception and every later Ensure rethrows
        /// it.
        /// </summary>
        private static readonly Lazy<bool> Started = new Lazy<bool>(() =>
        {
            try
            {
                new LyncServer.LyncServer().Start();
            }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                // The server stand-in started from the README serves as well.
            }
            // The bool is never read and exists only because Lazy needs a value.
            return true;
        });

        public static void Ensure()
        {
            // Reading Value forces the factory to run on first use.
            _ = Started.Value;
        }
    }

    /// <summary>
    /// A client service that records what reaches its hooks.
    /// </summary>
    public class RecordingService<CALL> : LyncClientService<CALL> where CALL : Call
    {
        /// <summary>
        /// Hooks complete these with TrySetResult, so a second call or event is ignored instead of
        /// throwing, and the first result wins.
        /// </summary>
        public readonly TaskCompletionSource<CallWrapper> Received = new TaskCompletionSource<CallWrapper>();
        public readonly TaskCompletionSource<CallStateChangedEventArgs> ReceivedEstablished = new TaskCompletionSource<CallStateChangedEventArgs>();
        public CallMessageData CallMade;
        public CallMessageData CallReceived;
        public Exception Failure;
        public bool Succeeded;
        public bool ThrowOnReceive;

        public RecordingService(Options options = null) : base("Tests", NullLogger.Instance, options)
        {
            // A GUID in "N" format is 32 hex digits without dashes, which makes each instance's
            // URI unique on the shared server.
            Uri = "sip:" + Guid.NewGuid().ToString("N") + "@localhost";
        }

        public string Uri { get; private set; }

        public SipAddressWrapper Address
        {
            get
            {
                SipAddressWrapper address;
                SipAddressWrapper.TryParse(Uri, out address);
                return address;
            }
        }

        public static async Task<RecordingService<CALL>> SignInAsync(Options options = null)
        {
            Server.Ensure();
            var service = new RecordingService<CALL>(options);
            await service.InitializeAsync(service.Settings("localhost"));
            return service;
        }

        /// <summary>
        /// Signs in a caller and a listening callee, then calls the callee.
        /// </summary>
        public static async Task<(RecordingService<CALL> Caller, RecordingService<CALL> Callee, CallWrapper Call)> CallListenerAsync(
            Options options = null, bool throwOnReceive = false)
        {
            var caller = await SignInAsync();
            var callee = await SignInAsync(options);
            // The flag is set before Listen, so it is in place before any invitation can arrive.
            callee.ThrowOnReceive = throwOnReceive;
            callee.Listen();
            // The call is made only after the callee listens; otherwise its endpoint would decline
            // the invitation.
            return (caller, callee, await caller.CallAsync(callee.Address));
        }

        public Task<CallWrapper> CallAsync(SipAddressWrapper destination)
        {
            // Wrapping in Within makes a call that is never answered fail after TIMEOUT
            // milliseconds instead of blocking the test.
            return Waits.Within(MakeCallAsync(destination, "Hello"));
        }

        public UserEndpointWrapper.Settings Settings(string server)
        {
            return new UserEndpointWrapper.Settings
            {
                ServerFullyQualifiedDomainName = server,
                UserName = "user",
                UserPassword = "password",
                UserURI = Uri
            };
        }

        protected override void OnCallMade(CallMessageData callInfo) => CallMade = callInfo;
        protected override void OnSuccess() => Succeeded = true;
        protected override void OnFailure(Exception exception) => Failure = exception;

        protected override void BeforeCallAccept(CallWrapper call)
        {
            // Subscribing before the call is accepted ensures the Established event cannot fire
            // before the handler is attached.
            call.Established += (sender, eventArgs) => ReceivedEstablished.TrySetResult(eventArgs);
        }

        protected override void ReceiveCall(CallWrapper call, CallMessageData callInfo)
        {
            CallReceived = callInfo;
            Received.TrySetResult(call);
            // The exception is thrown after the call is recorded, so tests can still inspect the
            // call whose handling failed.
            if (ThrowOnReceive)
            {
                throw new InvalidOperationException("Handling failed.");
            }
        }
    }

    public static class Waits
    {
        public const int TIMEOUT = 10000;

        /// <summary>
        /// Completes when the call turns Terminated, at once if it has already.
        /// </summary>
        public static Task TerminatedAsync(CallWrapper call)
        {
            var terminated = new TaskCompletionSource<bool>();
            // The handler is subscribed before the state is checked, so a termination between the
            // two cannot be missed. If both complete the source, TrySetResult ignores the second.
            call.Terminated += (sender, eventArgs) => terminated.TrySetResult(true);
            if (call.WrappedObject.State == CallState.Terminated)
            {
                terminated.TrySetResult(true);
            }
            // WaitAsync throws a TimeoutException after ten seconds if the call never terminates.
            return terminated.Task.WaitAsync(TimeSpan.FromMilliseconds(TIMEOUT));
        }

        public static Task<T> Within<T>(Task<T> task) => task.WaitAsync(TimeSpan.FromMilliseconds(TIMEOUT));
    }

    /// <summary>
    /// A logger whose output the test can read.
    /// </summary>
    public class CapturingLogger : StreamLogger
    {
        private readonly MemoryStream _stream;

        public CapturingLogger() : this(new MemoryStream())
        {
        }

        /// <summary>
        /// The private constructor lets the public one create the stream and keep a reference to it
        /// while also passing it to the base logger.
        /// </summary>
        private CapturingLogger(MemoryStream stream) : base("test", stream)
        {
            _stream = stream;
            // The Debug level lets debug messages reach the captured output as well.
            Level = LoggerLevel.Debug;
        }

        /// <summary>
        /// ToArray copies everything written so far regardless of the stream's position, and the
        /// bytes are decoded as UTF-8.
        /// </summary>
        public string Output => System.Text.Encoding.UTF8.GetString(_stream.ToArray());
    }
}
