/*
 * Test helpers for voice chat. VoiceMessages collects the messages voice chat sends to its
 * GameObject. VoiceRecorder logs session, person-to-person and QoS callbacks, and either forwards
 * session events or answers registration challenges itself. VoiceTest resets the long-lived native
 * client and the stored options, and builds the client scene with a VoiceMessages attached. Tests
 * call VoiceTest.Reset first, then ClientScene, then attach any recorder.
 */
using System;
using System.Collections.Generic;
using MiveVan;
using UnityEngine;

/// <summary>Records what the voice chat sends to its GameObject.</summary>
public class VoiceMessages : UnityEngine.MonoBehaviour
{
	/// <summary>
	/// Entries read as "event id"; tests compare the exact sequence.
	/// </summary>
	public readonly List<string> Log = new List<string>();

	/// <summary>
	/// These handlers are private and unreferenced here and are reached by message name, so their
	/// names must match the messages voice chat sends.
	/// </summary>
	void OnVoiceChatStarted() { Log.Add("Started"); }
	void OnConferenceCreated(Conference c) { Log.Add("Created " + c.ID); }
	void OnFailedToCreateConference(ConferenceError e) { Log.Add("FailedToCreate " + e.ID + " " + e.ErrorCode); }
	void OnConferenceTerminated(Conference c) { Log.Add("Terminated " + c.ID); }
	void OnConferenceJoined(Conference c) { Log.Add("Joined " + c.ID); }
	void OnFailedToJoinConference(ConferenceError e) { Log.Add("FailedToJoin " + e.ID + " " + e.ErrorCode); }
	void OnConferenceLeft(Conference c) { Log.Add("Left " + c.ID); }
	void OnConferenceRxMuted(Conference c) { Log.Add("RxMuted " + c.ID); }
	void OnConferenceRxUnmuted(Conference c) { Log.Add("RxUnmuted " + c.ID); }
	void OnConferenceTxMuted(Conference c) { Log.Add("TxMuted " + c.ID); }
	void OnConferenceTxUnmuted(Conference c) { Log.Add("TxUnmuted " + c.ID); }
}

/// <summary>Records session, person-to-person and QoS callbacks; session events go on to next.</summary>
public class VoiceRecorder : EigcSessionListener, PersonToPersonListener, QualityOfServiceListener, QualityOfServiceSessionListener
{
	public readonly List<string> Log = new List<string>();
	/// <summary>
	/// When set, each session callback is logged first and then forwarded.
	/// </summary>
	public EigcSessionListener next;
	public string challenge;
	/// <summary>
	/// Used only when next is null. The default "0" answer is what the declined-challenge test sees
	/// end as USER_DECLINE.
	/// </summary>
	public Func<string, string> answer = c => "0";

	public void OnInitResponse(ResponseCode code) { Log.Add("Init " + code); next?.OnInitResponse(code); }
	public void OnStatusChanged(StatusCode status) { Log.Add("Status " + status); next?.OnStatusChanged(status); }
	public void OnTerminated() { Log.Add("Terminated"); next?.OnTerminated(); }
	public void OnRegistrationResponse(ResponseCode code) { Log.Add("Registration " + code); next?.OnRegistrationResponse(code); }
	public void OnUnregistrationResponse(ResponseCode code) { Log.Add("Unregistration " + code); next?.OnUnregistrationResponse(code); }

	/// <summary>
	/// Keeps the challenge for tests to inspect, then either forwards it or answers it through the
	/// session manager.
	/// </summary>
	public void OnRegistrationChallenge(string authorize, ResponseCode code)
	{
		challenge = authorize;
		Log.Add("Challenge " + code);
		if (next != null)
			next.OnRegistrationChallenge(authorize, code);
		else
			EigcSessionManager.Instance.ChallengeResponse(answer(authorize));
	}

