using System.Linq;
using UnityEngine;

public static partial class Scenes
{
	public const string ClientUserName = "player1";
	public const string ClientPasswordHash = "hash-player1";
	public const string ClientProductID = "voice";

	/// <summary>
	/// The client scene: voice chat (VoiceChatManager with VoiceChatCallbacks, the game's Client),
	/// the local player and one more player (AgentHuman, VoiceSource, VoiceLevelMonitor) with ids
	/// from the VoiceSourceIDAllocator, and the voice options page. The ClientSceneLog object starts
	/// voice chat (when switched on in the options), logs the registration, conferences and first
	/// sound levels, shows the options page and quits. Returns the log object; a test may drive the
	/// scene without it (log = false).
	/// </summary>
	public static ClientSceneLog Client(string[] args)
	{
		return BuildClientScene(true);
	}

	public static ClientSceneLog BuildClientScene(bool log)
	{
		CloudUser.instance.userName = ClientUserName;

		GameObject ids = new GameObject("VoiceSourceIDAllocator");
		ids.SetActive(false);
		VoiceSourceIDAllocator allocator = ids.AddComponent<VoiceSourceIDAllocator>();
		allocator.startID = 1000;
		allocator.endID = 1999;
		ids.SetActive(true);

		// the voice-chat account the cloud provisions for this user (on the conference server too)
		CloudServices cloud = CloudServices.GetInstance();
		cloud.AddUser(ClientUserName, ClientPasswordHash);
		cloud.ProvisionEigcUser(ClientUserName, ClientProductID, ClientPasswordHash, null);
		LitJson.JsonData account = LitJson.JsonMapper.ToObject(cloud.GetEigcPassword(ClientUserName, ClientProductID, ClientPasswordHash, null).result);
		EigcSessionManager session = EigcSessionManager.Instance;
		session.SIPUserName = (string)account["username"];
		session.UserPassword = (string)account["password"];
		session.SSRC = allocator.AllocateID();

		GameObject client = new GameObject("Client");
		client.AddComponent<Client>();

		GameObject voice = new GameObject("VoiceChat");
		VoiceChatManager voiceChat = voice.AddComponent<VoiceChatManager>();
		voice.AddComponent<VoiceChatCallbacks>();
		voiceChat.SessionListener = EigcSessionListenerImpl.Instance;

		AddPlayer("Player", session.SSRC, true, new Vector3(0, 0, 0));
		AddPlayer("OtherPlayer", allocator.AllocateID(), false, new Vector3(-6, 0, 4));

		GameObject options = new GameObject("OptionsVoiceChat");
		options.AddComponent<GuiPageOptionsVoiceChat>();

		if (!log)
			return null;
		return new GameObject("ClientSceneLog").AddComponent<ClientSceneLog>();
	}

	static void AddPlayer(string name, uint voiceID, bool owner, Vector3 position)
	{
		// the indicator shown above the player while talking (a prefab: an inactive template)
		GameObject indicator = new GameObject(name + "Indicator");
		indicator.SetActive(false);

		GameObject player = new GameObject(name);
		player.SetActive(false);
		player.transform.position = position;
		player.AddComponent<AgentHuman>();
		VoiceSource source = player.AddComponent<VoiceSource>();
		source.IsOwner = owner;
		source.ID = voiceID;
		player.AddComponent<VoiceLevelMonitor>().indicatorIcon = indicator;
		player.SetActive(true);
	}
}

/// <summary>
/// Drives the client scene for a first look: shows the options page and, when the stored options
/// switch voice chat on, starts it, walks the other player past while logging the sound levels and
/// indicators, then ends voice chat and quits; switched off, it quits after showing the page.
/// </summary>
public class ClientSceneLog : MonoBehaviour
{
	public float MaxSeconds = 15;
	public int LevelFrames = 7;

	bool inConferences;
	int frames;
	int loggedLevels;

	void Start()
	{
		GuiPageOptionsVoiceChat page = GameObject.Find("OptionsVoiceChat").GetComponent<GuiPageOptionsVoiceChat>();
		page.Show();
		// only a premium account can switch voice chat on, on the options page
		if (GuiOptions.eigcEnable)
			VoiceChatManager.Instance.StartVoiceChat();
	}

	void Update()
	{
		VoiceChatManager voiceChat = VoiceChatManager.Instance;
		if (Time.time > MaxSeconds)
		{
			Debug.LogError("client: voice chat did not come up within " + MaxSeconds + " s");
			Application.Quit();
			return;
		}
		if (++frames == 2)
			Debug.Log("client: options page: " + string.Join(" | ", GUILayout.Labels));
		if (frames == 2 && !GuiOptions.eigcEnable)
		{
			Debug.Log("client: voice chat is switched off in the options (only a premium account can switch it on)");
			Application.Quit();
			return;
		}
		if (frames < 2 || voiceChat == null || !voiceChat.IsConnected || voiceChat.Conference.GetAllConferences().Length < 3)
			return;
		if (!inConferences)
		{
			inConferences = true;
			Debug.Log("client: in conferences " + string.Join(", ", voiceChat.Conference.GetAllConferences().Select(c => c.ID.ToString())));
		}

		foreach (VoiceSource source in voiceChat.Conference.GetAllVoiceSources())
		{
			GameObject icon = GameObject.Find(source.name + "Indicator(Clone)");
			Debug.Log("client: sound level of " + source.name + " #" + source.ID + " at " + source.Position + ": " + source.SoundLevel
				+ ", indicator at " + icon.transform.position + " scale " + icon.transform.localScale.x.ToString("0.00"));
		}
		// the other player walks past, 4 m in front
		GameObject other = GameObject.Find("OtherPlayer");
		other.transform.position = other.transform.position + new Vector3(2, 0, 0);

		if (++loggedLevels >= LevelFrames)
		{
			voiceChat.EndVoiceChat();
			Application.Quit();
		}
	}
}
