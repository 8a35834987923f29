// Stand-in for the game's cloud service (CloudServices): the six account calls the voice-chat
// actions make, each answering a JSON text from an in-memory store of users that a host or test
// fills (AddUser, LinkID). A user may hold one voice-chat (EIGC) account per product, made by
// ProvisionEigcUser with its own user name and a fresh random password and given to the
// conference server (the native voice stand-in, libeigcwrapper). Every call checks the
// user name and password hash; the answer arrives `latency` seconds of game time after the call.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LitJson;

public class CloudServices
{
	/// <summary>One request: isDone once its answer has arrived; then result (JSON) or failInfo.</summary>
	public class AsyncOpResult
	{
		public delegate void AsyncOpResDelegate(AsyncOpResult res);

		readonly float m_ArrivesAt;
		readonly AsyncOpResDelegate m_OnDone;
		bool m_Done;

		public AsyncOpResult(bool succeeded, string answer, float latency, AsyncOpResDelegate onDone)
		{
			isSucceeded = succeeded;
			result = succeeded ? answer : null;
			failInfo = succeeded ? null : answer;
			m_ArrivesAt = UnityEngine.Time.time + latency;
			m_OnDone = onDone;
		}

		public bool isSucceeded { get; private set; }
		public string result { get; private set; }
		public string failInfo { get; private set; }

		public bool isDone
		{
			get
			{
				if (!m_Done && UnityEngine.Time.time >= m_ArrivesAt)
				{
					m_Done = true;
					if (m_OnDone != null)
						m_OnDone(this);
				}
				return m_Done;
			}
		}
	}

	class User
	{
		public string passwordHash;
		public Dictionary<string, string> linkedIDs = new Dictionary<string, string>();
		public Dictionary<string, string[]> eigcAccounts = new Dictionary<string, string[]>(); // productID -> { user, password }
	}

	/// <summary>Gives the voice-chat (EIGC) conference server, the native stand-in, a new account.</summary>
	[DllImport("eigcwrapper")]
	static extern void provisionAccount(string name, string password);

	static CloudServices s_Instance;
	readonly Dictionary<string, User> m_Users = new Dictionary<string, User>();

	/// <summary>Seconds of game time between a call and its answer.</summary>
	public float latency;

	public static CloudServices GetInstance()
	{
		if (s_Instance == null)
			s_Instance = new CloudServices();
		return s_Instance;
	}

	/// <summary>Starts over with an empty store (a new service).</summary>
	public static void Reset()
	{
		s_Instance = new CloudServices();
	}

	public void AddUser(string userName, string passwordHash)
	{
		m_Users[userName] = new User { passwordHash = passwordHash };
	}

	/// <summary>Links an outside id to the user, e.g. LinkID("alice", "FacebookID", "1000042").</summary>
	public void LinkID(string userName, string idType, string id)
	{
		m_Users[userName].linkedIDs[idType] = id;
	}

	public AsyncOpResult IsEigcUserProvisioned(string userName, string productID, string passwordHash, AsyncOpResult.AsyncOpResDelegate onDone)
	{
		return Call(userName, passwordHash, onDone, user => Answer(true, Json("provisioned", user.eigcAccounts.ContainsKey(productID))));
	}

	public AsyncOpResult ProvisionEigcUser(string userName, string productID, string passwordHash, AsyncOpResult.AsyncOpResDelegate onDone)
	{
		return Call(userName, passwordHash, onDone, user =>
		{
			if (user.eigcAccounts.ContainsKey(productID))
				return Answer(false, "already provisioned");
			string[] account = { productID + "_" + userName, Guid.NewGuid().ToString("N").Substring(0, 16) };
			user.eigcAccounts[productID] = account;
			provisionAccount(account[0], account[1]);
			JsonData data = Json("provisioned", true);
			data["username"] = account[0];
			return Answer(true, data);
		});
	}

	public AsyncOpResult UnprovisionEigcUser(string userName, string productID, string passwordHash, AsyncOpResult.AsyncOpResDelegate onDone)
	{
		return Call(userName, passwordHash, onDone, user =>
			user.eigcAccounts.Remove(productID) ? Answer(true, Json("provisioned", false)) : Answer(false, "not provisioned"));
	}

	public AsyncOpResult GetEigcData(string userName, string productID, string passwordHash, AsyncOpResult.AsyncOpResDelegate onDone)
	{
		return Call(userName, passwordHash, onDone, user =>
		{
			string[] account;
			if (!user.eigcAccounts.TryGetValue(productID, out account))
				return Answer(false, "not provisioned");
			JsonData data = Json("username", account[0]);
			data["product"] = productID;
			return Answer(true, data);
		});
	}

	public AsyncOpResult GetEigcPassword(string userName, string productID, string passwordHash, AsyncOpResult.AsyncOpResDelegate onDone)
	{
		return Call(userName, passwordHash, onDone, user =>
		{
			string[] account;
			if (!user.eigcAccounts.TryGetValue(productID, out account))
				return Answer(false, "not provisioned");
			JsonData data = Json("username", account[0]);
			data["password"] = account[1];
			return Answer(true, data);
		});
	}

	/// <summary>Answers {"userid": name} for the user whose idType (e.g. "FacebookID") is id, or {} when none is; any account type.</summary>
	public AsyncOpResult GetUserLinkedWithID(string id, string idType, string accountType, AsyncOpResult.AsyncOpResDelegate onDone)
	{
		JsonData data = new JsonData();
		data.SetJsonType(JsonType.Object);
		foreach (KeyValuePair<string, User> user in m_Users)
		{
			string linked;
			if (user.Value.linkedIDs.TryGetValue(idType, out linked) && linked == id)
				data["userid"] = user.Key;
		}
		return new AsyncOpResult(true, data.ToJson(), latency, onDone);
	}

	AsyncOpResult Call(string userName, string passwordHash, AsyncOpResult.AsyncOpResDelegate onDone, Func<User, KeyValuePair<bool, string>> answer)
	{
		User user;
		KeyValuePair<bool, string> a;
		if (userName == null || !m_Users.TryGetValue(userName, out user))
			a = Answer(false, "unknown user");
		else if (user.passwordHash != passwordHash)
			a = Answer(false, "wrong password hash");
		else
			a = answer(user);
		return new AsyncOpResult(a.Key, a.Value, latency, onDone);
	}

	static KeyValuePair<bool, string> Answer(bool ok, object answer)
	{
		JsonData data = answer as JsonData;
		return new KeyValuePair<bool, string>(ok, data != null ? data.ToJson() : (string)answer);
	}

	static JsonData Json(string key, JsonData value)
	{
		JsonData data = new JsonData();
		data[key] = value;
		return data;
	}
}
