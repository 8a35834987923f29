/*
 * Receives voice chat events on a networked object and forwards each one (chat started, conference
 * created, conference joined) to the client singleton.
 */
using UnityEngine;

public class VoiceChatCallbacks : uLink.MonoBehaviour
{
	VoiceChatManager voiceChatManager;
	
	void Start()
	{
		voiceChatManager = GetComponent<VoiceChatManager>();
	}
	
	#region VoiceChat callbacks
	void OnVoiceChatStarted()
	{
		Client.Instance.SetupVoiceChat ();
	}
	
	void OnConferenceCreated(Conference conference)
	{
        Client.Instance.OnTeamCreated(conference);
	}
	
	void OnConferenceJoined(Conference conference)
	{
		Client.Instance.OnConferenceJoin (conference);
	}
	#endregion
}
