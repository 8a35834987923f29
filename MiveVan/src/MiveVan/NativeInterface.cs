/*
 * Declares the managed half of a C-style interface to the voice library: callback delegate types,
 * static fields that hold subscribed delegates, and extern entry points grouped into common
 * client, registration, conference, peer-to-peer and QoS calls. A caller stores a delegate in the
 * matching m-prefixed field, passes that same instance to the corresponding SetSubscriber_
 * function, and then issues requests such as conferenceJoin or startSession. Subscribing before
 * the request means the matching callback type is already in place when the native library calls
 * back. Every delegate and every extern here uses cdecl, and all externs bind to the one DllName.
 */
using System;
using System.Runtime.InteropServices;

namespace MiveVan
{
/// <summary>
/// Thin P/Invoke layer over the native voice library. Every call goes straight to native code with
/// no argument checks. Replies to requests arrive later through the subscribed delegates, not as
/// return values.
/// </summary>
internal static class NativeInterface
{
    /// <summary>
    /// A delegate for processing incoming conference events
    /// </summary>
    /// <param name="confId">id of the conference</param>
    /// <param name="senderId">id of the sender</param>
    /// <param name="event_obj">pointer to event object</param>
    /// <param name="size">size of event object</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnConferenceEvent(uint confId, uint senderId, IntPtr event_obj, uint size);

    /// <summary>
    /// OnClientTerminated takes no arguments. Cdecl here must match how the native library calls
    /// back, or on 32-bit targets the wrong side cleans the stack after each callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnClientTerminated();

    /// <summary>
    /// Join and leave replies identify the conference by confId and report a ResponseCode, which
    /// crosses the boundary as its underlying integer, so the native enum must have the same width
    /// and numbering.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnConferenceJoin(uint confId, ResponseCode code);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnConferenceLeave(uint confId, ResponseCode code);

    /// <summary>
    /// The bool parameter is read from a 4-byte value by default, so the native callback must pass
    /// a 32-bit integer; any nonzero value arrives as true.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnConferenceMuted(uint confId, bool muted);

    /// <summary>
    /// Among the callback types, only OnConferenceRegister carries a requestId, in the same
    /// position that conferenceRegister takes its reqId.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnConferenceRegister(uint confId, uint requestId, ResponseCode code);

    /// <summary>
    /// OnConferenceRx and OnConferenceTx have identical signatures but are distinct delegate types,
    /// so each needs its own instance, field and SetSubscriber_ call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnConferenceRx(uint confId, bool mute, ResponseCode code);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnConferenceTx(uint confId, bool mute, ResponseCode code);

    /// <summary>
    /// Unlike the register reply, the unregister reply has no request id, so replies can be told
    /// apart only by confId.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnConferenceUnregister(uint confId, ResponseCode code);

    /// <summary>
    /// OnInitResponse, OnClientInitResponse and OnTerminateResponse each carry only a ResponseCode,
    /// yet they are separate types with separate subscriber functions, so subscribing one does not
    /// cover the others.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnInitResponse(ResponseCode code);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnTerminateResponse(ResponseCode code);

    /// <summary>
    /// participantId sits where muteConferenceParticipant takes its SoundSourceId, and mute follows
    /// the same 4-byte bool rule as OnConferenceMuted.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnMuteConferenceParticipant(uint confId, uint participantId, bool mute, ResponseCode code);

    /// <summary>
    /// Before the handler runs, the marshaller converts the native char pointer into a new managed
    /// string using the attribute's default character set. The handler never touches the native
    /// buffer, and a null pointer arrives as null.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnTextMessage(uint confId, uint senderId, string text);

    /// <summary>
    /// authorize is converted into a managed string in the same way as OnTextMessage's text; GetMd5
    /// takes a parameter with the same name.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRegistrationChallenge(string authorize, ResponseCode code);

    /// <summary>
    /// Registration and unregistration replies carry only a ResponseCode, with no user name or
    /// request id.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRegistrationResponse(ResponseCode code);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnUnregistrationResponse(ResponseCode code);

    /// <summary>
    /// Like OnVoiceRecordingComplete, this takes no arguments, so any state a handler needs must be
    /// kept on the managed side.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnVoicePlaybackComplete();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnVoiceRecordingComplete();

