/*
 * Tests voice chat against the native engine. It covers start and registration by challenge,
 * declined and wrong answers, conference creation, termination, joining, leaving and muting, voice
 * source registration and levels, and direct engine calls with their person-to-person and QoS
 * callbacks. It also covers the level indicator and the voice source id allocator. Callbacks
 * arrive on frames, so the tests drive work with Engine.Frame steps of VoiceTest.Frame. Assertions
 * compare exact log sequences from VoiceMessages and VoiceRecorder.
 */
using System;
using System.IO;
using System.Linq;
using MiveVan;
using UnityEngine;
using Xunit;

public class VoiceTests
{
	[Fact]
	public void StartVoiceChat_RegistersByChallenge_StartsConferences_EndLeaves()
	{
		VoiceTest.Reset();
		VoiceMessages messages = VoiceTest.ClientScene(false);
		VoiceChatManager voiceChat = VoiceChatManager.Instance;
		// Forwarding to the real listener lets registration proceed while each event is recorded.
		VoiceRecorder session = new VoiceRecorder { next = EigcSessionListenerImpl.Instance };
		voiceChat.SessionListener = session;

		voiceChat.StartVoiceChat();
		Engine.Frame(VoiceTest.Frame);

		Assert.Equal(new[] { "Init OK", "Status VOICE_CLIENT_UP", "Challenge OK", "Registration OK", "Status CONFERENCE_SERVER_CONNECTED" }, session.Log);
		// The challenge carries at least five colon-separated fields, which is what the Md5Maker
		// digest reads.
		Assert.True(session.challenge.Split(':').Length >= 5);
		Assert.True(voiceChat.IsConnected);
		// The owner voice source takes the session's SSRC as its id.
		Assert.Equal(EigcSessionManager.Instance.SSRC, voiceChat.Conference.OwnerVoiceSource.ID);
		Assert.Equal("Started", messages.Log[0]);
		Client client = Client.Instance;
		// Three conferences: conference 1 plus the good and the bad team chats.
		Assert.Equal(new uint[] { 1, client.TeamChatGood.ID, client.TeamChatBad.ID }, voiceChat.Conference.GetAllConferences().Select(c => c.ID).OrderBy(i => i));
		Assert.True(client.IsConferenceActive(client.TeamChatBad));

		voiceChat.EndVoiceChat();
		Engine.Frame(VoiceTest.Frame);
		Assert.False(voiceChat.IsConnected);
		Assert.Null(voiceChat.Conference);
		// The unregistration follows the five start entries.
		Assert.Equal("Unregistration OK", session.Log[5]);
		Assert.False(client.IsConferenceActive(client.TeamChatBad));

		// a second listener component goes; the first stays the one listener
		EigcSessionListenerImpl listener = EigcSessionListenerImpl.Instance;
		// A second listener component is added. After a frame, Instance is still the first one.
		new GameObject("listener copy").AddComponent<EigcSessionListenerImpl>();
		Engine.Frame(VoiceTest.Frame);
		Assert.Same(listener, EigcSessionListenerImpl.Instance);
	}

	[Fact]
	public void DeclinedChallenge_LeavesVoiceChatDown_UntilAnsweredAgain()
	{
		VoiceTest.Reset();
		VoiceMessages messages = VoiceTest.ClientScene(false);
		VoiceChatManager voiceChat = VoiceChatManager.Instance;
		// With no next, this recorder answers challenges itself with "0".
		VoiceRecorder declining = new VoiceRecorder();
		voiceChat.SessionListener = declining;

		voiceChat.StartVoiceChat();
		Engine.Frame(VoiceTest.Frame);
		Assert.Contains("Registration USER_DECLINE", declining.Log);
		Assert.False(voiceChat.IsConnected);
		Assert.Null(voiceChat.Conference);

		// a response with no challenge pending is a bad request
		EigcSessionManager.Instance.ChallengeResponse("abc");
		Engine.Frame(VoiceTest.Frame);
		Assert.Equal("Registration BAD_REQUEST", declining.Log.Last());

		// a digest over another password is refused
		declining.answer = c => new Md5Maker().CalculateAutorizationHash(c, EigcSessionManager.Instance.SIPUserName, "wrong", EigcSessionManager.Instance.SIPDomain);
		// Correct user and domain but the wrong password gives UNAUTHORISED_REQUEST and leaves
		// voice chat down.
		voiceChat.StartVoiceChat();
		Engine.Frame(VoiceTest.Frame);
		Assert.Equal("Registration UNAUTHORISED_REQUEST", declining.Log.Last());
		Assert.False(voiceChat.IsConnected);

		// With the real listener back, the next start connects; its first messages are Started and
		// then Joined 1.
		voiceChat.SessionListener = EigcSessionListenerImpl.Instance;
		voiceChat.StartVoiceChat();
		Engine.Frame(VoiceTest.Frame);
		Assert.True(voiceChat.IsConnected);
		Assert.Equal(new[] { "Started", "Joined 1" }, messages.Log.Take(2));
	}

