// Stand-in for Microsoft's UCMA 4.0 SDK (see README.md): the platform that endpoints are built on.
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    /// <summary>
    /// Platform startup and shutdown only set IsStarted and return a result that is already
    /// complete, and the client platform settings ignore both of their arguments.
    /// </summary>
    public class ClientPlatformSettings
    {
        public ClientPlatformSettings(string applicationName, SipTransportType transport)
        {
        }
    }

    public class CollaborationPlatform
    {
        public CollaborationPlatform(ClientPlatformSettings settings)
        {
        }

        internal bool IsStarted { get; private set; }

        public IAsyncResult BeginStartup(AsyncCallback callback, object state)
        {
            IsStarted = true;
            return AsyncPair.Begin(Task.CompletedTask, callback, state);
        }

        public void EndStartup(IAsyncResult result)
        {
            AsyncPair.End(result);
        }

        public IAsyncResult BeginShutdown(AsyncCallback callback, object state)
        {
            IsStarted = false;
            return AsyncPair.Begin(Task.CompletedTask, callback, state);
        }

        public void EndShutdown(IAsyncResult result)
        {
            AsyncPair.End(result);
        }
    }

    public class UserEndpointSettings
    {
        public UserEndpointSettings(string ownerUri, string serverFqdn)
        {
            OwnerUri = ownerUri;
            ServerFqdn = serverFqdn;
        }

        internal string OwnerUri { get; private set; }
        internal string ServerFqdn { get; private set; }

        /// <summary>
        /// The server stand-in signs in any URI, so the credential is not sent.
        /// </summary>
        public NetworkCredential Credential { get; set; }

        public bool AutomaticPresencePublicationEnabled { get; set; }
    }

    public delegate void IncomingCallDelegate<TCall>(object sender, CallReceivedEventArgs<TCall> e) where TCall : Call;

    public class CallReceivedEventArgs<TCall> : EventArgs where TCall : Call
    {
        internal CallReceivedEventArgs(TCall call)
        {
            Call = call;
        }

        public TCall Call { get; private set; }
    }
}

namespace Microsoft.Rtc.Collaboration.ConferenceManagement
{
    /// <summary>
    /// This class is empty here, unlike UCMA's conference services, which schedule and manage
    /// conferences.
    /// </summary>
    public class ConferenceServices
    {
    }
}
