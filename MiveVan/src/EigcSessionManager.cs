/*
 * Wraps the MiveVan client as one lazily created instance for voice chat. Register stores the
 * listener and either initialises the client first or, when an earlier init succeeded, goes
 * straight to the registration challenge for SIPUserName. OnInitResponse sets the initialised flag
 * on OK and then sends the challenge, so both paths of Register end in RegisterChallenge. Client
 * and user callbacks are passed on to the stored listener when one is set, and Terminate or
 * OnTerminated clear the flag so the next Register initialises again.
 */
using MiveVan;

/// <summary>
/// The voice-chat session: initialises the EIGC client with the SIP settings, registers
/// SIPUserName by challenge and response, and passes every client and user event to the
/// listener given to Register.
/// </summary>
public class EigcSessionManager : EigcSessionManagerI, ClientListener, UserListener
{
	static EigcSessionManager instance;

	/// <summary>
	/// Created on first access; the private constructor allows no other instance.
	/// </summary>
	public static EigcSessionManager Instance
	{
		get
		{
			if (instance == null)
			{
				instance = new EigcSessionManager();
			}
			return instance;
		}
	}

	EigcSessionListener listener;
	bool clientInitialised;

	/// <summary>
	/// Default SIP settings point at the local machine; they must be changed before Register,
	/// because Init reads them there.
	/// </summary>
	EigcSessionManager()
	{
		SIPProxy = "127.0.0.1:5060";
		SIPDomain = "localhost";
		SIPServerName = "vxgw";
		SIPRegistrar = "localhost";
	}

	// SIP settings

	public string SIPProxy { get; set; }
	public string SIPDomain { get; set; }
	public string SIPServerName { get; set; }
	public string SIPRegistrar { get; set; }

	// account (the cloud's EIGC account data)

	public string SIPUserName { get; set; }
	public string UserPassword { get; set; }
	public uint SSRC { get; set; }

	public void Register(EigcSessionListener listener)
	{
		this.listener = listener;

		if (clientInitialised)
		{
			RegisterChallenge();
			return;
		}

		EigcLog.Info("EigcSessionManager::Register(): initialising the client for " + SIPUserName + " at " + SIPProxy);
		// This object is passed as ClientListener, so the outcome arrives in OnInitResponse, which
		// continues with the challenge.
		MiveVan.Client.Instance.Init(SIPProxy, SIPDomain, SIPServerName, SIPRegistrar, SSRC, this);
	}

	public void Unregister()
	{
		MiveVan.Client.Instance.GetUserInterface().UnregisterUser();
	}

	public void ChallengeResponse(string response)
	{
		MiveVan.Client.Instance.GetUserInterface().ChallengeResponse(response);
	}

	public void Terminate()
	{
		// Cleared before the client call so a later Register initialises again.
		clientInitialised = false;
		MiveVan.Client.Instance.Terminate();
	}

	public void EnableEIGCNativeEigcLogging(bool enable)
	{
		MiveVan.Client.Instance.SetProperty("eigc.log", enable ? "1" : "0");
	}

	void RegisterChallenge()
	{
		EigcLog.Info("EigcSessionManager::RegisterChallenge(): registering " + SIPUserName);
		MiveVan.Client.Instance.GetUserInterface().RegisterChallenge(SIPUserName, this);
	}

	// ClientListener

	public void OnInitResponse(ResponseCode code)
	{
		EigcLog.Info("EigcSessionManager::OnInitResponse(): " + code);

		if (listener != null)
		{
			// The listener is told of every init result; on anything but OK no challenge follows
			// and Register has to be called again.
			listener.OnInitResponse(code);
		}

		if (code == ResponseCode.OK)
		{
			clientInitialised = true;
			RegisterChallenge();
		}
	}

	public void OnTerminated()
	{
		clientInitialised = false;
		if (listener != null)
		{
			listener.OnTerminated();
		}
	}

	public void OnStatusChanged(StatusCode status)
	{
		EigcLog.Info("EigcSessionManager::OnStatusChanged(): " + status);
		if (listener != null)
		{
			listener.OnStatusChanged(status);
		}
	}

	/// <summary>
	/// Recording and playback completion are only logged, never passed to the listener.
	/// </summary>
	public void OnVoiceRecordingComplete()
	{
		EigcLog.Info("EigcSessionManager::OnVoiceRecordingComplete()");
	}

	public void OnVoicePlaybackComplete()
	{
		EigcLog.Info("EigcSessionManager::OnVoicePlaybackComplete()");
	}

	// UserListener

	public void OnRegistrationResponse(ResponseCode code)
	{
		EigcLog.Info("EigcSessionManager::OnRegistrationResponse(): " + SIPUserName + " " + code);
		if (listener != null)
		{
			listener.OnRegistrationResponse(code);
		}
	}

	public void OnUnregistrationResponse(ResponseCode code)
	{
		if (listener != null)
		{
			listener.OnUnregistrationResponse(code);
		}
	}

	public void OnRegistrationChallenge(string authorize, ResponseCode code)
	{
		EigcLog.Info("EigcSessionManager::OnRegistrationChallenge(): " + authorize + " " + code);
		if (listener != null)
		{
			listener.OnRegistrationChallenge(authorize, code);
		}
	}
}
