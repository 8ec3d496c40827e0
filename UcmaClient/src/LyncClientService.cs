/*
 * Hosts a UCMA client: it starts a collaboration platform, establishes a user endpoint on it, and
 * then makes outgoing calls, accepts incoming ones, and joins or leaves conferences.
 * InitializeAsync must run first, because it sets the platform and UserEndpoint fields that
 * listening, calling and shutdown all rely on. Incoming calls go through OnCallReceived, which
 * wraps, accepts and optionally ends each call. Derived classes plug in through the protected
 * virtual hooks, which the call, conference and shutdown paths invoke at fixed points. Shutdown
 * first reports the outcome through OnSuccess or OnFailure and then tears down the endpoint and
 * the platform.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Castle.Core.Logging;
using EzDotNetUtil.Threading;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using UcmaClient.Conferences;

namespace UcmaClient {
	/// <exclude/>
	/// <summary>
	/// Provides services to interact with Lync clients.
	/// </summary>
	public class LyncClientService<CALL> where CALL : Call {
		/// <summary>
		/// Settings read by the service; when TerminateCall is true, each accepted incoming call
		/// and its conversation are ended right after the ReceiveCall hook runs.
		/// </summary>
		public class Options {
			//- constructors -----------------------------------------------------------
			#region Construction
			public Options() {
				this.TerminateCall = false;
			}
			#endregion
			//- properties -------------------------------------------------------------

			#region Helper
			public bool TerminateCall { get; set; }
			#endregion
		}

		#region Private
		private readonly string _applicationName;
		protected readonly ILogger Logger;
		private readonly Options _options;
		/// <summary>
		/// Used only by MakeCallAsync; incoming calls are wrapped directly in OnCallReceived
		/// instead.
		/// </summary>
		private CallWrapperFactory<CALL> _callWrapperFactory;
		/// <summary>
		/// Stays null until InitializeAsync runs; the parameterless ShutdownAsync checks it to
		/// decide whether there is anything to tear down.
		/// </summary>
		private PlatformWrapper _platform;
		private Timer _listenTimeoutTimer;
		#endregion

		/// <exclude/>
		/// <summary>
		/// Gets the user endpoint.
		/// </summary>
		public UserEndpointWrapper UserEndpoint { get; private set; }

		/// <exclude/>
		/// <summary>
		/// Creates a Lync client service.
		/// </summary>
		/// <param name="applicationName">name to use for application</param>
		/// <param name="logger">logging service to use for the client service</param>
		/// <param name="options">options</param>
		public LyncClientService(String applicationName, ILogger logger, Options options = null) {
			Logger = logger;
			Logger.Debug("Creating Lync client service object ...");
			_applicationName = applicationName;
			// A null argument gives the defaults, so TerminateCall is false.
			_options = options ?? new Options();
			_callWrapperFactory = new CallWrapperFactory<CALL>(Logger);
			Logger.Debug("Lync client service object created.");
		}

		/// <exclude/>
		/// <summary>
		/// Initialize the object.
		/// </summary>
		/// <param name="userEndpointSettings">user endpoint settings</param>
		/// <returns>awaitable task</returns>
		[DebuggerStepThrough]
		public async Task InitializeAsync(UserEndpointWrapper.Settings userEndpointSettings) {
			Logger.Debug("Initializing Lync client service ...");
			// The platform must be started before the endpoint is built on it, and the endpoint is
			// only established afterwards.
			_platform = new PlatformWrapper(_applicationName, Logger);
			await _platform.StartupAsync();
			UserEndpoint = new UserEndpointWrapper(_platform, userEndpointSettings, Logger);
			await UserEndpoint.EstablishAsync();
			Logger.Debug("Lync client service established.");    // actually, need to wait for user endpoint to reach the Established state for this to be true
		}

		#region Listening
		/// <summary>
		/// Needs InitializeAsync to have completed, since it registers on UserEndpoint; the
		/// OnListening hook fires once registration is done.
		/// </summary>
		public void Listen() {
			Logger.Debug("Starting listener timeout timer ...");

			Logger.Debug("Listener timeout timer started.");

			UserEndpoint.RegisterForIncomingCall<CALL>(OnCallReceived);

			OnListening();
		}

		public void Unlisten() {
			// Removes the same handler that Listen added; the parameterless ShutdownAsync calls
			// this before terminating the endpoint.
			UserEndpoint.UnregisterForIncomingCall<CALL>(OnCallReceived);
		}

		[DebuggerStepThrough]
		public async void OnListenTimeout(Object state) {
			string role = (string)state;
			await ShutdownAsync(role, new Exception("Timeout waiting for call to be received by listener."));
		}
		#endregion




		/// <summary>
		/// Unregisters first, then terminates the endpoint, then shuts down the platform the
		/// endpoint lives on. Does nothing if InitializeAsync never set the platform.
		/// </summary>
		[DebuggerStepThrough]
		public async Task ShutdownAsync() {
			if (_platform != null) {
				Unlisten();
				Logger.Debug("Shutting down Lync client service ...");
				await UserEndpoint.TerminateAsync();
				await _platform.ShutdownAsync();
				Logger.Debug("Lync client service shut down.");
			}
		}




		#region Call (client side)
		/// <summary>
		/// Ends the call first and then its conversation. Any error raised while doing so is only
		/// logged, so the original exception stays the one that surfaces. A null call is ignored.
		/// </summary>
		[DebuggerStepThrough]
		private async Task CleanupFromExceptionAsync(CallWrapper call) {
			if (call != null) {
				try {
					Logger.Debug("Cleaning up from exception(s) ...");
					await call.TerminateAsync();
					if (call.Conversation != null) {
						await call.Conversation.TerminateAsync();
					}
					Logger.Debug("Cleaned up from exception(s).");
				} catch (Exception exception) {
					exception.LogAggregated(Logger);    // log exception, but don't rethrow, since the exception we want to deal with is the call's exception
				}
			}
		}

		/// <summary>
		/// Builds a conversation and a call wrapper from the factory, then waits for establishment
		/// to the destination address.
		/// </summary>
		[DebuggerStepThrough]
		public async Task<CallWrapper> MakeCallAsync(SipAddressWrapper destinationSipAddress, String callMessage) {
			Logger.Debug("Making call ...");
			ConversationWrapper conversation = UserEndpoint.CreateConversation(callMessage, "Normal");
			CallWrapper callWrapper = _callWrapperFactory.Create(conversation);

			CallMessageData callInfo;
			try {
				callInfo = await callWrapper.EstablishAsync(destinationSipAddress);
			} catch (Exception) {
				await CleanupFromExceptionAsync(callWrapper);
				throw;
			}
			// OnCallMade runs only after the remote party has accepted; if establishing fails the
			// call and its conversation are ended and the exception reaches the caller.
			OnCallMade(callInfo);
			Logger.Debug("Call made.");

			return callWrapper;
		}
		#endregion

		#region Conference
		[DebuggerStepThrough]
		public async Task<ConversationWrapper> JoinConferenceAsync(ConferenceWrapper<AudioVideoCall> conference) {
			ConversationWrapper conversation = await conference.JoinAsync(UserEndpoint);
			OnConferenceJoined();
			return conversation;
		}

		[DebuggerStepThrough]
		public async Task LeaveConferenceAsync(ConferenceWrapper<AudioVideoCall> conference, ConversationWrapper conversation) {
			await conference.LeaveAsync(conversation);
			OnConferenceLeft();
		}
		#endregion

		#region Call (server side)
		/// <summary>
		/// Handles a transfer request on an incoming audio/video call by accepting it with null and
		/// establishing the resulting new call.
		/// </summary>
		private void OnTransferReceived(Object sender, AudioVideoCallTransferReceivedEventArgs eventArgs) {
			Logger.Debug("Received transfer.");
			Call call = (Call)sender;

			Logger.Debug("Accepting transfer ...");
			AudioVideoCall transferCall = eventArgs.Accept(null);
			Logger.Debug("Transfer accepted.");

			EstablishTransferCall(call, transferCall);
		}

		/// <summary>
		/// Returns as soon as establishment has begun; success or failure is handled entirely
		/// inside the callback.
		/// </summary>
		private void EstablishTransferCall(Call call, AudioVideoCall transferCall) {
			Logger.Debug("Establishing transfer call ...");
			// The callback runs on a UCMA worker thread, so errors from EndEstablish are logged
			// there and the failed transfer call is ended.
			transferCall.BeginEstablish((IAsyncResult asyncResult) => {
				try {
					CallMessageData transferCallMessage = transferCall.EndEstablish(asyncResult);
					Logger.Debug("Transfer call established.");
					AudioVideoCallWrapper wrapper = new AudioVideoCallWrapper(transferCall, Logger);
					wrapper.LogCallSenderAndReceiver(transferCallMessage);
				} catch (Exception exception) {
					exception.LogAggregated(Logger);
					// Termination is started without being awaited, and EndTerminate is supplied
					// as its completion callback.
					transferCall.BeginTerminate(transferCall.EndTerminate, null);
				}
			}, null);
		}

		[DebuggerStepThrough]
		private async void OnCallReceived(Object sender, CallReceivedEventArgs<CALL> eventArgs) {
			// Cleanup runs after the try/catch, and only when this flag was set by a caught
			// exception.
			bool expectedException = false;
			CallWrapper callWrapper;
			CallMessageData callInfo;

			Logger.Debug("Call has been received.");

			// Starts as null so cleanup does nothing if the failure happens before any wrapper
			// exists.
			callWrapper = null;
			try {
				Logger.Debug("Processing received call ...");

				// An instant messaging call gets its own wrapper.
				if (eventArgs.Call is AudioVideoCall audioVideoCall) {
					callWrapper = new AudioVideoCallWrapper(audioVideoCall, Logger);
					// Only audio/video calls subscribe to transfer requests.
					audioVideoCall.TransferReceived += OnTransferReceived;
				} else {
					callWrapper = new InstantMessagingCallWrapper(eventArgs.Call, Logger);
				}

				BeforeCallAccept(callWrapper);

				callInfo = await callWrapper.AcceptAsync();
				ReceiveCall(callWrapper, callInfo);
				// With TerminateCall set, the call is ended right after ReceiveCall, followed by
				// its conversation.
				if (_options.TerminateCall) {
					await callWrapper.TerminateAsync();
					await callWrapper.Conversation.TerminateAsync();
				}

				Logger.Debug("Received call processed.");
			} catch (Exception exception) {
				// Any failure, including one thrown by the BeforeCallAccept or ReceiveCall
				// overrides, is logged and treated as expected and leads to terminating the call
				// and its conversation.
				exception.LogAggregated(Logger);
				expectedException = true;
			}

			if (expectedException) {
				await CleanupFromExceptionAsync(callWrapper);
			}
		}

		[DebuggerStepThrough]
		private async void OnCallTerminated(String role) {
			try {
				OnCallTermination();
				await ShutdownAsync(role, false, null);
			} catch (Exception exception) {
				exception.LogAggregated(Logger);
			}
		}
		#endregion

		#region Callbacks
		/// <summary>
		/// All hooks below do nothing by default; derived classes override the ones they need.
		/// </summary>
		protected virtual void OnSuccess() {
		}

		protected virtual void OnFailure(Exception exception) {
		}

		protected virtual void OnConferenceJoined() {
		}

		protected virtual void OnConferenceLeft() {
		}

		protected virtual void OnListening() {
		}

		protected virtual void OnCallMade(CallMessageData callInfo) {
		}

		protected virtual void BeforeCallAccept(CallWrapper call) {
		}

		protected virtual void ReceiveCall(CallWrapper call, CallMessageData callInfo) {
		}

		protected virtual void OnCallTermination() {
		}
		#endregion

		#region Termination
		/// <summary>
		/// Always passes callHandler true, so a non-null exception reaches OnFailure and a null one
		/// reaches OnSuccess.
		/// </summary>
		public Task ShutdownAsync(String role, Exception exception) {
			return ShutdownAsync(role, true, exception);
		}

		/// <summary>
		/// Works in two phases, each in its own try block, so an error while reporting the outcome
		/// does not stop the teardown. For example, with callHandler true and no exception,
		/// OnSuccess runs first; if it throws, the error is logged and passed to OnFailure, and the
		/// endpoint and platform are still shut down.
		/// </summary>
		[DebuggerStepThrough]
		public async Task ShutdownAsync(String role, Boolean callHandler = true, Exception exception = null) {
			Logger.DebugFormat("Shutting down client service due to {0} ...", (exception == null) ? "successful completion" : "error");
			try {
				if (exception != null) {
					exception.LogAggregated(Logger);
				}
				if (callHandler) {
					if (exception != null) {
						OnFailure(exception);
					} else {
						OnSuccess();
					}
				}
				Logger.Debug("Message processing finalized.");
			} catch (Exception e) {
				e.LogAggregated(Logger);
				this.OnFailure(e);
			}
			try {
				await ShutdownAsync();
				Logger.Debug("Message processing finalized.");
			} catch (Exception shutdownException) {
				shutdownException.LogAggregated(Logger);
			}
		}
		#endregion
	}
}
