/*
 * Routes events raised by the native library to managed listener objects. SetupInternalCallbacks
 * pairs each native event with one private static handler, stores that handler as a delegate in a
 * NativeInterface field and registers it as the subscriber. Each handler reads one of six static
 * listener properties, which are set elsewhere (ConferenceInterface.Init sets the conference one).
 * It then forwards the event's arguments, or drops the event when that property is null. These
 * properties are the only state shared between registration and the handlers, so a listener can be
 * assigned before or after SetupInternalCallbacks runs.
 */
using System;

namespace MiveVan
{
    internal static class CallbackDispatcher
    {
        /// <summary>
        /// Mono and IL2CPP ahead-of-time compilation look for an attribute with this exact name on
        /// static methods handed to native code as function pointers. The name matters, while the
        /// attribute's body does not; the typeof argument names the delegate type the native side
        /// calls through.
        /// </summary>
        [AttributeUsage(AttributeTargets.Method)]
        public class MonoPInvokeCallbackAttribute : System.Attribute
        {
            private Type type;
            public MonoPInvokeCallbackAttribute(Type t)
            {
                type = t;
            }
        }

        /// <summary>
        /// When a listener property is null, events for that group are discarded rather than
        /// queued, so anything raised before assignment is lost.
        /// </summary>
        internal static ClientListener ClientCallbackListener { get; set; }

        /// <summary>
        /// Receives registration, unregistration and registration-challenge results.
        /// </summary>
        internal static UserListener UserCallbackListener { get; set; }

        internal static ConferenceListener ConferenceCallbackListener { get; set; }   // assigned in ConferenceInterface.Init

        /// <summary>
        /// Every handler in the person-to-person group identifies its session by instId.
        /// </summary>
        internal static PersonToPersonListener PersonToPersonCallbackListener { get; set; }

        /// <summary>
        /// Receives the five per-session quality-of-service events: setup, error, notify,
        /// terminated and timeout.
        /// </summary>
        internal static QualityOfServiceSessionListener QualityOfServiceSessionCallbackListener { get; set; }

        /// <summary>
        /// Receives only the general quality-of-service error; a listener set on the session
        /// property alone never sees that event.
        /// </summary>
        internal static QualityOfServiceListener QualityOfServiceCallbackListener { get; set; }