    /// <summary>
    /// caller arrives as a managed string. instId has the same uint type that acceptSession,
    /// rejectSession, muteRx, muteTx and closeSession take.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnSessionOffered(string caller, uint instId);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnSessionTerminated(uint instId);

    /// <summary>
    /// sessionEvent is passed by value, so its managed type must match the native parameter's size
    /// and layout; instId has the same type that startSession returns.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnStartSessionResponse(uint instId, StartSessionEvent sessionEvent, ResponseCode responseCode);

    /// <summary>
    /// These peer-to-peer mute replies have the same shape as the conference Tx and Rx replies, but
    /// they are keyed by instId rather than confId.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnMuteTx(uint instId, bool mute, ResponseCode code);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnMuteRx(uint instId, bool mute, ResponseCode code);

    /// <summary>
    /// StatusCode arrives as its underlying integer. C# enums are not range-checked, so a native
    /// value with no named member is still delivered to the handler.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnStatusChanged(StatusCode status);

    /// <summary>
    /// OnClientInitResponse is the type that SetSubscriber_OnClientInitResponse in the common
    /// section takes.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnClientInitResponse(ResponseCode responseCode);

    /// <summary>
    /// QoS callbacks identify the session by a signed int sessionIndex, the same type that setupQos
    /// and hangupQos take; port is an unsigned 16-bit value and ipAddress arrives as a managed
    /// string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnQosSetup(int sessionIndex, UInt16 port, string ipAddress);

    /// <summary>
    /// OnQosTimeout and OnQosTerminated carry only sessionIndex, with no code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnQosTimeout(int sessionIndex);

    /// <summary>
    /// errorCode, and notifyReason in OnQosNotify, are plain ints with no managed enum, so nothing
    /// on this side gives them meaning.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnQosError(int sessionIndex, int errorCode);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnQosNotify(int sessionIndex, int notifyReason);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnQosTerminated(int sessionIndex);

    /// <summary>
    /// OnQosGeneralError has the same signature as OnQosError but is a separate type with its own
    /// subscriber.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnQosGeneralError(int sessionIndex, int errorCode);

    /// <summary>
    /// Mono resolves this name per platform. On Android it loads libeigcwrapper.so, so the native
    /// library must ship under that file name.
    /// </summary>
    private const string DllName = "eigcwrapper";

    /// <summary>
    /// A delegate handed to a SetSubscriber_ call must stay referenced from managed code for as
    /// long as the native library may call it. The marshaller passes only a function pointer, so
    /// the garbage collector cannot see the native side's reference. If nothing managed holds the
    /// delegate, it can be collected and the next callback jumps into freed code. These static
    /// fields are where those references can live; keep each one assigned while its subscription is
    /// active.
    /// </summary>
    public static OnClientInitResponse mOnClientInitResponse;
    /// <summary>
    /// Each field only holds a reference. Assigning a new delegate here does not re-subscribe, so
    /// the SetSubscriber_ call must be repeated with the new instance.
    /// </summary>
    public static OnClientTerminated mOnClientTerminated;
    /// <summary>
    /// When replacing a subscription, pass the new delegate to SetSubscriber_ first and reassign
    /// the field afterwards. Reassigning first lets the old delegate be collected while the native
    /// side may still hold its pointer.
    /// </summary>
    public static OnStatusChanged mOnStatusChanged;
    public static OnVoiceRecordingComplete mOnVoiceRecordingComplete;
    public static OnVoicePlaybackComplete mOnVoicePlaybackComplete;

    /// <summary>
    /// These fields are public and static, so any code in the assembly can replace or clear them.
    /// Clearing one that is still subscribed leaves the native side pointing at a delegate that may
    /// be collected.
    /// </summary>
    public static OnRegistrationResponse mOnRegistrationResponse;
    public static OnUnregistrationResponse mOnUnregistrationResponse;
    public static OnRegistrationChallenge mOnRegistrationChallenge;

