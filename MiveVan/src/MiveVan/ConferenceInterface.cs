using System;
using System.Collections.Generic;
using System.Linq;

namespace MiveVan
{
    /// <summary>
    /// Creates the interface to the conference used for audio and video streaming between clients.
    /// </summary>
    ///
    public sealed class ConferenceInterface
    {
    #region APIs

        /// <summary>
        /// With an internal constructor, code outside this assembly cannot create instances and
        /// must obtain one from elsewhere in the library.
        /// </summary>
        internal ConferenceInterface() { }

    /**
     * <summary>
     * <p>Initializes the <code>ConferenceInterface</code> object for accessing EIGC Conference services.
     * Sets presence subscription related parameters.
     * The invocation of this method causes a callback OnInitResponse from {@link ConferenceListener} to be made.</p>
     * </summary>
     *
     * <param>param1 listener  Instance of {@link ConferenceListener}</param>
     *
     * <returns>false if
     *  <ul>
     *  <li> The conference API is already initialized</li>
     *  <li> Illegal parameter</li>
     *  </ul>
     *</returns>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public bool Init(ConferenceListener listener)
        {
            // The listener is installed before the native init so that OnInitResponse finds it
            // whenever it fires. It stays installed even when false is returned. Passing null
            // turns every conference event into a no-op.
            CallbackDispatcher.ConferenceCallbackListener = listener;

            int retval = NativeInterface.initConference();

            // Only a positive native result counts as success; zero and negative values both give
            // false.
            if (retval > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


    /**
     * <summary>
     * <p>Sets the sound source position, orientation and velocity preceptions related to listener.
     * The invocation of this method have no callback.</p>
     * </summary>
     *
     * <param>param1 position  Position of the sound source relatively to listner</param>
     * <param>param2 velocity  Velocity of the sound source relatively to listner</param>
     * <param>param3 heading  Heading orientation of the sound source relatively to listner</param>
     * <param>param4 pitch  Pitch orientation of the sound source relatively to listner</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public void SetListenerProperties(Position position, Vector velocity, Vector heading, Vector pitch)
        {
            NativeInterface.setListenerProperties(position, velocity, heading, pitch);
        }

    /**
     * <summary>
     * <p>Set audio effect to all streams</p>
     * </summary>
     *
     * <param>param1 eaxEffect  EAX audio effect</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF" />
     */

        public void AddEffect(EaxEffect eaxEffect)
        {
            NativeInterface.AddEffect(eaxEffect);
        }