        /// <summary>
        /// Must run before the native side raises events, since these handlers are reached only
        /// through the pointers registered here; calling it again repeats each assignment and
        /// SetSubscriber call.
        /// </summary>
        internal static void SetupInternalCallbacks()
        {
            /********** EIGC Client Callbacks **********/
            NativeInterface.mOnClientInitResponse = ClientCallback_OnInitResponse;
            // Each handler is first kept in a static NativeInterface field because native code
            // holds only a raw function pointer. Without a managed reference, the garbage
            // collector could collect the delegate, and a later native call would jump into freed
            // code. The same pattern repeats for every registration below.
            NativeInterface.SetSubscriber_OnClientInitResponse(NativeInterface.mOnClientInitResponse);

            NativeInterface.mOnClientTerminated = ClientCallback_OnTerminated;
            NativeInterface.SetSubscriber_OnClientTerminated(NativeInterface.mOnClientTerminated);

            NativeInterface.mOnStatusChanged = ClientCallback_OnStatusChanged;
            NativeInterface.SetSubscriber_OnStatusChanged(NativeInterface.mOnStatusChanged);

            NativeInterface.mOnVoiceRecordingComplete = ClientCallback_OnVoiceRecordingComplete;
            NativeInterface.SetSubscriber_OnVoiceRecordingComplete(NativeInterface.mOnVoiceRecordingComplete);

            NativeInterface.mOnVoicePlaybackComplete = ClientCallback_OnVoicePlaybackComplete;
            NativeInterface.SetSubscriber_OnVoicePlaybackComplete(NativeInterface.mOnVoicePlaybackComplete);
            /********************************************/


            /********** EIGC UserInterface Callbacks ****/

            NativeInterface.mOnRegistrationResponse = UserCallback_OnRegistrationResponse;
            // User registration results reach UserCallbackListener, separate from the client
            // lifecycle events above.
            NativeInterface.SetSubscriber_OnRegistrationResponse(NativeInterface.mOnRegistrationResponse);

            NativeInterface.mOnUnregistrationResponse = UserCallback_OnUnregistrationResponse;
            NativeInterface.SetSubscriber_OnUnregistrationResponse(NativeInterface.mOnUnregistrationResponse);

            NativeInterface.mOnRegistrationChallenge = UserCallback_OnRegistrationChallenge;
            NativeInterface.SetSubscriber_OnRegistrationChallenge(NativeInterface.mOnRegistrationChallenge);

            /********************************************/

            /********** EIGC Conference Callbacks **********/
            NativeInterface.mOnInitResponse = ConferenceCallback_OnInitResponse;
            // This is the conference init response, distinct from mOnClientInitResponse above even
            // though both carry one ResponseCode; swapping the two fields would send each result
            // to the wrong listener.
            NativeInterface.SetSubscriber_OnInitResponse(NativeInterface.mOnInitResponse);

            NativeInterface.mOnTerminateResponse = ConferenceCallback_OnTerminateResponse;
            NativeInterface.SetSubscriber_OnTerminateResponse(NativeInterface.mOnTerminateResponse);

            NativeInterface.mOnConferenceRegister = ConferenceCallback_OnConferenceRegister;
            NativeInterface.SetSubscriber_OnConferenceRegister(NativeInterface.mOnConferenceRegister);

            NativeInterface.mOnConferenceUnregister = ConferenceCallback_OnConferenceUnregister;
            NativeInterface.SetSubscriber_OnConferenceUnregister(NativeInterface.mOnConferenceUnregister);

            NativeInterface.mOnConferenceJoin = ConferenceCallback_OnConferenceJoin;
            NativeInterface.SetSubscriber_OnConferenceJoin(NativeInterface.mOnConferenceJoin);

            NativeInterface.mOnConferenceLeave = ConferenceCallback_OnConferenceLeave;
            NativeInterface.SetSubscriber_OnConferenceLeave(NativeInterface.mOnConferenceLeave);

            NativeInterface.mOnMuteConferenceParticipant = ConferenceCallback_OnMuteConferenceParticipant;
            NativeInterface.SetSubscriber_OnMuteConferenceParticipant(NativeInterface.mOnMuteConferenceParticipant);

            NativeInterface.mOnConferenceTx = ConferenceCallback_OnConferenceTx;
            NativeInterface.SetSubscriber_OnConferenceTx(NativeInterface.mOnConferenceTx);

            NativeInterface.mOnConferenceRx = ConferenceCallback_OnConferenceRx;
            NativeInterface.SetSubscriber_OnConferenceRx(NativeInterface.mOnConferenceRx);

            NativeInterface.mOnConferenceMuted = ConferenceCallback_OnConferenceMuted;
            NativeInterface.SetSubscriber_OnConferenceMuted(NativeInterface.mOnConferenceMuted);

            NativeInterface.mOnConferenceEvent = ConferenceCallback_OnConferenceEvent;
            NativeInterface.SetSubscriber_OnConferenceEvent(NativeInterface.mOnConferenceEvent);

            NativeInterface.mOnTextMessage = ConferenceCallback_OnTextMessage;
            NativeInterface.SetSubscriber_OnTextMessage(NativeInterface.mOnTextMessage);
            /***********************************************/

            /********** EIGC PersonToPerson Callbacks **********/
            NativeInterface.mOnSessionOffered = PersonToPersonCallback_OnSessionOffered;
            NativeInterface.SetSubscriber_OnSessionOffered(NativeInterface.mOnSessionOffered);

            NativeInterface.mOnSessionTerminated = PersonToPersonCallback_OnSessionTerminated;
            NativeInterface.SetSubscriber_OnSessionTerminated(NativeInterface.mOnSessionTerminated);

            NativeInterface.mOnStartSessionResponse = PersonToPersonCallback_OnStartSessionResponse;
            NativeInterface.SetSubscriber_OnStartSessionResponse(NativeInterface.mOnStartSessionResponse);

            NativeInterface.mOnMuteTx = PersonToPersonCallback_OnMuteTx;
            NativeInterface.SetSubscriber_OnMuteTx(NativeInterface.mOnMuteTx);

            NativeInterface.mOnMuteRx = PersonToPersonCallback_OnMuteRx;
            NativeInterface.SetSubscriber_OnMuteRx(NativeInterface.mOnMuteRx);
            /***********************************************/

            /********** EIGC QualityOfService Callbacks **********/
            NativeInterface.mOnQosSetup = QualityOfServiceCallback_OnQosSessionSetup;
            // Five of these six registrations feed QualityOfServiceSessionCallbackListener; only
            // OnQosGeneralError, registered last, goes to QualityOfServiceCallbackListener.
            NativeInterface.SetSubscriber_OnQosSetup(NativeInterface.mOnQosSetup);

            NativeInterface.mOnQosTimeout = QualityOfServiceCallback_OnSessionTimeout;
            NativeInterface.SetSubscriber_OnQosTimeout(NativeInterface.mOnQosTimeout);

            NativeInterface.mOnQosNotify = QualityOfServiceCallback_OnSessionNotify;
            NativeInterface.SetSubscriber_OnQosNotify(NativeInterface.mOnQosNotify);

            NativeInterface.mOnQosError = QualityOfServiceCallback_OnQosSessionError;
            NativeInterface.SetSubscriber_OnQosError(NativeInterface.mOnQosError);

            NativeInterface.mOnQosTerminated = QualityOfServiceCallback_OnSessionTerminated;
            NativeInterface.SetSubscriber_OnQosTerminated(NativeInterface.mOnQosTerminated);

            NativeInterface.mOnQosGeneralError = QualityOfServiceCallback_OnGeneralError;
            NativeInterface.SetSubscriber_OnQosGeneralError(NativeInterface.mOnQosGeneralError);
        }