    /// <summary>
    /// There is one holder for each conference-section delegate type declared above, including the
    /// init and terminate replies.
    /// </summary>
    public static OnInitResponse mOnInitResponse;
    public static OnTerminateResponse mOnTerminateResponse;
    public static OnConferenceRegister mOnConferenceRegister;
    public static OnConferenceUnregister mOnConferenceUnregister;
    public static OnConferenceJoin mOnConferenceJoin;
    public static OnConferenceLeave mOnConferenceLeave;
    public static OnMuteConferenceParticipant mOnMuteConferenceParticipant;
    public static OnConferenceTx mOnConferenceTx;
    public static OnConferenceRx mOnConferenceRx;
    public static OnConferenceMuted mOnConferenceMuted;
    /// <summary>
    /// The handler for this field receives a raw pointer and a byte count rather than a typed
    /// object. Managed code decodes the bytes itself, for example by copying size bytes with
    /// Marshal.Copy.
    /// </summary>
    public static OnConferenceEvent mOnConferenceEvent;

    /// <summary>
    /// Text messages are subscribed through SetSubscriber_OnTextMessage in the conference section.
    /// </summary>
    public static OnTextMessage mOnTextMessage;

    /// <summary>
    /// Holders for peer-to-peer session callbacks, all keyed by instId.
    /// </summary>
    public static OnSessionOffered mOnSessionOffered;
    public static OnSessionTerminated mOnSessionTerminated;
    public static OnStartSessionResponse mOnStartSessionResponse;

    public static OnMuteTx mOnMuteTx;
    public static OnMuteRx mOnMuteRx;

    /// <summary>
    /// Holders for QoS callbacks, all keyed by sessionIndex.
    /// </summary>
    public static OnQosSetup mOnQosSetup;
    public static OnQosTimeout mOnQosTimeout;
    public static OnQosError mOnQosError;
    public static OnQosNotify mOnQosNotify;
    public static OnQosTerminated mOnQosTerminated;
    public static OnQosGeneralError mOnQosGeneralError;

    /*******************************************************************************
	 * Common APIs
	 * 
	 *******************************************************************************/

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void initClient(string proxy, string domainName, string serverName, string registrar, uint ssrc);

    /// <summary>
    /// terminateClient returns nothing, so its outcome can be observed only through a subscribed
    /// callback.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void terminateClient();

    /// <summary>
    /// dispatchListeners' int result is handed back to the caller as is; nothing in this class
    /// interprets it.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int dispatchListeners();

    /// <summary>
    /// bandwidt is a uint, so negative values cannot be expressed; its units are defined by the
    /// native library.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void setMaxBandwidth(uint bandwidt);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void setSoundAmplification(float ampl);

    /// <summary>
    /// A bool return is marshalled as a 4-byte value by default. The native function's return type
    /// has to match that width.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool startVoiceQualityTest(int durationOfRecording);

    /// <summary>
    /// Same 4-byte bool return as startVoiceQualityTest.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool interruptVoiceQualityTest();

    /// <summary>
    /// Call getNumInputDevices first and pass getInputDevice only indexes below its result. A count
    /// of zero means no index is valid.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int getNumInputDevices();

    /// <summary>
    /// The struct is returned by value, so MarshalledAudioDevice's layout must match the native
    /// struct field for field.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern MarshalledAudioDevice getInputDevice(int index);

    /// <summary>
    /// Output devices use the same count-then-index pattern. For example, with a count of 3 the
    /// valid indexes are 0, 1 and 2.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int getNumOutputDevices();

    /// <summary>
    /// Like getInputDevice, this returns the struct by value and relies on the same layout match.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern MarshalledAudioDevice getOutputDevice(int index);

    /// <summary>
    /// index is expected in the range 0 to getNumInputDevices() - 1.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int useInputDevice(int index);

    /// <summary>
    /// The returned struct is a value copy, so a later useInputDevice call does not change a result
    /// already read.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern MarshalledAudioDevice getActiveInputDevice();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern MarshalledAudioDevice getActiveOutputDevice();

    /// <summary>
    /// index is expected in the range 0 to getNumOutputDevices() - 1.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int useOutputDevice(int index);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void audioInputSetVolume(int sound_level);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void audioOutputSetVolume(int sound_level);

    /// <summary>
    /// The switch calls take no arguments and return nothing, so whether a switch took effect
    /// cannot be read from the call itself.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void AudioInputSwitchOn();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void AudioInputSwitchOff();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void AudioOutputSwitchOn();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void AudioOutputSwitchOff();

    /// <summary>
    /// Both strings are copied into temporary native strings with DllImport's default ANSI
    /// character set. The native side must not keep those pointers after it returns.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void setProperty(string name, string value);

