/// <summary>
/// Declares what a conference manager offers: creating team or lecture conferences from a request
/// ID, duration and team size, with or without a ConferenceKey. It also covers re-registering,
/// terminating, joining and leaving conferences, muting transmit or receive, listing conferences
/// and voice sources, and reporting start and join state.
/// </summary>
public interface ConferenceManagerI
{
	void CreateTeamConference(uint requestID, uint duration, uint teamSize);
	void CreateTeamConference(ConferenceKey key, uint RequestID, uint duration, uint TeamSize);
	void CreateLectureConference(uint RequestID, uint duration, uint TeamSize);
	void CreateLectureConference(ConferenceKey key,uint RequestID, uint duration, uint TeamSize);
	void ReRegisterTeam(Conference conference, uint duration,uint TeamSize);
	void ReRegisterLecture(Conference conference, uint duration, uint TeamSize);
	void TerminateConference(Conference conference);
	void JoinConference(Conference conference);
	void LeaveConference(Conference conference);
	void LeaveAllConferences();
        void ConferenceTx(Conference conference, bool mute);
        void ConferenceRx(Conference conference, bool mute);
        /// <summary>
        /// Unlike the other mute calls, this one takes numeric conference and participant IDs
        /// rather than a Conference.
        /// </summary>
        void MuteConferenceParticipant(uint confID, uint participantID, bool mute);
        Conference[] GetAllConferences();
        VoiceSource[] GetAllVoiceSources();
        void AddVoiceSource(VoiceSource voiceSource);
        bool RemoveVoiceSource(VoiceSource voiceSource);

	bool IsStarted { get; }
	bool HasJoinedConference { get; }
}
