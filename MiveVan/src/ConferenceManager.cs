/*
 * Keeps the local client's view of voice conferences and passes requests and replies between the
 * game and the MiveVan conference interface. Calls such as create, join, leave, terminate and mute
 * only send a request, and the matching listener callbacks later update the dictionaries and
 * report the outcome through Unity SendMessage on the voice chat manager. Voice sources registered
 * here are pushed each frame by Update: the owner becomes the listener and all others become
 * positioned sound sources, with z negated. Start requires an owner voice source to be added
 * first, and IsStarted only becomes true once OnInitResponse reports OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using MiveVan;

public class ConferenceManager : ConferenceManagerI, ConferenceListener
{
	public float SoundLevelUpdateInterval = 0.2f;
	float SoundLevelUpdateTimer = 0.0f;

	/// <summary>
	/// Uses the ID comparer, so two VoiceSource objects with the same ID count as one entry, and
	/// Contains and Remove match by ID rather than by reference.
	/// </summary>
	HashSet<VoiceSource> voiceSources = new HashSet<VoiceSource>(new VoiceSourceIDComparer());

	/// <summary>
	/// Register requests awaiting a reply, keyed by the caller's request ID, because the conference
	/// ID is only known once OnConferenceRegister arrives.
	/// </summary>
	Dictionary<uint, Conference> conferencesPendingCreation = new Dictionary<uint, Conference>();
	/// <summary>
	/// Conferences registered by this client; TerminateConference refuses any conference not found
	/// here.
	/// </summary>
	List<Conference> createdConferences = new List<Conference>();
	/// <summary>
	/// Conferences currently created or joined, keyed by conference ID; the Rx and Tx callbacks
	/// look conferences up here.
	/// </summary>
	Dictionary<uint, Conference> conferences = new Dictionary<uint, Conference>();
	/// <summary>
	/// Join requests awaiting OnConferenceJoin, keyed by conference ID; an entry moves to
	/// conferences on success and is dropped on failure.
	/// </summary>
	Dictionary<uint, Conference> pendingJoins = new Dictionary<uint, Conference>();

	// Events and response methods

	public delegate void OnConnectedEvent();
	/// <summary>
	/// Raised from OnInitResponse when the interface first reports OK.
	/// </summary>
	public event OnConnectedEvent OnConnected;
	public delegate void OnFailedToConnectEvent(ResponseCode errorCode);
	/// <summary>
	/// Raised from OnFailedToConnect with the non-OK code from OnInitResponse.
	/// </summary>
	public event OnFailedToConnectEvent OnFailedToConnect;

	VoiceChatManager voiceChat;

	// Meta

	public ConferenceManager(VoiceChatManager voiceChat)
	{
		this.voiceChat = voiceChat;
	}

	// Properties

	public VoiceSource OwnerVoiceSource
	{
		get;
		private set;
	}

	public bool IsStarted
	{
		get;
		private set;
	}

	public bool HasJoinedConference
	{
		get;
		private set;
	}

	/// <summary>
	/// Returns false without calling Init if already started or if no owner voice source has been
	/// added; otherwise returns whether Init accepted the request, and the actual start is
	/// confirmed later by OnInitResponse.
	/// </summary>
	public bool Start()
	{
		if (IsStarted)
		{
			EigcLog.Warning(Time.timeSinceLevelLoad + ": ConferenceManager::Start(): Conference Manager already started");
			return false;
		}

		if (OwnerVoiceSource == null)
		{
			EigcLog.Error(Time.timeSinceLevelLoad + ": ConferenceManager::Start(): No owner voice InitializeEIGCConferenceInterface set");
			return false;
		}

		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::Start(): Starting conference manager");

		return InitializeEIGCConferenceInterface();
	}

	/// <summary>
	/// Sends a leave request for every known conference, then clears all state at once, so leave
	/// replies that arrive afterwards fail the ContainsKey checks and are ignored.
	/// </summary>
	public void Stop()
	{
		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::Stop(): Stopping conference manager");

		LeaveAllConferences();
		ResetState();
	}

	/// <summary>
	/// Does nothing until both the voice chat is connected and init has been confirmed; listener
	/// and source positions are pushed only while in a conference, but parameters and sound levels
	/// update whenever started.
	/// </summary>
	public void Update(float deltaTime)
	{
		if (voiceChat.IsConnected && IsStarted)
		{
			if (HasJoinedConference)
			{
				if (OwnerVoiceSource != null)
				{
					SetListener();
				}

				SetSoundSources();
			}

			foreach (VoiceSource voiceSource in voiceSources)
			{
				voiceSource.UpdateParameters();
			}

			UpdateSoundLevels();
		}
	}

	/// <summary>
	/// Builds a key from the session credentials and the current hour before registering a team
	/// conference.
	/// </summary>
	public void CreateTeamConference(uint RequestID, uint duration, uint TeamSize)
	{
		ConferenceKey Key	= CreateDummyKey();
		CreateTeamConference(Key, RequestID, duration, TeamSize);
	}

	public void CreateTeamConference(ConferenceKey key, uint RequestID, uint duration, uint TeamSize)
	{
		CreateConference(ConferenceServiceType.TEAM, key, RequestID, duration, TeamSize);
	}

	public void CreateLectureConference(uint RequestID, uint duration, uint TeamSize)
	{
		ConferenceKey Key	= CreateDummyKey();
		CreateLectureConference(Key, RequestID, duration, TeamSize);
	}

	public void CreateLectureConference(ConferenceKey key, uint RequestID, uint duration, uint TeamSize)
	{
		CreateConference(ConferenceServiceType.LECTURE, key, RequestID, duration, TeamSize);
	}

	/// <summary>
	/// Re-registers an existing conference using its own key, request ID and conference ID, instead
	/// of the default ID 0 that a new conference uses.
	/// </summary>
	public void ReRegisterTeam(Conference conference, uint duration, uint TeamSize) {
		CreateConference(ConferenceServiceType.TEAM, conference.Key, conference.RequestID, duration, TeamSize, conference.ID);
	}

	public void ReRegisterLecture(Conference conference, uint duration, uint TeamSize) {
		CreateConference(ConferenceServiceType.LECTURE, conference.Key, conference.RequestID, duration, TeamSize, conference.ID);
	}

	/// <summary>
	/// A null key logs an error and sends nothing. A repeated RequestID overwrites the earlier
	/// pending entry, so only the latest request with that ID can be matched when replies arrive.
	/// </summary>
	private void CreateConference(ConferenceServiceType type, ConferenceKey key, uint RequestID, uint duration, uint TeamSize, uint ConfID = 0)
	{
		if (key == null)
		{
			EigcLog.Error(Time.timeSinceLevelLoad + ": ConferenceManager::CreateConference(): key is null");
			return;
		}

		conferencesPendingCreation[RequestID] = new Conference(ConfID, key, RequestID);
		MiveVan.Client.Instance.GetConferenceInterface().ConferenceRegister(type, ConfID, key.Key, duration, TeamSize, RequestID);
	}

	/// <summary>
	/// Records the conference both as created by this client and as active, then notifies receivers
	/// of the voice chat manager.
	/// </summary>
	private void OnConferenceCreated(Conference conference, uint RequestID)
	{
		createdConferences.Add(conference);
		conferences[conference.ID] = conference;
		voiceChat.SendMessage("OnConferenceCreated", conference, SendMessageOptions.DontRequireReceiver);
	}

	private void OnFailedToCreateConference(Conference conference, MiveVan.ResponseCode errorCode)
	{
		ConferenceError error = new ConferenceError(conference.ID, conference.RequestID, conference.Key, errorCode);

		voiceChat.SendMessage("OnFailedToCreateConference", error, SendMessageOptions.DontRequireReceiver);
	}

	/// <summary>
	/// Checks run in order: null, ID 1, then whether this client created it. Only then is an
	/// unregister request sent, and the conference stays in the collections until
	/// OnConferenceUnregister reports OK.
	/// </summary>
	public void TerminateConference(Conference conference)
	{
		if (conference == null)
		{
			EigcLog.Error(Time.timeSinceLevelLoad + ": ConferenceManager::TerminateConference(): Conference is null");
			return;
		}

		// The log message states that conference ID 1 is static in EIGC, so it is never sent for
		// unregistering.
		if (conference.ID == 1)
		{
			EigcLog.Error(Time.timeSinceLevelLoad + ": ConferenceManager::TerminateConference(): Cannot terminate proximity (ConfID == 1): it is static in EIGC");
			return;
		}

		if (!createdConferences.Contains(conference))
		{
			EigcLog.Error(Time.timeSinceLevelLoad + ": ConferenceManager::TerminateConference(): Conference not created by local user");
			return;
		}

		MiveVan.Client.Instance.GetConferenceInterface().ConferenceUnregister(conference.ID);
	}

	private void OnConferenceTerminated(Conference conference)
	{
		voiceChat.SendMessage("OnConferenceTerminated", conference, SendMessageOptions.DontRequireReceiver);
	}

	private void OnFailedToTerminateConference(Conference conference, MiveVan.ResponseCode errorCode)
	{
		ConferenceError error = new ConferenceError(conference.ID, conference.RequestID, conference.Key, errorCode);
		
		voiceChat.SendMessage("OnFailedToTerminateConference", error, SendMessageOptions.DontRequireReceiver);
	}

	/// <summary>
	/// Requires a non-null conference and key. It stores a new Conference built from the same ID,
	/// key and request ID, and that copy, not the caller's object, is the one later added to
	/// conferences and sent to receivers.
	/// </summary>
	public void JoinConference(Conference conference)
	{
		if (conference == null)
		{
			EigcLog.Error(Time.timeSinceLevelLoad + ": ConferenceManager::JoinConference(): Conference is null");
			return;
		}

		if (conference.Key == null)
		{
			EigcLog.Error(Time.timeSinceLevelLoad + ": ConferenceManager::JoinConference(): Key is null");
			return;
		}

		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::JoinConference(): Joining " + conference.ID);

		pendingJoins[conference.ID] = new Conference(conference.ID, conference.Key, conference.RequestID);

		MiveVan.Client.Instance.GetConferenceInterface().ConferenceJoin(conference.ID, conference.Key.Key);
	}

	private void OnConferenceJoined(Conference conference)
	{
		voiceChat.SendMessage("OnConferenceJoined", conference, SendMessageOptions.DontRequireReceiver);
	}

	private void OnFailedToJoinConference(Conference conference, MiveVan.ResponseCode errorCode)
	{
		ConferenceError error = new ConferenceError(conference.ID, conference.RequestID, conference.Key, errorCode);
		
		voiceChat.SendMessage("OnFailedToJoinConference", error, SendMessageOptions.DontRequireReceiver);
	}

	/// <summary>
	/// Clears the owner and flags as well as every collection; the owner must be added again before
	/// Start can succeed.
	/// </summary>
	public void ResetState()
	{
		IsStarted = false;
		OwnerVoiceSource = null;
		HasJoinedConference = false;

		voiceSources.Clear();
		conferences.Clear();
		createdConferences.Clear();
		pendingJoins.Clear();
		conferencesPendingCreation.Clear();
	}

	/// <summary>
	/// Only sends the request; removal from the collections and the HasJoinedConference update
	/// happen in OnConferenceLeave.
	/// </summary>
	public void LeaveConference(Conference conference)
	{
		if (conference == null)
		{
			EigcLog.Error(Time.timeSinceLevelLoad + ": ConferenceManager::LeaveConference(): Conference is null");
			return;
		}

		MiveVan.Client.Instance.GetConferenceInterface().ConferenceLeave(conference.ID);
	}

	/// <summary>
	/// Safe to loop over conferences here because LeaveConference only sends a request and never
	/// removes entries itself.
	/// </summary>
	public void LeaveAllConferences()
	{
		foreach(KeyValuePair<uint, Conference> d in conferences) {
			LeaveConference(d.Value);
		}
	}

	public void ConferenceTx(Conference conference, bool mute) {
		MiveVan.Client.Instance.GetConferenceInterface().ConferenceTx(conference.ID, mute);
	}

	public void ConferenceRx(Conference conference, bool mute) {
		MiveVan.Client.Instance.GetConferenceInterface().ConferenceRx(conference.ID, mute);
	}

	public void MuteConferenceParticipant(uint confID, uint participantID, bool mute) {
		MiveVan.Client.Instance.GetConferenceInterface().MuteConferenceParticipant(confID, participantID, mute);
	}

	/// <summary>
	/// Returns a new array, so callers may keep it while the dictionary changes.
	/// </summary>
	public Conference[] GetAllConferences()
	{
		List<Conference> a	= new List<Conference>();
		foreach(KeyValuePair<uint, Conference> d in conferences) {
			a.Add(d.Value);
		}
		return a.ToArray();
	}

	public VoiceSource[] GetAllVoiceSources()
	{
		return voiceSources.ToArray();
	}

	private void OnConferenceLeft(Conference conference)
	{
		voiceChat.SendMessage("OnConferenceLeft", conference, SendMessageOptions.DontRequireReceiver);
	}

	private void OnFailedToLeaveConference(Conference conference, MiveVan.ResponseCode errorCode)
	{
		ConferenceError error = new ConferenceError(conference.ID, conference.RequestID, conference.Key, errorCode);
		
		voiceChat.SendMessage("OnFailedToLeaveConference", error, SendMessageOptions.DontRequireReceiver);
	}

	/// <summary>
	/// Checks run in order: null, missing ID, duplicate ID, then a second owner. Each failure logs
	/// and leaves the set unchanged, so at most one owner is ever set.
	/// </summary>
	public void AddVoiceSource(VoiceSource voiceSource)
	{
		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::AddVoiceSource(): Adding voice source " + voiceSource);

		if (voiceSource == null)
		{
			EigcLog.Error(Time.timeSinceLevelLoad + ": ConferenceManager::AddVoiceSource(): Voice Source is null");
			return;
		}

		if (!voiceSource.HasID)
		{
			EigcLog.Error(Time.timeSinceLevelLoad + ": ConferenceManager::AddVoiceSource(): Voice source has no ID");
			return;
		}

		if (voiceSources.Contains(voiceSource))
		{
			EigcLog.Warning(Time.timeSinceLevelLoad + ": ConferenceManager::AddVoiceSource(): Voice source with ID " + voiceSource.ID + " already added");
			return;
		}

		if (voiceSource.IsOwner)
		{
			if (OwnerVoiceSource != null)
			{
				EigcLog.Error(Time.timeSinceLevelLoad + ": ConferenceManager::AddVoiceSource(): More than one voice source cannot be owner");
				return;
			}

			EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::AddVoiceSource(): Setting voice source owner to " + voiceSource);
			OwnerVoiceSource = voiceSource;
		}

		voiceSources.Add(voiceSource);
	}

	/// <summary>
	/// Clears the owner when the IDs match, even if the set did not contain the source; returns
	/// whether the set actually removed an entry with that ID.
	/// </summary>
	public bool RemoveVoiceSource(VoiceSource voiceSource)
	{
		if (voiceSource == null)
		{
			EigcLog.Error(Time.timeSinceLevelLoad + ": ConferenceManager::RemoveVoiceSource(): Voice Source is null");
			return false;
		}

		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::RemoveVoiceSource(): Removing voice source " + voiceSource);

		if (OwnerVoiceSource != null && voiceSource.ID == OwnerVoiceSource.ID)
		{
			EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::RemoveVoiceSource(): Resetting owner voice source");
			OwnerVoiceSource = null;
		}

		return voiceSources.Remove(voiceSource);
	}

	private class VoiceSourceIDComparer : EqualityComparer<VoiceSource>
	{
		public override bool Equals(VoiceSource voiceSource1, VoiceSource voiceSource2)
		{
			if (voiceSource1 == null && voiceSource2 == null)
			{
				return true;
			}

			if (voiceSource1 == null || voiceSource2 == null)
			{
				return false;
			}

			return voiceSource1.ID == voiceSource2.ID;
		}

		public override int GetHashCode(VoiceSource voiceSource)
		{
			// Hashes by ID only, which keeps it consistent with Equals comparing IDs.
			return 391 + voiceSource.ID.GetHashCode();
		}
	}

	/// <summary>
	/// For each voice source, takes the level whose SoundSourceId matches its ID; a source with no
	/// match keeps its previous SoundLevel.
	/// </summary>
	private void UpdateSoundLevels()
	{
		List<SoundSourceLevel> levels = MiveVan.Client.Instance.GetConferenceInterface().GetSourceSoundLevels();

		foreach (VoiceSource voiceSource in voiceSources)
		{
			foreach(SoundSourceLevel level in levels)
			{
				if (voiceSource.ID == level.SoundSourceId)
				{
					voiceSource.SoundLevel = level.Level;
				}
			}
		}
	}

	/// <summary>
	/// Caller must make sure OwnerVoiceSource is not null. Velocity is always sent as zero and up
	/// as world up.
	/// </summary>
	private void SetListener()
	{
		Vector3 upDirection = Vector3.up;

		MiveVan.Client.Instance.GetConferenceInterface().SetListenerProperties(
			ToEIGCPosition(OwnerVoiceSource.Position), 
			ToEIGCVector(Vector3.zero), 
			ToEIGCVector(OwnerVoiceSource.Direction), 
			ToEIGCVector(upDirection));
	}

	/// <summary>
	/// Skips the call when there are no non-owner sources, so the interface never receives an empty
	/// list.
	/// </summary>
	private void SetSoundSources()
	{
		List<SoundSource> soundSources = GetSoundSourcesExceptOwner();

		if (soundSources.Count >= 1)
		{
			MiveVan.Client.Instance.GetConferenceInterface().SetSoundSources(soundSources);
		}
	}

	/// <summary>
	/// The owner is left out because it is sent as the listener. Each source carries its own gain
	/// and ID, and velocity is fixed at zero.
	/// </summary>
	private List<SoundSource> GetSoundSourcesExceptOwner()
	{
		List<SoundSource> soundSources = new List<SoundSource>(voiceSources.Count);

		foreach (VoiceSource voiceSource in voiceSources.Where(source => !source.IsOwner))
		{
			Position position			= ToEIGCPosition(voiceSource.Position);
			MiveVan.Vector velocity = ToEIGCVector(Vector3.zero);
			MiveVan.Vector direction = ToEIGCVector(voiceSource.Direction);

			SoundSource soundSource = new SoundSource(position, velocity, direction, voiceSource.Gain, voiceSource.ID);

			soundSources.Add(soundSource);
		}

		return soundSources;
	}

	/// <summary>
	/// For example, Unity (1, 2, 3) becomes (1, 2, -3); x and y are unchanged.
	/// </summary>
	private MiveVan.Vector ToEIGCVector(Vector3 v)
	{
		//Converting from Unity coordinates to classical right-handed coordinate system used in e.g. IGTL
		return new MiveVan.Vector(v.x, v.y, -v.z);
	}

	private MiveVan.Position ToEIGCPosition(Vector3 v)
	{
		//Converting from Unity coordinates to classical right-handed coordinate system used in e.g. IGTL
		return new Position(v.x, v.y, -v.z);
	}

	/// <summary>
	/// Passes this object as the listener, so every callback below comes from the interface after
	/// this call.
	/// </summary>
	private bool InitializeEIGCConferenceInterface()
	{
		if (!MiveVan.Client.Instance.GetConferenceInterface().Init(this))
		{
			EigcLog.Error(Time.timeSinceLevelLoad + ": ConferenceManager::InitializeEIGCConferenceInterface(): Failed to initialize EIGC conference interface");
			return false;
		}

		return true;
	}

	/// <summary>
	/// Uses the whole hours elapsed since the epoch as the last key argument, truncated to uint;
	/// for example, 48.9 elapsed hours gives 48.
	/// </summary>
	private ConferenceKey CreateDummyKey()
	{
		DateTime start = new DateTime(1970, 1, 1);
		uint now = (uint)(DateTime.UtcNow - start).TotalHours;
		return ConferenceKey.CreateKey(
			EigcSessionManager.Instance.SIPUserName,
			EigcSessionManager.Instance.UserPassword,
			EigcSessionManager.Instance.SSRC,
			0,
			now);
	}

	//Implemented methods
	public void OnConferenceRegister(/* GET */ uint conferenceID, /* GET */ uint requestID, /* GET */ ResponseCode code)
	{
		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::OnConferenceRegister(): OnConferenceRegister - ID " + conferenceID + ", request ID " + requestID + ", code " + code);

		Conference conference;
		try {
			// The indexer throws for an unknown request ID, which the catch treats as an
			// unexpected reply and returns before Remove. On success, the result joins the
			// server-assigned ID with the stored key.
			conference = new Conference(conferenceID, conferencesPendingCreation[requestID].Key, requestID);
		} catch(Exception) {
			EigcLog.Error("ConfereneManager::OnConferenceRegister(): Unknown register response - ID " + conferenceID);
			return;
		}

		if (code == ResponseCode.OK)
		{
			OnConferenceCreated(conference, requestID);
			// Registering a conference also counts as being in a conference, so Update starts
			// pushing positions.
			HasJoinedConference = true;
		}
		else
		{
			OnFailedToCreateConference(conference, code);
		}

		// Runs for both OK and error codes, so a failed request is not retried by this code.
		conferencesPendingCreation.Remove(requestID);
	}

	public void OnConferenceUnregister(/* GET */ uint conferenceID, /* GET */ ResponseCode code)
	{
		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::OnConferenceUnregister(): OnConferenceUnregister - ID " + conferenceID + ", code " + code);

		// Replies for unknown IDs, including any that arrive after ResetState, are ignored.
		if (conferences.ContainsKey(conferenceID))
		{
			Conference conference = conferences[conferenceID];

			if (code == ResponseCode.OK)
			{
				createdConferences.Remove(conference);
				conferences.Remove(conferenceID);

				// The flag is checked after the removal, so it goes false only when this was the
				// last conference.
				if (conferences.Count == 0)
				{
					HasJoinedConference = false;
				}

				OnConferenceTerminated(conference);
			}
			else
			{
				OnFailedToTerminateConference(conference, code);
			}
		}
	}

	public void OnConferenceJoin(/* GET */ uint conferenceID, /* GET */ ResponseCode code)
	{
		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::OnConferenceJoin(): OnConferenceJoin - ID " + conferenceID + ", code " + code);

		// Replies with no pending join are ignored; the pending entry is removed on either
		// outcome.
		if (pendingJoins.ContainsKey(conferenceID))
		{
			if (code == ResponseCode.OK)
			{
				conferences[conferenceID] = pendingJoins[conferenceID];
				pendingJoins.Remove(conferenceID);

				OnConferenceJoined(conferences[conferenceID]);
				HasJoinedConference = true;
			}
			else
			{
				// The failure is reported before the entry is removed, since the error is built
				// from that entry.
				OnFailedToJoinConference(pendingJoins[conferenceID], code);
				pendingJoins.Remove(conferenceID);
			}
		}
	}

	public void OnConferenceLeave(/* GET */ uint conferenceID, /* GET */ ResponseCode code)
	{
		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::OnConferenceLeave(): OnConferenceLeave - ID " + conferenceID + ", code " + code);

		if (conferences.ContainsKey(conferenceID))
		{
			Conference conference = conferences[conferenceID];
			// When the code is OK but the stored entry is null, the final branch below logs an
			// error and leaves the entry in place.
			if (code == ResponseCode.OK && conference != null)
			{
				if (createdConferences.Contains(conference))
				{
					createdConferences.Remove(conference);
				}

				// The count is checked before the removal below, so 1 means the conference being
				// left is the last one.
				if (conferences.Count == 1)
				{
					HasJoinedConference = false;
				}

				// Receivers are notified while the conference is still in the dictionary, so
				// GetAllConferences called from a receiver still includes it.
				OnConferenceLeft(conference);
				conferences.Remove(conferenceID);
			}
			else if(code != ResponseCode.OK)
			{
				OnFailedToLeaveConference(conference, code);
			}
			else
			{
				EigcLog.Error(Time.timeSinceLevelLoad + ": ConferenceManager::OnConferenceLeave(): OnConferenceLeave - conference does not exist");
			}
		}

	}

	public void OnConferenceEvent(/* GET */ uint confId, /* GET */ uint senderId, /* GET */ IntPtr event_obj, /* GET */ uint size)
	{
		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::OnConferenceEvent(): ConferenceListener.OnConferenceEvent");
	}

	public void OnTextMessage(/* GET */ uint confId, /* GET */ uint senderId, String text)
	{
		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::OnTextMessage(): ConferenceListener.OnTextMessage");
	}

	/// <summary>
	/// Only the first OK reply raises OnConnected and sets IsStarted; later OK replies just log a
	/// warning, and any other code raises OnFailedToConnect.
	/// </summary>
	public void OnInitResponse(/* GET */ ResponseCode code)
	{
		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::OnInitResponse(): ConferenceListener.OnInitResponse - code " + code);

		if (code == ResponseCode.OK)
		{
			if (!IsStarted)
			{
				// OnConnected is raised before IsStarted becomes true, so handlers still see
				// IsStarted as false.
				OnConnected();
				IsStarted = true;
			}
			else
			{
				EigcLog.Warning(Time.timeSinceLevelLoad + ": ConferenceManager::OnInitResponse(): ConferenceManager.OnInitResponse - ConferenceI already initialized!");
			}
		}
		else
		{
			OnFailedToConnect(code);
		}
	}

	public void OnTerminateResponse(/* GET */ ResponseCode code)
	{
		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::OnTerminateResponse(): ConferenceListener.OnTerminateResponse - code " + code);
	}

	public void OnMuteConferenceParticipant(/* GET */ uint conferenceID, /* GET */ uint participantID, /* GET */ bool isMuted, /* GET */ ResponseCode code)
	{
		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::OnMuteConferenceParticipant(): OnMuteConferenceParticipant - ID " + conferenceID + ", participant ID " + participantID + ", isMuted " + isMuted + ", code " + code);
	}

	public void OnConferenceMuted(/* GET */ uint conferenceID, /* GET */ Boolean isMuted)
	{
		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::OnConferenceMuted(): OnConferenceMuted - ID " + conferenceID + ", isMuted " + isMuted);
	}
	
	/// <summary>
	/// Sends OnConferenceRxMuted or OnConferenceRxUnmuted on OK depending on isMuted, and any other
	/// code sends OnConferenceRxFailed. Each branch reads the conference from conferences by ID.
	/// </summary>
	public void OnConferenceRx(/* GET */ uint conferenceID, /* GET */ Boolean isMuted, /* GET */ ResponseCode code)
	{
		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::OnConferenceRx(): OnConferenceRx - ID " + conferenceID + ", isMuted " + isMuted + ", code " + code);
		if (isMuted && code == ResponseCode.OK) {
			voiceChat.SendMessage("OnConferenceRxMuted", conferences[conferenceID], SendMessageOptions.DontRequireReceiver);
		} else if (!isMuted && code == ResponseCode.OK) {
			voiceChat.SendMessage("OnConferenceRxUnmuted", conferences[conferenceID], SendMessageOptions.DontRequireReceiver);
		} else {
			ConferenceError error = new ConferenceError(conferences[conferenceID].ID, conferences[conferenceID].RequestID, conferences[conferenceID].Key, code);
			
			voiceChat.SendMessage("OnConferenceRxFailed", error, SendMessageOptions.DontRequireReceiver);
		}
	}

	/// <summary>
	/// Same mapping as OnConferenceRx for the transmit side: OK with isMuted sends
	/// OnConferenceTxMuted, OK without it sends OnConferenceTxUnmuted, and any other code sends
	/// OnConferenceTxFailed with an error built from the stored conference.
	/// </summary>
	public void OnConferenceTx(/* GET */ uint conferenceID, /* GET */ Boolean isMuted, /* GET */ ResponseCode code)
	{
		EigcLog.Info(Time.timeSinceLevelLoad + ": ConferenceManager::OnConferenceTx(): OnConferenceTx - ID " + conferenceID + ", isMuted " + isMuted + ", code " + code);
		if (isMuted && code == ResponseCode.OK) {
			voiceChat.SendMessage("OnConferenceTxMuted", conferences[conferenceID], SendMessageOptions.DontRequireReceiver);
		} else if (!isMuted && code == ResponseCode.OK) {
			voiceChat.SendMessage("OnConferenceTxUnmuted", conferences[conferenceID], SendMessageOptions.DontRequireReceiver);
		} else {
			ConferenceError error = new ConferenceError(conferences[conferenceID].ID, conferences[conferenceID].RequestID, conferences[conferenceID].Key, code);
			
			voiceChat.SendMessage("OnConferenceTxFailed", error, SendMessageOptions.DontRequireReceiver);
		}
	}
}