        internal static void Dispatch()
        {
            // Adds no checks or locking of its own; the private handlers below run only when
            // native code invokes the pointers registered by SetupInternalCallbacks.
            NativeInterface.dispatchListeners();
        }

        /********** EIGC Client Callbacks **********/
        [MonoPInvokeCallback(typeof(NativeInterface.OnClientInitResponse))]
        private static void ClientCallback_OnInitResponse(ResponseCode code)
        {
            // Every handler follows this shape: test the listener property, then call the matching
            // method with the same arguments. With no client listener, the init response is
            // dropped and nothing is returned to native code.
            if(ClientCallbackListener != null)
            {
                ClientCallbackListener.OnInitResponse(code);
            }
        }

        [MonoPInvokeCallback(typeof(NativeInterface.OnClientTerminated))]
        private static void ClientCallback_OnTerminated()
        {
            // Termination carries no result code, so the listener learns only that it happened.
            if(ClientCallbackListener != null)
            {
                ClientCallbackListener.OnTerminated();
            }
        }

        [MonoPInvokeCallback(typeof(NativeInterface.OnStatusChanged))]
        private static void ClientCallback_OnStatusChanged(StatusCode status)
        {
            // StatusCode here is a separate type from the ResponseCode used by the init and
            // registration results.
            if(ClientCallbackListener != null)
            {
                ClientCallbackListener.OnStatusChanged(status);
            }
        }

        [MonoPInvokeCallback(typeof(NativeInterface.OnVoiceRecordingComplete))]
        private static void ClientCallback_OnVoiceRecordingComplete()
        {
            // Recording and playback completion pass no arguments and share ClientCallbackListener
            // with the lifecycle events.
            if (ClientCallbackListener != null)
            {
                ClientCallbackListener.OnVoiceRecordingComplete();
            }
        }

