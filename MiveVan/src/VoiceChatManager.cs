using MiveVan;
using UnityEngine;

/// <summary>
/// Voice chat of the game client, over MiveVan.Client. StartVoiceChat registers the SIP user
/// through EigcSessionManager (session events also go to SessionListener, the game's listener,
/// which answers the registration challenge); once registered, the conference manager starts with
/// the scene's voice sources and, when it is connected, the stored voice options (GuiOptions) go to
/// the engine and "OnVoiceChatStarted" is sent to this object. Each frame dispatches the engine's
/// callbacks and updates the conference manager.
/// </summary>
public class VoiceChatManager : MonoBehaviour, VoiceChatManagerI, EigcSessionListener
{
	public static VoiceChatManager Instance { get; private set; }

	/// <summary>Told of every session event (the game's EigcSessionListenerImpl).</summary>
	public EigcSessionListener SessionListener;

	public bool IsConnected { get; private set; }

	/// <summary>The conference manager; null while voice chat is not registered.</summary>
	public ConferenceManager Conference { get; private set; }

	bool isStarting;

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

	void Update()
	{
		MiveVan.Client.Instance.DispatchListeners();

		if (Conference != null)
		{
			Conference.Update(Time.deltaTime);
		}
	}

	public void StartVoiceChat()
	{
		if (isStarting || Conference != null)
		{
			EigcLog.Warning("VoiceChatManager::StartVoiceChat(): voice chat already started");
			return;
		}

		EigcLog.Info("VoiceChatManager::StartVoiceChat(): registering " + EigcSessionManager.Instance.SIPUserName);
		isStarting = true;
		EigcSessionManager.Instance.Register(this);
	}

	public void EndVoiceChat()
	{
		EigcLog.Info("VoiceChatManager::EndVoiceChat(): leaving conferences and unregistering");

		if (Conference != null)
		{
			Conference.Stop();
			Conference = null;
		}

		IsConnected = false;
		isStarting = false;
		EigcSessionManager.Instance.Unregister();
	}

	public void SetInputVolume(int percent)
	{
		MiveVan.Client.Instance.SetInputVolume(percent);
	}

	public void SetOutputVolume(int percent)
	{
		MiveVan.Client.Instance.SetOutputVolume(percent);
	}

	public void MuteInput(bool muted)
	{
		MiveVan.Client.Instance.SetInputMute(muted);
	}

	public void MuteOutput(bool muted)
	{
		MiveVan.Client.Instance.SetOutputMute(muted);
	}

	public void SetProperty(string propertyName, string propertyValue)
	{
		MiveVan.Client.Instance.SetProperty(propertyName, propertyValue);
	}

	public void AddEAXEffect(EaxEffect effect)
	{
		MiveVan.Client.Instance.GetConferenceInterface().AddEffect(effect);
	}

	public bool StartVoiceQualityTest(int durationOfRecording)
	{
		return MiveVan.Client.Instance.StartVoiceQualityTest(durationOfRecording);
	}

	public void InterruptVoiceQualityTest()
	{
		MiveVan.Client.Instance.InterruptVoiceQualityTest();
	}

	void StartConferenceManager()
	{
		Conference = new ConferenceManager(this);
		Conference.OnConnected += OnConferenceManagerConnected;
		Conference.OnFailedToConnect += OnConferenceManagerFailedToConnect;

		foreach (VoiceSource voiceSource in VoiceSource.All)
		{
			Conference.AddVoiceSource(voiceSource);
		}

		if (!Conference.Start())
		{
			Conference = null;
			isStarting = false;
		}
	}

	void OnConferenceManagerConnected()
	{
		EigcLog.Info("VoiceChatManager::OnConferenceManagerConnected(): voice chat started");
		IsConnected = true;
		isStarting = false;
		// the stored options, with the options page's slider mappings (input 70..110, output 90..130)
		MuteInput(GuiOptions.eigcMicrophoneMute);
		SetInputVolume(70 + (int)(40 * GuiOptions.eigcInputVolume));
		SetOutputVolume(90 + (int)(40 * GuiOptions.eigcOutputVolume));
		SendMessage("OnVoiceChatStarted", null, SendMessageOptions.DontRequireReceiver);
	}

	void OnConferenceManagerFailedToConnect(ResponseCode errorCode)
	{
		EigcLog.Error("VoiceChatManager::OnConferenceManagerFailedToConnect(): " + errorCode);
		Conference = null;
		isStarting = false;
	}

	#region EigcSessionListener implementation
	public void OnInitResponse(ResponseCode code)
	{
		if (code != ResponseCode.OK)
		{
			isStarting = false;
		}
		if (SessionListener != null)
		{
			SessionListener.OnInitResponse(code);
		}
	}

	public void OnStatusChanged(StatusCode status)
	{
		if (SessionListener != null)
		{
			SessionListener.OnStatusChanged(status);
		}
	}

	public void OnTerminated()
	{
		IsConnected = false;
		Conference = null;
		isStarting = false;
		if (SessionListener != null)
		{
			SessionListener.OnTerminated();
		}
	}

	public void OnRegistrationResponse(ResponseCode code)
	{
		if (SessionListener != null)
		{
			SessionListener.OnRegistrationResponse(code);
		}

		if (code == ResponseCode.OK)
		{
			if (isStarting && Conference == null)
			{
				StartConferenceManager();
			}
		}
		else
		{
			EigcLog.Error("VoiceChatManager::OnRegistrationResponse(): registration failed: " + code);
			isStarting = false;
		}
	}

	public void OnUnregistrationResponse(ResponseCode code)
	{
		if (SessionListener != null)
		{
			SessionListener.OnUnregistrationResponse(code);
		}
	}

	public void OnRegistrationChallenge(string authorize, ResponseCode code)
	{
		if (SessionListener != null)
		{
			SessionListener.OnRegistrationChallenge(authorize, code);
		}
	}
	#endregion
}
