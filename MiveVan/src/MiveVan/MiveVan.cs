using System;
using UnityEngine;

namespace MiveVan
{
    /// <summary>
    /// Shares OnInitResponse, OnStatusChanged and OnTerminated with EigcSessionListener, plus voice
    /// recording and playback completion callbacks.
    /// </summary>
    public interface ClientListener
    {
        void OnInitResponse(ResponseCode code);

        void OnTerminated();

        void OnStatusChanged(StatusCode status);

	   /**
	    * Called when a voice recording as ended due to error or maximum recording time.  
	    * @see eigc_voice_start_recording
	    */ 
        void OnVoiceRecordingComplete();

	   /**
	    * Called when voice playback has completed.
	    * @see eigc_voice_play_voice_message
	    */ 
        void OnVoicePlaybackComplete();
    }

    public interface ConferenceListener
    {
	    void OnInitResponse(ResponseCode code);

	    void OnTerminateResponse(ResponseCode code);

	    /// <summary>
	    /// Carries the request id alongside the conference id so a reply can be matched to its
	    /// request.
	    /// </summary>
	    void OnConferenceRegister(uint confId, uint requestId, ResponseCode code);
	    void OnConferenceUnregister(uint confId, ResponseCode code);

	    /**
	    * A response concerning a confernece join request.  
	    * @see eigc_conference_join
	    */ 
	    void OnConferenceJoin(uint confId, ResponseCode code);

	    /**
	    * A response concerning a conference leave request.  
	    * @see eigc_conference_leave
	    */ 
	    void OnConferenceLeave(uint confId, ResponseCode code);

	    /**
	    * A response concerning a participant mute request.  
	    */ 
	    void OnMuteConferenceParticipant(uint confId, uint participantId, bool mute, ResponseCode code);

	    void OnConferenceTx(uint confId, bool mute, ResponseCode code);

	    void OnConferenceRx(uint confId, bool mute, ResponseCode code);

	    void OnConferenceMuted(uint confId, bool muted);

	    /// <summary>
	    /// The event is passed as a native pointer plus its byte size, not as a managed object.
	    /// </summary>
	    void OnConferenceEvent(uint confId, uint senderId, IntPtr event_obj, uint size);

	    void OnTextMessage(uint confId, uint senderId, string text);
    }

    /// <summary>
    /// No access modifier, so this enum is internal to its assembly. Implicit values run from
    /// BINAURAL = 0 to AUDIO_RENDERING_7_1 = 5.
    /// </summary>
    enum AudioRenderingMode
    {
	    AUDIO_RENDERING_BINAURAL = 0, // Binaural

	    AUDIO_RENDERING_MONO, // Panned to the center position

	    AUDIO_RENDERING_STEREO,  

	    AUDIO_RENDERING_LRC,   

	    AUDIO_RENDERING_5_1,

	    AUDIO_RENDERING_7_1
    }

    /// <summary>
    /// Numbering starts at 1, so default(ConferenceServiceType) is 0, which is not a named member.
    /// </summary>
    public enum ConferenceServiceType
    {
        TEAM = 1,
        LECTURE = 2,
        UNKNOWN = 3,
    }


}