        [MonoPInvokeCallback(typeof(NativeInterface.OnVoicePlaybackComplete))]
        private static void ClientCallback_OnVoicePlaybackComplete()
        {
            if (ClientCallbackListener != null)
            {
                ClientCallbackListener.OnVoicePlaybackComplete();
            }
        }
        /********************************************/

        
        /********** EIGC UserInterface Callbacks ****/
        [MonoPInvokeCallback(typeof(NativeInterface.OnRegistrationResponse))]
        private static void UserCallback_OnRegistrationResponse(ResponseCode code)
        {
            // Registration and unregistration outcomes both arrive as a bare ResponseCode, with no
            // request identifier to tell overlapping calls apart.
            if (UserCallbackListener != null)
            {
                UserCallbackListener.OnRegistrationResponse(code);
            }
        }

        [MonoPInvokeCallback(typeof(NativeInterface.OnUnregistrationResponse))]
        private static void UserCallback_OnUnregistrationResponse(ResponseCode errorCode)
        {
            if (UserCallbackListener != null)
            {
                UserCallbackListener.OnUnregistrationResponse(errorCode);
            }
        }

        [MonoPInvokeCallback(typeof(NativeInterface.OnRegistrationChallenge))]
        private static void UserCallback_OnRegistrationChallenge(string Authorize, ResponseCode Code)
        {
            // The challenge string arrives already marshalled to a managed string and is passed
            // through with its code, in the same order, without inspection.
            if (UserCallbackListener != null)
            {
                UserCallbackListener.OnRegistrationChallenge(Authorize, Code);
            }
        }
        /********************************************/
        

        /********** EIGC Conference Callbacks **********/
        [MonoPInvokeCallback(typeof(NativeInterface.OnInitResponse))]
        static private void ConferenceCallback_OnInitResponse(ResponseCode code)
        {
            // Answers ConferenceInterface.Init, which assigns ConferenceCallbackListener before
            // calling initConference, so a response raised during that call already finds the
            // listener set.
            if (ConferenceCallbackListener != null)
            {
                ConferenceCallbackListener.OnInitResponse(code);
            }
        }

        [MonoPInvokeCallback(typeof(NativeInterface.OnTerminateResponse))]
        static private void ConferenceCallback_OnTerminateResponse(ResponseCode code)
        {
            if (ConferenceCallbackListener != null)
            {
                ConferenceCallbackListener.OnTerminateResponse(code);
            }
        }

        /// <summary>
        /// Carries requestId next to confId, so the listener can match the result to the requestId
        /// it passed to ConferenceInterface.ConferenceRegister when several registrations are
        /// outstanding.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeInterface.OnConferenceRegister))]
        static private void ConferenceCallback_OnConferenceRegister(uint confId, uint requestId, ResponseCode code)
        {
            if (ConferenceCallbackListener != null)
            {
                ConferenceCallbackListener.OnConferenceRegister(confId, requestId, code);
            }
        }

        /// <summary>
        /// Unregister, join and leave results are each keyed by confId alone.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeInterface.OnConferenceUnregister))]
        static private void ConferenceCallback_OnConferenceUnregister(uint confId, ResponseCode code)
        {
            if (ConferenceCallbackListener != null)
            {
                ConferenceCallbackListener.OnConferenceUnregister(confId, code);
            }
        }

        [MonoPInvokeCallback(typeof(NativeInterface.OnConferenceJoin))]
        static private void ConferenceCallback_OnConferenceJoin(uint confId, ResponseCode code)
        {
            if (ConferenceCallbackListener != null)
            {
                ConferenceCallbackListener.OnConferenceJoin(confId, code);
            }
        }

        [MonoPInvokeCallback(typeof(NativeInterface.OnConferenceLeave))]
        static private void ConferenceCallback_OnConferenceLeave(uint confId, ResponseCode code)
        {
            if (ConferenceCallbackListener != null)
            {
                ConferenceCallbackListener.OnConferenceLeave(confId, code);
            }
        }