	/// <summary>
	/// Every offered session is accepted with OK.
	/// </summary>
	public ResponseCode OnSessionOffered(string caller, uint instId) { Log.Add("Offered " + caller + " " + instId); return ResponseCode.OK; }
	public void OnSessionTerminated(uint instId) { Log.Add("SessionTerminated " + instId); }
	public void OnStartSessionResponse(uint instId, StartSessionEvent e, ResponseCode code) { Log.Add("Start " + instId + " " + e + " " + code); }
	public void OnMuteTx(uint instId, bool mute, ResponseCode code) { Log.Add("MuteTx " + instId + " " + mute + " " + code); }
	public void OnMuteRx(uint instId, bool mute, ResponseCode code) { Log.Add("MuteRx " + instId + " " + mute + " " + code); }

	public void onQosError(int sessionIndex, int errorCode) { Log.Add("QosGeneralError " + sessionIndex + " " + errorCode); }
	public void onQosSessionSetup(int sessionIndex, string ip, ushort port) { Log.Add("QosSetup " + sessionIndex + " " + ip + ":" + port); }
	public void onQosSessionError(int sessionIndex, int errorCode) { Log.Add("QosError " + sessionIndex + " " + errorCode); }
	public void onQosSessionTimeout(int sessionIndex) { Log.Add("QosTimeout " + sessionIndex); }
	public void onQosSessionNotify(int sessionIndex, int reason) { Log.Add("QosNotify " + sessionIndex + " " + reason); }
	public void onQosSessionTerminated(int sessionIndex) { Log.Add("QosTerminated " + sessionIndex); }
}

public static class VoiceTest
{
	/// <summary>
	/// Game time advanced by one Engine.Frame step, in seconds.
	/// </summary>
	public const float Frame = 0.02f;

	/// <summary>
	/// A new scene; the native client terminated (it lives for the whole test run), its devices
	/// back to the built-in ones at level 100, unmuted, amplification 1; the stored voice options at
	/// their defaults (switched off, unmuted, sliders at 0.5).
	/// </summary>
	public static void Reset()
	{
		Engine.Reset();
		GuiOptions.eigcEnable = false;
		GuiOptions.eigcMicrophoneMute = false;
		GuiOptions.eigcInputVolume = 0.5f;
		GuiOptions.eigcOutputVolume = 0.5f;
		// The native client lives for the whole test run, so each test ends any earlier session
		// and restores its devices.
		EigcSessionManager.Instance.Terminate();
		MiveVan.Client client = MiveVan.Client.Instance;
		// Runs the listeners after Terminate, so callbacks from this reset are dispatched here
		// rather than during the next test.
		client.DispatchListeners();
		client.SetSoundAmplification(1);
		// Index 0 is the built-in device; its level and mute state are set before it is made
		// active.
		AudioDevice input = client.GetInputDevices()[0];
		input.Level = 100;
		input.IsMuted = false;
		client.UseInputDevice(input);
		AudioDevice output = client.GetOutputDevices()[0];
		output.Level = 100;
		output.IsMuted = false;
		client.UseOutputDevice(output);
	}

	/// <summary>The Host's client scene (without its log object), voice chat started if asked.</summary>
	public static VoiceMessages ClientScene(bool start)
	{
		// Builds the scene without its log object, and adds VoiceMessages to the voice chat
		// manager's object so it receives that manager's messages.
		Scenes.BuildClientScene(false);
		VoiceMessages messages = VoiceChatManager.Instance.gameObject.AddComponent<VoiceMessages>();
		if (start)
		{
			VoiceChatManager.Instance.StartVoiceChat();
			// One frame is enough for start, registration and the first conferences, as the tests
			// assert right after it.
			Engine.Frame(Frame);
		}
		return messages;
	}

	public static VoiceSource Source(string name)
	{
		// GameObject.Find returns null for an unknown name, so this throws instead of returning
		// null.
		return GameObject.Find(name).GetComponent<VoiceSource>();
	}
}
