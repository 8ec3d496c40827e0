/*
 * Builds a UCMA UserEndpoint on a wrapped platform from four string settings and exposes its
 * establish and terminate operations as tasks, along with conversation creation and incoming-call
 * registration. The constructor validates the settings first, then sets the user URI, server name,
 * password credential and automatic presence publication. The endpoint stays fixed for the
 * object's lifetime. Conversations come back wrapped in ConversationWrapper with the same logger.
 */
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.ConferenceManagement;
using Microsoft.Rtc.Signaling;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace UcmaClient
{
    /// <summary>
    /// An instance of the UserEndpoint class and associated methods.
    /// </summary>
    public class UserEndpointWrapper
    {
        private readonly UserEndpoint _userEndpoint;
        private readonly ILogger _logger;

        /// <summary>
        /// Settings is a struct, so reading this property gives callers a copy.
        /// </summary>
        public Settings EndpointSettings { get; private set; }

        public ConferenceServices ConferenceServices
        {
            get
            {
                return _userEndpoint.ConferenceServices;
            }
        }

        public UserEndpointWrapper(PlatformWrapper platform, Settings endpointSettings, ILogger logger)
        {
            _logger = logger;
            _logger.Debug("Creating user endpoint object ...");
            EndpointSettings = endpointSettings;
            // Runs before any endpoint objects are built, so incomplete Settings throw
            // ArgumentException and no UserEndpoint is created.
            ValidateSettings();
            UserEndpointSettings userEndpointSettings = new UserEndpointSettings(
                endpointSettings.UserURI,
                endpointSettings.ServerFullyQualifiedDomainName
                );
            userEndpointSettings.Credential = new NetworkCredential(endpointSettings.UserName, endpointSettings.UserPassword);
            // Presence is then published automatically once the endpoint is established, with no
            // separate publish call here.
            userEndpointSettings.AutomaticPresencePublicationEnabled = true;
            // Uses the CollaborationPlatform held by the platform wrapper, so the endpoint belongs
            // to that platform.
            _userEndpoint = new UserEndpoint(platform.WrappedObject, userEndpointSettings);
            _logger.Debug("User endpoint object created.");
        }

        /// <summary>
        /// Establish user endpoint.
        /// </summary>
        public Task<SipResponseData> EstablishAsync()
        {
            // The SipResponseData from EndEstablish becomes the task result. If establishing
            // fails, EndEstablish throws and the task faults without the success log line.
            return Task<SipResponseData>.Factory.FromAsync(
                (callback, state) =>
                {
                    _logger.Debug("Establishing user endpoint ...");
                    return _userEndpoint.BeginEstablish(callback, state);
                },
                asyncResult =>
                {
                    var sipResponseData = _userEndpoint.EndEstablish(asyncResult);
                    _logger.Debug("User endpoint established.");
                    return sipResponseData;
                },
                _userEndpoint
            );
        }

        /// <summary>
        /// Terminate user endpoint.
        /// </summary>
        public Task TerminateAsync()
        {
            return Task.Factory.FromAsync(
                (callback, state) =>
                {
                    _logger.Debug("Terminating user endpoint ...");
                    return _userEndpoint.BeginTerminate(callback, state);
                },
                asyncResult =>
                {
                    _userEndpoint.EndTerminate(asyncResult);
                    _logger.Debug("User endpoint terminated.");
                },
                _userEndpoint
            );
        }

        /// <summary>
        /// Create a conversation.
        /// </summary>
        /// <param name="priority">A valid value for the conversation priority property.</param>
        /// <param name="subject">A valid value for the conversation subject property.</param>
        public ConversationWrapper CreateConversation(string subject, string priority = "Normal")
        {
            // Priority defaults to "Normal", and this class passes both values into
            // ConversationSettings without checking them.
            ConversationSettings conversationSettings = new ConversationSettings() { Priority = priority, Subject = subject };
            return new ConversationWrapper(new Conversation(_userEndpoint, conversationSettings), _logger);
        }

        /// <summary>
        /// Create a conversation.
        /// </summary>
        public ConversationWrapper CreateConversation(Uri conferenceUri)
        {
            // No ConversationSettings are supplied here; the conference URI goes to the wrapper
            // instead.
            return new ConversationWrapper(conferenceUri, new Conversation(_userEndpoint), _logger);
        }

        public void RegisterForIncomingCall<CALL>(IncomingCallDelegate<CALL> incomingCallDelegate) where CALL : Call
        {
            _logger.Debug("Registering user endpoint for incoming calls ...");
            // CALL selects the call type whose incoming invitations reach the delegate.
            _userEndpoint.RegisterForIncomingCall<CALL>(incomingCallDelegate);
            _logger.Debug("User endpoint registered for incoming calls.");
        }

        public void UnregisterForIncomingCall<CALL>(IncomingCallDelegate<CALL> incomingCallDelegate) where CALL : Call
        {
            if (_userEndpoint == null)
            {
                return;
            }
            _logger.Debug("Unregistering user endpoint for incoming calls ...");
            _userEndpoint.UnregisterForIncomingCall<CALL>(incomingCallDelegate);
            _logger.Debug("User endpoint unregistered for incoming calls.");
        }

        /// <summary>
        /// Reads every public property of Settings by reflection. Each property, including any
        /// added later, must therefore be a string, or the cast throws, and must be neither null
        /// nor empty. A default Settings has all four null and fails. With UserName and
        /// UserPassword empty, the message lists both names in the order reflection returns them.
        /// </summary>
        private void ValidateSettings()
        {
            _logger.Debug("Validating user endpoint settings ...");
            List<string> missingSettings = new List<string>();
            foreach (PropertyInfo propertyInfo in EndpointSettings.GetType().GetProperties())
            {
                if (string.IsNullOrEmpty((string)propertyInfo.GetValue(EndpointSettings)))
                {
                    missingSettings.Add(propertyInfo.Name);
                }
            }
            if (missingSettings.Count > 0)
            {
                throw new ArgumentException(string.Format("Required settings are missing: {0}.", string.Join(", ", missingSettings)));
            }
            _logger.Debug("User endpoint settings validated.");
        }

        /// <summary>
        /// Settings used to create a user endpoint.
        /// </summary>
        public struct Settings
        {
            /// <summary>
            /// All four properties are required by ValidateSettings and must stay strings.
            /// </summary>
            public string ServerFullyQualifiedDomainName { get; set; }
            public string UserName { get; set; }
            public string UserPassword { get; set; }
            public string UserURI { get; set; }
        }
    }
}