	[Fact]
	public void ConferenceManager_CreatesTerminatesJoinsLeavesAndMutes()
	{
		VoiceTest.Reset();
		VoiceMessages messages = VoiceTest.ClientScene(true);
		ConferenceManager conf = VoiceChatManager.Instance.Conference;
		Client client = Client.Instance;
		uint good = client.TeamChatGood.ID, bad = client.TeamChatBad.ID;
		messages.Log.Clear();

		ConferenceKey key = ConferenceKey.CreateKey("lecturer", "pw", 7, 1, 2);
		// Keyed lecture with request 10, an unkeyed lecture with request 11, and a team conference
		// that fails with ILLEGAL_ARGUMENT and id 0. The unkeyed lecture gets lecture.ID + 1.
		conf.CreateLectureConference(key, 10, 0, 5);
		conf.CreateLectureConference(11, 0, 5);
		conf.CreateTeamConference(12, 0, 500);
		// Re-registering the good team reports Created with that team's id.
		conf.ReRegisterTeam(client.TeamChatGood, 0, 8);
		Engine.Frame(VoiceTest.Frame);
		// Request id 10 picks out the keyed lecture.
		Conference lecture = conf.GetAllConferences().Single(c => c.RequestID == 10);
		Assert.Equal(key, lecture.Key);
		Assert.Equal(new[] { "Created " + lecture.ID, "Created " + (lecture.ID + 1), "FailedToCreate 0 ILLEGAL_ARGUMENT", "Created " + good }, messages.Log);
		messages.Log.Clear();

		// Only terminating the bad team chat is reported; the first two calls add no message, and
		// the lecture can still be left and joined afterwards.
		conf.TerminateConference(new Conference(1, 0));
		conf.TerminateConference(new Conference(lecture.ID, key, 10));
		conf.TerminateConference(client.TeamChatBad);
		// A join with the wrong key gives UNAUTHORISED_REQUEST, and an unknown id (99) gives
		// CONFERENCE_NOT_FOUND.
		conf.JoinConference(new Conference(lecture.ID, ConferenceKey.CreateKey("x", "y", 1, 2, 3), 0));
		conf.JoinConference(new Conference(99, key, 0));
		Engine.Frame(VoiceTest.Frame);        // a pending join is keyed by conference id
		conf.LeaveConference(lecture);
		conf.JoinConference(lecture);
		// Each receive or transmit mute and unmute on conference 1 yields its own message.
		Conference proximity = new Conference(1, 0);
		conf.ConferenceRx(proximity, true);
		conf.ConferenceTx(proximity, true);
		conf.ConferenceRx(proximity, false);
		conf.ConferenceTx(proximity, false);
		Engine.Frame(VoiceTest.Frame);
		Assert.Equal(new[] {
			"Terminated " + bad, "FailedToJoin " + lecture.ID + " UNAUTHORISED_REQUEST", "FailedToJoin 99 CONFERENCE_NOT_FOUND",
			"Left " + lecture.ID, "Joined " + lecture.ID, "RxMuted 1", "TxMuted 1", "RxUnmuted 1", "TxUnmuted 1" }, messages.Log);
		Assert.False(client.IsConferenceActive(client.TeamChatBad));
	}

