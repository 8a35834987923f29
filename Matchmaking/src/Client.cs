using System.Linq;
using UnityEngine;

/// <summary>
/// The game client (its voice-chat part): answers the voice registration challenge with the
/// account's digest, and once voice chat has started joins the proximity conference and sets up
/// the two team conferences.
/// </summary>
public class Client : MonoBehaviour
{
	public static Client Instance { get; private set; }

	public const uint ProximityConferenceID = 1;
	public const uint TeamGoodRequestID = 1;
	public const uint TeamBadRequestID = 2;

	/// <summary>How long a team conference is kept (ms) and how many may talk in it.</summary>
	public uint TeamConferenceDuration = 3600000;
	public uint TeamSize = 8;

	public Conference TeamChatGood { get; private set; }

	public Conference TeamChatBad { get; private set; }

	void Awake()
	{
		Instance = this;
	}

	void OnDestroy()
	{
		if (Instance == this)
		{
			Instance = null;
		}
	}

	/// <summary>Answers the challenge with Md5Maker's digest of the account and the SIP domain.</summary>
	public void OnRegistrationChallenge(string authorize)
	{
		EigcSessionManager session = EigcSessionManager.Instance;
		string response = new Md5Maker().CalculateAutorizationHash(authorize ?? string.Empty, session.SIPUserName, session.UserPassword, session.SIPDomain);
		Debug.Log("Client: registration challenge " + authorize + " answered for " + session.SIPUserName);
		session.ChallengeResponse(response);
	}

	public void SetupVoiceChat()
	{
		ConferenceManager conferences = VoiceChatManager.Instance != null ? VoiceChatManager.Instance.Conference : null;
		if (conferences == null)
		{
			Debug.LogError("Client: voice chat has no conference manager");
			return;
		}

		Debug.Log("Client: voice chat started, joining proximity and creating the team conferences");
		EigcSessionManager session = EigcSessionManager.Instance;
		ConferenceKey proximityKey = ConferenceKey.CreateKey(session.SIPUserName, session.UserPassword, session.SSRC, ProximityConferenceID, 0);
		conferences.JoinConference(new Conference(ProximityConferenceID, proximityKey, 0));
		conferences.CreateTeamConference(TeamGoodRequestID, TeamConferenceDuration, TeamSize);
		conferences.CreateTeamConference(TeamBadRequestID, TeamConferenceDuration, TeamSize);
	}

	public void OnTeamCreated(Conference conference)
	{
		Debug.Log("Client: team conference created: " + conference + ", key " + conference.Key);
		if (conference.RequestID == TeamGoodRequestID)
		{
			TeamChatGood = conference;
		}
		else if (conference.RequestID == TeamBadRequestID)
		{
			TeamChatBad = conference;
		}
	}

	public void OnConferenceJoin(Conference conference)
	{
		Debug.Log("Client: joined " + conference);
	}

	/// <summary>True while the conference is among the voice chat's conferences.</summary>
	public bool IsConferenceActive(Conference conference)
	{
		if (conference == null || VoiceChatManager.Instance == null || VoiceChatManager.Instance.Conference == null)
		{
			return false;
		}
		return VoiceChatManager.Instance.Conference.GetAllConferences().Any(c => c.ID == conference.ID);
	}
}