    /**
     * <summary>
     * <p>Set listner position and orientation</p>
     * </summary>
     *
     * <param>param1 position  Position related to an object in the 3D space.</param>
     * <param>param2 velocity  Velocity represents the /dX, /dY, /dZ of the position given.</param>
     * <param>param3 heading  Heading represent the /dX, /dY, /dZ of heading given.</param>
     * <param>param4 pitch  Pitch represent the /dX, /dY, /dZ of pitch given.</param>
     * <param>param5 soundSources  SoundSource represents a sound source, any type of objects that generates sound, sound sources are in the 3D space.</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public void SetListenerAndSources(Position position, Vector velocity, Vector heading, Vector pitch, List<SoundSource> soundSources)
        {
            // Each SoundSource is converted to its marshalled struct form. The native call
            // receives the array plus a count that always equals its length. An empty list sends a
            // zero-length array with count 0. A null list throws before any native call.
            MarshalledSoundSource[] array = new MarshalledSoundSource[soundSources.Count];
            for (int i = 0; i < soundSources.Count; ++i)
            {
                array[i] = soundSources[i].ToMarshalledStruct();
            }
            NativeInterface.setListenerAndSources(position, velocity, heading, pitch, array, soundSources.Count);
        }

    /**
     * <summary>
     * <p>Set the sound sources of the conference call.</p>
     * </summary>
     *
     * <param>param1 soundSources  SoundSource represents a sound source, any type of objects that generates sound, sound sources are in the 3D space.</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public void SetSoundSources(List<SoundSource> soundSources)
        {
            // This uses the same conversion as SetListenerAndSources, without the listener
            // position and orientation.
            MarshalledSoundSource[] array = new MarshalledSoundSource[soundSources.Count];
            for (int i = 0; i < soundSources.Count; ++i)
            {
                array[i] = soundSources[i].ToMarshalledStruct();
            }
            NativeInterface.setSoundSources(array, soundSources.Count);
        }

    /**
     * <summary>
     * <p>Set the given number of sound sources of the conference call.</p>
     * </summary>
     *
     * <param>param1 soundSources  soundSources must contains the number of allocated IDs to prevent overflow.</param>
     * <param>param2 count  count contain the amount of soundSources allocate.</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public void SetSoundSources(SoundSource[] soundSources, int count)
        {
            // count sets how many leading elements are sent. A value above soundSources.Length
            // throws IndexOutOfRangeException, and a negative value throws OverflowException, both
            // before the native call. Elements past count are ignored, so a larger reused array
            // can be passed.
            MarshalledSoundSource[] array = new MarshalledSoundSource[count];
            for (int i = 0; i < count; ++i)
            {
                array[i] = soundSources[i].ToMarshalledStruct();
            }
            NativeInterface.setSoundSources(array, count);
        }

    /**
     * <summary>
     * <p>Get the sound level for the number of sound sources given registered in the conference call.</p>
     * </summary>
     *
     * <returns>List&lt; SoundSourceLevel &gt;  List of given sound sources sound level.</returns>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public List<SoundSourceLevel> GetSourceSoundLevels()
        {
            // The native call fills a fixed 400-slot buffer, and its capacity argument must stay
            // equal to the array length. The returned count is not used. Instead, the buffer is
            // filtered on SoundSourceId != 0, so at most 400 entries come back and an entry with
            // ID 0 is never reported.
            SoundSourceLevel[] list = new SoundSourceLevel[400];
            int count = 0;
            NativeInterface.getSourceSoundLevels(list, 400, ref count);
            // ToList and FindAll each build a new list, so the caller gets a fresh list on every
            // call.
            List<SoundSourceLevel> sourceLevelList = list.ToList();
            return sourceLevelList.FindAll(l => l.SoundSourceId != 0);
        }

    /**
     * <summary>
     * <p>Initializes the <code>registerConference</code>.Registers the conference according to the required service type and service instance key,
     * Conference can be established using Gateway or MRF, which is represented by the service instance key for Gateway or Media Resource Function for MRF.
     * The conference can be created using multicast and unicast.To create conference in multicast mode, duration must be more than 0 and in
     * unicast mode the multicast role ICE parameter must be set to unicast during creation.Once the conference is created, other see the
     * conference stanza and can join the conference by calling the joinConference command.</p>
     * </summary>
     *
     * <param>param1 serviceType  one of nativeConferenceServiceType's</param>
     * <param>param2 confId  Conference identifier</param>
     * <param>param3 serviceInstKey  An opaque pointer to the Media Resource Function (MRF) or the Gateway (GW) identifying the service instance in which the conference is created: null for the MRF service; or the service instance key provided by the GW.</param>
     * <param>param4 duration  Specifies the amount of time in milliseconds that the conference bridge is maintained.In the multicast case this parameter should be set to > 0. In the unicast case the BRIDGE_MULTICAST_ROLE ICE setting must be set to unicast during initialization of the process. When initialized in unicast mode this parameter can be set to 0</param>
     * <param>param5 maxSize  Specifies the maximum number of participants allowed in the conference. It must be between 1 and 100.</param>
     * <param>param6 requestId  Specifies a conference request id so that the application can detect which of mutliple conferences was created.</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public void ConferenceRegister(ConferenceServiceType serviceType, uint confId, byte[] serviceInstKey, uint duration, uint maxSize, uint requestId)
        {
            // Arguments go straight to native code. The outcome arrives later through
            // OnConferenceRegister, which carries confId and requestId back so that concurrent
            // registrations can be told apart.
            NativeInterface.conferenceRegister(serviceType, confId, serviceInstKey, duration, maxSize, requestId);
        }

    /**
     * <summary>
     * <p>Initializes the <code>unregisterConference</code>.Unregisters the conference that is created before ending the conference.
     * The invocation of this method leads to the <code>OnConferenceUnregister</code> in <code>ConferenceListener</code> to be made. </p>
     * </summary>
     *
     * <param>param1 confId  Conference identifier</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public void ConferenceUnregister(uint confId)
        {
            NativeInterface.conferenceUnregister(confId);
        }

    /**
     * <summary>
     * <p>Initializes the <code>joinConference</code>.Joins the conference that is already created by <code>conferenceRegister</code>.
     * The conferenceJoin takes two main parameters confId and serviceInstKey, the confId is used to identify the conference in which to join.
     * The service instance key represents the identifier of the service instance where the conferencing service object is to be centered.
     * For example it is the SIP dialog identifier for a gateway conferencing service. The invocation of this method leads to the
     * <code>OnConferenceJoin</code> in <code>ConferenceListener</code> to be made. </p>
     * </summary>
     *
     * <param>param1 confId  Conference identifier</param>
     * <param>param2 serviceInstKey  service instance Id where the conferencing service object is to be centered, indicated in a opaque pointer. This must be a sip-dialog is in case of gateway conferencing service.</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public void ConferenceJoin(uint confId, byte[] serviceInstKey)
        { 
            // Nothing is returned here. Success or failure is known only from the ResponseCode in
            // OnConferenceJoin.
            NativeInterface.conferenceJoin(confId, serviceInstKey);
        }

    /**
     * <summary>
     * <p>Initializes the <code>leaveConference</code>.Leaves the conference that is already joined by the other resource.
     * The invocation of this method leads to the <code>OnConferenceLeave</code> in 
     * <code>ConferenceListener</code> to be made. </p>
     * </summary>
     *
     * <param>param1 confId  Conference identifier</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public void ConferenceLeave(uint confId)
        {
            NativeInterface.conferenceLeave(confId);
        }

    /**
     * <summary>
     * <p>Initializes the <code>MuteConferenceParticipant</code>.Mute a particular participant in the conference by using the participant id. The conference unique id is required to identify the conference.
     * The invocation of this method leads to the <code>OnMuteConferenceParticipant</code> in <code>ConferenceListener</code> to be made. </p>
     * </summary>
     *
     * <param>param1 confId  Conference identifier</param>
     * <param>param2 participantId  Participant id of the participant in the conference to be muted.</param>
     * <param>param3 mute  true for mute, false for unmute</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public void MuteConferenceParticipant(uint confId, uint participantId, bool mute)
        {
            NativeInterface.muteConferenceParticipant(confId, participantId, mute);
        }

    /**
     * <summary>
     * <p>Initializes the <code>createConferenceEvent</code>.Create bidirectional events between conference service and client, these events are regarded as conference state events in MRF.
     * The invocation of this method leads to the <code>OnConferenceEvent</code> in <code>ConferenceListener</code> to be made. </p>
     * </summary>
     *
     * <param>param1 confId  Conference identifier</param>
     * <param>param2 toId  Instance identifier of the event</param>
     * <param>param3 event_obj  nativeConferenceEventObjType object</param>
     * <param>param4 size  Size of the event object</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public void CreateConferenceEvent(uint confId, uint toId, IntPtr event_obj, uint size)
        {
            // event_obj and size are forwarded unchanged. Nothing here checks that size matches
            // the buffer at event_obj.
            NativeInterface.createConferenceEvent(confId, toId, event_obj, size);
        }

    /**
     * <summary>
     * <p>Initializes the <code>sendTextMessage</code>.Send text to participant of the conference.
     * The invocation of this method leads to the <code>OnTextMessage</code> in <code>ConferenceListener</code> to be made. </p>
     * </summary>
     *
     * <param>param1 confId  Conference identifier</param>
     * <param>param2 toId  Participant to send the text.</param>
     * <param>param3 text  Message text.</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public void SendTextMessage(uint confId, uint toId, string text)
        {
            NativeInterface.sendTextMessage(confId, toId, text);
        }

    /**
     * <summary>
     * <p>Initializes the <code>conferenceTx</code>.Conference transmission (talking).
     * The invocation of this method leads to the callback <code>OnConferenceTx</code> from
     * <code>ConferenceListener</code> to be made. </p>
     * </summary>
     *
     * <param>param1 confId  Conference identifier</param>
     * <param>param2 mute  TRUE for mute, FALSE for unmute</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public void ConferenceTx(uint confId, bool mute)
        {
            NativeInterface.conferenceTx(confId, mute);
        }

    /**
     * <summary>
     * <p>Initializes the <code>conferenceRx</code>.Conference reception (listening)
     * The invocation of this method leads to the callback <code>OnConferenceRx</code> from
     * <code>ConferenceListener</code> to be made. </p>
     * </summary>
     *
     * <param>param1 confId  Conference identifier</param>
     * <param>param2 mute  TRUE for mute, FALSE for unmute</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF"/>
     */
        public void ConferenceRx(uint confId, bool mute)
        {
            NativeInterface.conferenceRx(confId, mute);
        }