    /// <summary>
    /// The caller owns the buffer behind value, and no size is passed. The buffer must be allocated
    /// large enough for any property value before the call and freed afterwards.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void getProperty(string name, IntPtr value);

    /// <summary>
    /// As with getProperty, md5_result points to a caller-allocated buffer of unstated length. The
    /// caller allocates it before the call and releases it after reading the result.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void GetMd5(string authorize, string ursname, string realm, string passwd, IntPtr md5_result);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ChallengeResponse(string key);

    /// <summary>
    /// Some subscriber functions below are marked public, but the class itself is internal, so none
    /// of them is reachable outside the assembly.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnClientInitResponse(OnClientInitResponse callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetSubscriber_OnClientTerminated(OnClientTerminated callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnStatusChanged(OnStatusChanged callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetSubscriber_OnVoiceRecordingComplete(OnVoiceRecordingComplete callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetSubscriber_OnVoicePlaybackComplete(OnVoicePlaybackComplete callback);

    /*******************************************************************************
     * Registration APIs
     * 
     *******************************************************************************/

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int registerUser(string userName, string password);

    /// <summary>
    /// registerChallenge takes only a user name, while registerUser also takes a password and
    /// returns an int.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void registerChallenge(string userName);

    /// <summary>
    /// unregisterUser returns nothing, so its outcome can be observed only through a callback such
    /// as OnUnregistrationResponse.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void unregisterUser();
    
    /// <summary>
    /// The returned level is a plain int whose scale is defined natively.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int getSpeakingLevel();

    /// <summary>
    /// VoiceFont is passed by value here and returned by value from getVoiceFont, so its managed
    /// layout must match the native type exactly. A mismatch corrupts values without throwing.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void setVoiceFont(VoiceFont voiceFont);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern VoiceFont getVoiceFont();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnRegistrationResponse(OnRegistrationResponse callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnUnregistrationResponse(OnUnregistrationResponse callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnRegistrationChallenge(OnRegistrationChallenge callback);

    /*******************************************************************************
     * Conference APIs
     * 
     *******************************************************************************/
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int initConference();

    /// <summary>
    /// Position and the three Vector arguments are passed by value, so each managed struct's field
    /// order and sizes must match the native ones.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void setListenerProperties(Position position, Vector velocity, Vector heading, Vector pitch);

    /// <summary>
    /// EaxEffect is passed by value, under the same layout rule as the listener structs.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void AddEffect(EaxEffect effect);

    /// <summary>
    /// count tells the native side how many elements to read from soundSources, so it must not
    /// exceed soundSources.Length. For example, an array of 8 sources with count 5 asks native to
    /// read only the first 5.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void setListenerAndSources(
        Position position,
        Vector velocity,
        Vector heading,
        Vector pitch,
        MarshalledSoundSource[] soundSources,
        int count);

    /// <summary>
    /// Takes the same array and count as setListenerAndSources, without the listener arguments, and
    /// the same count rule applies.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void setSoundSources(MarshalledSoundSource[] soundSources, int count);

    /// <summary>
    /// The levels array must hold at least MaxSize elements. The native side writes up to that many
    /// entries and reports the count in retNo. [Out] copies the written entries back into the
    /// managed array; elements past retNo keep their previous values.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void getSourceSoundLevels([Out, MarshalAs(UnmanagedType.LPArray)] SoundSourceLevel[] levels, int MaxSize, ref int retNo);

    /// <summary>
    /// serviceKey is passed as a bare pointer to the array's bytes, with no length. The native side
    /// decides how many bytes to read, so the array must be at least that long.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void conferenceRegister(ConferenceServiceType serviceType, uint confId, byte[] serviceKey, uint duration, uint maxSize, uint reqId);

    /// <summary>
    /// conferenceUnregister takes only confId, the same id given to conferenceRegister.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void conferenceUnregister(uint confId);

    /// <summary>
    /// serviceInstKey is passed like serviceKey in conferenceRegister, as a pointer with no length.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void conferenceJoin(uint confId, byte[] serviceInstKey);

    /// <summary>
    /// conferenceLeave likewise takes only the confId that was passed to conferenceJoin.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void conferenceLeave(uint confId);