	[Fact]
	public void VoiceSources_OneOwnerNoDuplicates_PositionsOutLevelsBack()
	{
		VoiceTest.Reset();
		GuiOptions.eigcInputVolume = 0.75f;             // voice chat starts at input 100, output 100
		GuiOptions.eigcOutputVolume = 0.25f;
		VoiceTest.ClientScene(true);
		ConferenceManager conf = VoiceChatManager.Instance.Conference;
		VoiceSource owner = VoiceTest.Source("Player"), other = VoiceTest.Source("OtherPlayer");
		Engine.Frame(VoiceTest.Frame);
		Assert.Equal(80, owner.SoundLevel);             // input 100 on the built-in microphone (80 %)
		Assert.Equal(58, other.SoundLevel);             // output 100 at 7.2 m

		GameObject extra = new GameObject("Extra");
		// Three sources are refused: one without an id, one reusing another's id, and a second
		// owner. The list keeps only owner and other.
		VoiceSource noID = extra.AddComponent<VoiceSource>();
		VoiceSource sameID = new GameObject("Same").AddComponent<VoiceSource>();
		sameID.ID = other.ID;
		VoiceSource secondOwner = new GameObject("Owner2").AddComponent<VoiceSource>();
		secondOwner.ID = 1500;
		secondOwner.IsOwner = true;
		foreach (VoiceSource s in new[] { noID, sameID, secondOwner })
			conf.AddVoiceSource(s);
		Assert.Equal(new[] { owner, other }, conf.GetAllVoiceSources());

		other.transform.position = new Vector3(0, 0, 4);
		// Two frames: the position goes out on one and the new level comes back on the next.
		Engine.Frame(VoiceTest.Frame);
		Engine.Frame(VoiceTest.Frame);
		Assert.Equal(new Vector3(0, 0, 4).ToString(), other.Position.ToString());
		// Level 71 at 4 m, against 58 at 7.2 m.
		Assert.Equal(71, other.SoundLevel);

		// Muting that participant in conference 1 drops its level to 0 after two frames.
		conf.MuteConferenceParticipant(1, other.ID, true);
		Engine.Frame(VoiceTest.Frame);
		Engine.Frame(VoiceTest.Frame);
		Assert.Equal(0, other.SoundLevel);

		Assert.True(conf.RemoveVoiceSource(other));
		// Removing the same source twice returns false the second time, and removing the owner
		// clears OwnerVoiceSource.
		Assert.False(conf.RemoveVoiceSource(other));
		Assert.True(conf.RemoveVoiceSource(owner));
		Assert.Null(conf.OwnerVoiceSource);
	}

	[Fact]
	public void EngineCalls_ReachTheNativeEngine_AndCallbacksTheirListeners()
	{
		VoiceTest.Reset();
		VoiceTest.ClientScene(true);
		VoiceChatManager voiceChat = VoiceChatManager.Instance;
		MiveVan.Client engine = MiveVan.Client.Instance;

		voiceChat.SetInputVolume(95);
		voiceChat.SetOutputVolume(120);
		Assert.Equal(95, engine.GetActiveInputDevice().Level);
		Assert.Equal(120, engine.GetActiveOutputDevice().Level);
		// The built-in microphone speaks at 80 % of the input level: 95 × 0.8 = 76.
		Assert.Equal(76, engine.GetUserInterface().GetSpeakingLevel());
		voiceChat.MuteInput(true);
		voiceChat.MuteOutput(true);
		// A muted input reports speaking level 0.
		Assert.Equal(0, engine.GetUserInterface().GetSpeakingLevel());
		Assert.True(engine.GetActiveOutputDevice().IsMuted);
		voiceChat.MuteInput(false);
		voiceChat.SetProperty("audio.route", "headset");
		Assert.Equal("headset", engine.GetProperty("audio.route"));
		// An unset property reads as an empty string.
		Assert.Equal("", engine.GetProperty("audio.none"));
		voiceChat.AddEAXEffect(EaxEffect.EAX_CAVE);
		// The EAX effect is stored as its integer value in text.
		Assert.Equal(((int)EaxEffect.EAX_CAVE).ToString(), engine.GetProperty("eax.effect"));
		Assert.True(voiceChat.StartVoiceQualityTest(1000));
		// Only one quality test runs at a time; interrupting it allows a new one.
		Assert.False(voiceChat.StartVoiceQualityTest(1000));
		voiceChat.InterruptVoiceQualityTest();
		Assert.True(voiceChat.StartVoiceQualityTest(1000));
		voiceChat.InterruptVoiceQualityTest();

		AudioDevice headset = engine.GetInputDevices()[1];
		headset.Level = 70;
		engine.UseInputDevice(headset);
		Assert.Equal("Headset Microphone 70", engine.GetActiveInputDevice().Name + " " + engine.GetActiveInputDevice().Level);
		// The headset microphone speaks at its full level: 70 gives 70.
		Assert.Equal(70, engine.GetUserInterface().GetSpeakingLevel());
		AudioDevice speaker = engine.GetOutputDevices()[1];
		engine.UseOutputDevice(speaker);
		Assert.Equal("Headset", engine.GetActiveOutputDevice().Name);
		engine.GetUserInterface().SetVoiceFont(VoiceFont.VoiceFont_LowVoiceTone1);
		Assert.Equal(VoiceFont.VoiceFont_LowVoiceTone1, engine.GetUserInterface().GetVoiceFont());
		Assert.Equal(FORMANT.FORMANT_O, engine.GetConferenceInterface().GetSourceFormants().Single().Formant);

		VoiceRecorder rec = new VoiceRecorder();
		PersonToPersonInterface p2p = engine.GetPerson2PersonInterface();
		p2p.Init(rec);
		uint call = p2p.StartSession("sip:" + EigcSessionManager.Instance.SIPUserName + "@localhost");
		// Calling one's own SIP user rings and is offered back; an unknown user fails with
		// USER_NOT_FOUND.
		uint stranger = p2p.StartSession("sip:nobody@localhost");
		Engine.Frame(VoiceTest.Frame);
		// The offered session id is the last word of the second entry, "Offered <caller> <id>".
		uint offered = uint.Parse(rec.Log[1].Split(' ').Last());
		p2p.Accept(offered);
		p2p.MuteTx(call, true);
		p2p.CloseSession(call);
		QualityOfServiceInterface qos = engine.GetQualityOfServiceInterface();
		qos.Init("sip:" + EigcSessionManager.Instance.SIPUserName + "@localhost", rec);
		qos.Setup(0, "127.0.0.1", 7000, QoSTransport.UDP, rec);
		qos.Hangup(0);
		// Hanging up an index that is already hung up gives QosError 0 404.
		qos.Hangup(0);
		Engine.Frame(VoiceTest.Frame);
		Assert.Equal(new[] {
			"Start " + call + " P2P_RINGING RINGING", "Offered sip:" + EigcSessionManager.Instance.SIPUserName + "@localhost " + offered, "Start " + stranger + " P2P_FAILED USER_NOT_FOUND",
			"Start " + call + " P2P_ACCEPTED OK", "MuteTx " + call + " True OK", "SessionTerminated " + offered,
			"QosSetup 0 127.0.0.1:7000", "QosNotify 0 10", "QosTerminated 0", "QosError 0 404" }, rec.Log);

		// the client's end ends its conference interface, whose listener hears so
		TextWriter stdout = Console.Out;
		StringWriter log = new StringWriter();
		// Console output is captured to see the conference listener's message, and restored before
		// the assertion.
		Console.SetOut(log);
		EigcSessionManager.Instance.Terminate();
		Engine.Frame(VoiceTest.Frame);
		Console.SetOut(stdout);
		Assert.Contains("ConferenceListener.OnTerminateResponse - code OK", log.ToString());
	}