        /// <summary>
        /// mute is true for a mute request and false for an unmute, matching the flag passed to
        /// ConferenceInterface.MuteConferenceParticipant.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeInterface.OnMuteConferenceParticipant))]
        static private void ConferenceCallback_OnMuteConferenceParticipant(uint confId, uint participantId, bool mute, ResponseCode code)
        {
            if (ConferenceCallbackListener != null)
            {
                ConferenceCallbackListener.OnMuteConferenceParticipant(confId, participantId, mute, code);
            }
        }

        /// <summary>
        /// Tx reports on ConferenceInterface.ConferenceTx (talking) and Rx on ConferenceRx
        /// (listening); both carry a mute flag and a ResponseCode.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeInterface.OnConferenceTx))]
        static private void ConferenceCallback_OnConferenceTx(uint confId, bool mute, ResponseCode code)
        {
            if (ConferenceCallbackListener != null)
            {
                ConferenceCallbackListener.OnConferenceTx(confId, mute, code);
            }
        }

        [MonoPInvokeCallback(typeof(NativeInterface.OnConferenceRx))]
        static private void ConferenceCallback_OnConferenceRx(uint confId, bool mute, ResponseCode code)
        {
            if (ConferenceCallbackListener != null)
            {
                ConferenceCallbackListener.OnConferenceRx(confId, mute, code);
            }
        }

        /// <summary>
        /// Unlike Tx and Rx, the muted notice has no ResponseCode, only the confId and the muted
        /// flag.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeInterface.OnConferenceMuted))]
        static private void ConferenceCallback_OnConferenceMuted(uint confId, bool muted)
        {
            if (ConferenceCallbackListener != null)
            {
                ConferenceCallbackListener.OnConferenceMuted(confId, muted);
            }
        }

        /// <summary>
        /// The text arrives as a managed string and is forwarded with confId and senderId
        /// unchanged.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeInterface.OnTextMessage))]
        static private void ConferenceCallback_OnTextMessage(uint confId, uint senderId, string text)
        {
            if (ConferenceCallbackListener != null)
            {
                ConferenceCallbackListener.OnTextMessage(confId, senderId, text);
            }
        }

        /// <summary>
        /// The event payload is forwarded as a raw pointer plus its size without being read here,
        /// so decoding it is entirely up to the listener.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeInterface.OnConferenceEvent))]
        static private void ConferenceCallback_OnConferenceEvent(uint confId, uint senderId, IntPtr event_obj, uint size)
        {
            if (ConferenceCallbackListener != null)
            {
                ConferenceCallbackListener.OnConferenceEvent(confId, senderId, event_obj, size);
            }
        }
        /***********************************************/
        

        /********** EIGC PersonToPerson Callbacks **********/
        [MonoPInvokeCallback(typeof(NativeInterface.OnSessionOffered))]
        private static void PersonToPersonCallback_OnSessionOffered(string caller, uint instId)
        {
            // This is the only person-to-person callback that carries the caller string. The
            // later ones identify the session by instId alone, so any mapping between the two has
            // to be recorded from here.
            if (PersonToPersonCallbackListener != null)
            {
                PersonToPersonCallbackListener.OnSessionOffered(caller, instId);
            }
        }

        /// <summary>
        /// No session data beyond instId is passed, so any per-session state the listener holds
        /// must be looked up and released by that id.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeInterface.OnSessionTerminated))]
        private static void PersonToPersonCallback_OnSessionTerminated(uint instId)
        {
            if (PersonToPersonCallbackListener != null)
            {
                PersonToPersonCallbackListener.OnSessionTerminated(instId);
            }
        }