    /// <summary>
    /// mute is marshalled as a 4-byte BOOL, so the native parameter must be 32 bits wide. The same
    /// holds for conferenceTx, conferenceRx, muteRx and muteTx.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void muteConferenceParticipant(uint confId, uint SoundSourceId, bool mute);

    /// <summary>
    /// conferenceTx and conferenceRx call their first parameter serviceId, but it has the same uint
    /// type as confId elsewhere.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void conferenceTx(uint serviceId, bool mute);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void conferenceRx(uint serviceId, bool mute);

    /// <summary>
    /// SetSpeakingLanguages takes a single string with no conference id, while SetListnerLanguages
    /// also takes a confId. The string format is defined natively.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSpeakingLanguages(string languages);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetListnerLanguages(uint confId, string languages);

    /// <summary>
    /// event_obj must point to size bytes of unmanaged memory. The caller allocates and frees it
    /// around this call.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void createConferenceEvent(uint confId, uint toId, IntPtr event_obj, uint size);

    /// <summary>
    /// text is copied into a temporary native string for the duration of the call; toId has the
    /// same uint type as createConferenceEvent's toId.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void sendTextMessage(uint confId, uint toId, string text);

    /// <summary>
    /// Each conference subscriber takes one delegate of the matching type; pass the instance held
    /// in the corresponding m-field.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnInitResponse(OnInitResponse callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnTerminateResponse(OnTerminateResponse callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnConferenceRegister(OnConferenceRegister callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnConferenceUnregister(OnConferenceUnregister callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnConferenceJoin(OnConferenceJoin callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnConferenceLeave(OnConferenceLeave callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnMuteConferenceParticipant(OnMuteConferenceParticipant callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnConferenceTx(OnConferenceTx callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnConferenceRx(OnConferenceRx callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnConferenceMuted(OnConferenceMuted callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnConferenceEvent(OnConferenceEvent callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnTextMessage(OnTextMessage callback);

    /*******************************************************************************
    * P2P APIs
    * 
    *******************************************************************************/

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint startSession(string remoteUser);

    /// <summary>
    /// closeSession takes a uint instId, the same type that startSession returns and
    /// OnSessionOffered delivers.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void closeSession(uint instId);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void muteRx(uint instId, bool mute);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void muteTx(uint instId, bool mute);
        
    /// <summary>
    /// acceptSession and rejectSession return int results directly, unlike closeSession, muteRx and
    /// muteTx, which return nothing.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int acceptSession(uint instId);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int rejectSession(uint instId);
    
    /// <summary>
    /// initP2p returns an int, as do initConference and initQos.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int initP2p();

    /// <summary>
    /// Peer-to-peer subscribers follow the same rule: each takes one delegate, which should be the
    /// instance stored in its mOn field.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnSessionOffered(OnSessionOffered callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnSessionTerminated(OnSessionTerminated callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnStartSessionResponse(OnStartSessionResponse callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnMuteTx(OnMuteTx callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnMuteRx(OnMuteRx callback);
    
    /// <summary>
    /// Same contract as getSourceSoundLevels: size the array to MaxSize and read only the first
    /// retNo entries after the call.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void getSourceFormants([Out, MarshalAs(UnmanagedType.LPArray)] SoundSourceFormant[] levels, int MaxSize, ref int retNo);

    /*******************************************************************************
    * QoS APIs
    * 
    *******************************************************************************/
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int initQos(string sipAddress);

    /// <summary>
    /// setupQos pairs a sessionIndex with a destination given as an IP string and an unsigned
    /// 16-bit port; the transport is passed by value and returns an int.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int setupQos(int sessionIndex, string toIp, UInt16 toPort, QoSTransport QoSTransport);

    /// <summary>
    /// hangupQos takes the same sessionIndex that was passed to setupQos and returns an int.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int hangupQos(int sessionIndex);

    /// <summary>
    /// Each QoS subscriber's delegate should stay stored in its mOnQos field for as long as the
    /// subscription is active.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnQosSetup(OnQosSetup callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnQosTimeout(OnQosTimeout callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnQosError(OnQosError callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnQosNotify(OnQosNotify callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnQosTerminated(OnQosTerminated callback);

    /// <summary>
    /// OnQosGeneralError has its own subscriber even though its signature matches OnQosError's, so
    /// subscribing one does not deliver the other.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SetSubscriber_OnQosGeneralError(OnQosGeneralError callback);

};

}