	[Fact]
	public void VoiceLevelMonitor_PlacesAndScalesItsIndicator()
	{
		Engine.Reset();
		GameObject icon = new GameObject("Icon");
		// Both objects stay inactive while the components are added and the icon is set, so the
		// monitor already has its icon when it starts.
		icon.SetActive(false);
		GameObject player = new GameObject("Player");
		player.SetActive(false);
		player.transform.position = new Vector3(1, 0, 2);
		player.AddComponent<AgentHuman>();
		VoiceSource source = player.AddComponent<VoiceSource>();
		player.AddComponent<VoiceLevelMonitor>().indicatorIcon = icon;
		player.SetActive(true);

		// The scale moves in steps rather than in proportion: 20 and 120 give 0.25, 220 gives 0.5,
		// and 0 gives 0.
		float[] scales = new[] { 20, 220, 120, 0 }.Select(level => {
			source.SoundLevel = level;
			Engine.Frame(VoiceTest.Frame);
			return GameObject.Find("Icon(Clone)").transform.localScale.x;
		}).ToArray();
		Assert.Equal(new[] { 0.25f, 0.5f, 0.25f, 0f }, scales);
		// The icon sits 2.2 above the player at (1, 0, 2).
		Assert.Equal(new Vector3(1, 2.2f, 2).ToString(), GameObject.Find("Icon(Clone)").transform.position.ToString());
	}

	[Fact]
	public void VoiceSourceIDAllocator_HandsOutTakesBackAndRefusesNegativeBounds()
	{
		Engine.Reset();
		GameObject go = new GameObject("Ids");
		// Kept inactive so the bounds are set before the allocator initializes.
		go.SetActive(false);
		VoiceSourceIDAllocator allocator = go.AddComponent<VoiceSourceIDAllocator>();
		allocator.startID = 5;
		allocator.endID = 7;
		go.SetActive(true);
		// Both bounds are included: 5, 6 and 7.
		Assert.Equal(new uint[] { 5, 6, 7 }, new[] { allocator.AllocateID(), allocator.AllocateID(), allocator.AllocateID() });
		// Once the range is used up, allocation throws InvalidOperationException.
		Assert.Throws<InvalidOperationException>(() => allocator.AllocateID());
		allocator.DeallocateID(6);
		// Freeing the same id twice still hands it out once on the next allocation.
		allocator.DeallocateID(6);
		Assert.Equal(6u, allocator.AllocateID());

		GameObject negative = new GameObject("Negative");
		negative.SetActive(false);
		negative.AddComponent<VoiceSourceIDAllocator>().startID = -1;
		TextWriter stderr = Console.Error;
		StringWriter errors = new StringWriter();
		Console.SetError(errors);
		// A negative startID is reported on Console.Error when the object is activated; the error
		// stream is restored in finally.
		try { negative.SetActive(true); }
		finally { Console.SetError(stderr); }
		Assert.Contains("Only positive IDs can be allocated", errors.ToString());
	}
}