    /**
     * <summary>
     * <p>Specifies the preferred languages spoken by this user in the conference.</p>
     * </summary>
     *
     * <param>param1 languages  One or more languages separted by blanks.</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF" />
     */
        public void SetSpeakingLanguages(string languages)
        {
            NativeInterface.SetSpeakingLanguages(languages);
        }

    /**
     * <summary>
     * <p>Request a mixed audio stream from the languages specified.
     * Should include the languages that the calling user wants to listen to.
     * The string should not include i.e. EN-US and EN-GB but only EN since all countries
     * of a certain language are included by specifying the language.
     * All countries for a language would be EN-AU, EN-US, EN-GB etc.
     * If a language is not available in the conference, will it be mixed with following priority
     * given to the confId parameter using the following algoritm:
     * 1) Speaking language where the participant is the only recipient
     * 2) English
     * 3) French
     * 4) German</p>
     * </summary>
     *
     * <param>param1 confId  Conference identifier.</param>
     * <param>param2 languages  One or more languages representing the mixed audio specified by the sender.</param>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF" />
     */
        public void SetListnerLanguages(uint confId, string languages)
        {
            // languages is forwarded as a single string; no splitting or validation happens here.
            NativeInterface.SetListnerLanguages(confId, languages);
        }

    /**
     * <summary>
     * <p>Get sound formants currently active in conference.</p>
     * </summary>
     *
     * <returns>List&lt;SoundSourceFormant&gt;  List of all sound formants.</returns>
     *<remarks type="sync">Synchronous</remarks>
     *<platform type="MRF" />
     */
        public List<SoundSourceFormant> GetSourceFormants()
        {
            // This follows the same pattern as GetSourceSoundLevels: a 400-slot buffer, the count
            // ignored, and entries whose SoundSourceId is 0 dropped.
            SoundSourceFormant[] list = new SoundSourceFormant[400];
            int count = 0;
            NativeInterface.getSourceFormants(list, 400, ref count);
            List<SoundSourceFormant> sourceFormantList = list.ToList();
            return sourceFormantList.FindAll(l => l.SoundSourceId != 0);
        }

        #endregion
    }

}