        /// <summary>
        /// The StartSessionEvent value and ResponseCode are forwarded together with the instId,
        /// unchanged.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeInterface.OnStartSessionResponse))]
        private static void PersonToPersonCallback_OnStartSessionResponse(uint instId, StartSessionEvent sessionEvent, ResponseCode responseCode)
        {
            if (PersonToPersonCallbackListener != null)
            {
                PersonToPersonCallbackListener.OnStartSessionResponse(instId, sessionEvent, responseCode);
            }
        }

        /// <summary>
        /// MuteTx and MuteRx mirror the conference Tx and Rx results, but per session instId.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeInterface.OnMuteTx))]
        private static void PersonToPersonCallback_OnMuteTx(uint instId, bool mute, ResponseCode responseCode)
        {
            if (PersonToPersonCallbackListener != null)
            {
                PersonToPersonCallbackListener.OnMuteTx(instId, mute, responseCode);
            }
        }

        [MonoPInvokeCallback(typeof(NativeInterface.OnMuteRx))]
        private static void PersonToPersonCallback_OnMuteRx(uint instId, bool mute, ResponseCode responseCode)
        {
            if (PersonToPersonCallbackListener != null)
            {
                PersonToPersonCallbackListener.OnMuteRx(instId, mute, responseCode);
            }
        }
        /***********************************************/

        /********** EIGC QualityOfService Callbacks **********/
        [MonoPInvokeCallback(typeof(NativeInterface.OnQosSetup))]
        private static void QualityOfServiceCallback_OnQosSessionSetup(int sessionIndex, ushort port, string ip)    
        {
            if (QualityOfServiceSessionCallbackListener != null)
            {
                // Native code supplies (sessionIndex, port, ip), but the listener takes ip before
                // port, so the two are swapped here; keep both orders in step if either signature
                // changes.
                QualityOfServiceSessionCallbackListener.onQosSessionSetup(sessionIndex, ip, port);
            }
        }

        /// <summary>
        /// This has the same (int, int) shape as the general error below, but it is routed to the
        /// session listener rather than QualityOfServiceCallbackListener.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeInterface.OnQosError))]
        private static void QualityOfServiceCallback_OnQosSessionError(int sessionIndex, int errorCode)
        {
            if (QualityOfServiceSessionCallbackListener != null)
            {
                QualityOfServiceSessionCallbackListener.onQosSessionError(sessionIndex, errorCode);
            }
        }

        /// <summary>
        /// notifyReason is passed as a raw int; no translation to an enum happens here.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeInterface.OnQosNotify))]
        private static void QualityOfServiceCallback_OnSessionNotify(int sessionIndex, int notifyReason)
        {
            if (QualityOfServiceSessionCallbackListener != null)
            {
                QualityOfServiceSessionCallbackListener.onQosSessionNotify(sessionIndex, notifyReason);
            }
        }


        /// <summary>
        /// Terminated and timeout carry only the session index.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeInterface.OnQosTerminated))]
        private static void QualityOfServiceCallback_OnSessionTerminated(int sessionIndex)
        {
            if (QualityOfServiceSessionCallbackListener != null)
            {
                QualityOfServiceSessionCallbackListener.onQosSessionTerminated(sessionIndex);
            }
        }

        
        [MonoPInvokeCallback(typeof(NativeInterface.OnQosTimeout))]
        private static void QualityOfServiceCallback_OnSessionTimeout(int sessionIndex)
        {
            if (QualityOfServiceSessionCallbackListener != null)
            {
                QualityOfServiceSessionCallbackListener.onQosSessionTimeout(sessionIndex);
            }
        }

        [MonoPInvokeCallback(typeof(NativeInterface.OnQosGeneralError))]
        private static void QualityOfServiceCallback_OnGeneralError(int sessionIndex, int errorCode)
        {
            // Only this quality-of-service handler checks QualityOfServiceCallbackListener, so
            // setting just the session listener leaves general errors dropped.
            if (QualityOfServiceCallbackListener != null)
            {
                QualityOfServiceCallbackListener.onQosError(sessionIndex, errorCode);
            }
        }


        /***********************************************/
    }

}
