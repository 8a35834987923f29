// Stand-in for the game's own server (Server) and what it keeps about the running game (GameInfo,
// E_MPGameType, DeathMatchInfo, E_Team, Game). A game is started by StartNewGame: its level loads
// during the next frame (Time.timeSinceLevelLoad starts again), then rounds follow one another.
// A deathmatch round ends at its time limit, a zone-control round when a team has no tickets left;
// a new round starts RoundPause seconds later. Players come from uLink.Network.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum E_MPGameType { None, DeathMatch, ZoneControl }

public enum E_Team { None, Good, Bad }

/// <summary>Setup of a deathmatch: the round's time limit in seconds.</summary>
public class DeathMatchInfo
{
	public float TimeLimit;
}

public class GameInfo
{
	public E_MPGameType GameType = E_MPGameType.None;
	/// <summary>DeathMatchInfo for a deathmatch, null otherwise.</summary>
	public object GameSetup;
	/// <summary>Time.timeSinceLevelLoad when the current round started.</summary>
	public float RoundStartTime;
	/// <summary>Zone control: each team's tickets left.</summary>
	public Dictionary<E_Team, int> TeamScore = new Dictionary<E_Team, int> { { E_Team.Good, 0 }, { E_Team.Bad, 0 } };
}

/// <summary>The game's global settings.</summary>
public class Game
{
	public static readonly Game Instance = new Game();
	/// <summary>Whether game events are logged.</summary>
	public bool GameLog = true;
}

public class Server : MonoBehaviour
{
	public delegate void OnLevelLoadHandler(string name);
	public delegate void OnLevelLoadedHandler(string name);
	public delegate void OnPlayerConnectedHandler(uLink.NetworkPlayer player, int joinRequestId);
	public delegate void OnPlayerDisconnectedHandler(uLink.NetworkPlayer player);
	public delegate void OnRoundStartedHandler();
	public delegate void OnRoundEndedHandler();
	public delegate void OnPreparingNewRoundHandler();

	public event OnLevelLoadHandler OnLevelLoad;
	public event OnLevelLoadedHandler OnLevelLoaded;
	public event OnPlayerConnectedHandler OnPlayerConnected;
	public event OnPlayerDisconnectedHandler OnPlayerDisconnected;
	public event OnRoundStartedHandler OnRoundStarted;
	public event OnRoundEndedHandler OnRoundEnded;
	public event OnPreparingNewRoundHandler OnPreparingNewRound;

	public static Server Instance { get; private set; }

	/// <summary>Port the players connect to (0: any free port), set before Awake.</summary>
	public int ListenPort;
	public int MaxPlayers = 16;
	/// <summary>Seconds between the end of a round and the start of the next.</summary>
	public float RoundPause = 10;

	public GameInfo GameInfo = new GameInfo();
	public PlayerSlotReservation SlotReservation;
	/// <summary>Set once the lobby no longer shows this server to its players.</summary>
	public bool IsInvisible { get; private set; }

	// game params (-timelimit=, -tickets=, -zones=), used by the next level load
	float m_TimeLimit = 600;
	int m_Tickets = 100;
	int m_Zones = 3;

	string m_LoadingLevel;
	bool m_LevelLoaded;
	bool m_RoundRunning;
	float m_NextRoundTime;
	E_MPGameType m_NextGameType = E_MPGameType.None;

	static readonly string[] s_ShortcutNames = { "dm", "zc" };
	static readonly E_MPGameType[] s_ShortcutTypes = { E_MPGameType.DeathMatch, E_MPGameType.ZoneControl };

	public static string GetGameTypeShortcutName(E_MPGameType gameType)
	{
		int i = Array.IndexOf(s_ShortcutTypes, gameType);
		if (i < 0)
			throw new ArgumentException("No shortcut name for game type " + gameType);
		return s_ShortcutNames[i];
	}

	public static E_MPGameType GetGameTypeByShortcutName(string name)
	{
		int i = Array.IndexOf(s_ShortcutNames, name);
		if (i < 0)
			throw new ArgumentException("Unknown game type shortcut name '" + name + "'");
		return s_ShortcutTypes[i];
	}

	public static void Printf(string text)
	{
		Debug.Log("Server: " + text);
	}

	void Awake()
	{
		Instance = this;
		PPIManager.Instance = new PPIManager();
		uLink.Network.PlayerConnected += PlayerConnected;
		uLink.Network.PlayerDisconnected += PlayerDisconnected;
		uLink.Network.InitializeServer(MaxPlayers, ListenPort);
		Printf("serving players on port " + uLink.Network.listenPort);
	}

	void OnDestroy()
	{
		uLink.Network.PlayerConnected -= PlayerConnected;
		uLink.Network.PlayerDisconnected -= PlayerDisconnected;
		uLink.Network.Disconnect();
		if (Instance == this)
		{
			Instance = null;
			PPIManager.Instance = null;
		}
	}

	/// <summary>Reads -timelimit=&lt;seconds&gt;, -tickets=&lt;per team&gt; and -zones=&lt;count&gt;; others are ignored.</summary>
	public void SetGameParams(string[] parameters)
	{
		foreach (string param in parameters)
		{
			string value = param.Substring(param.IndexOf('=') + 1);
			if (param.StartsWith("-timelimit="))
				m_TimeLimit = Convert.ToSingle(value);
			else if (param.StartsWith("-tickets="))
				m_Tickets = Convert.ToInt32(value);
			else if (param.StartsWith("-zones="))
				m_Zones = Convert.ToInt32(value);
		}
	}

	/// <summary>
	/// Loads the game type's level: at once when restartNow or when no round runs (a running round
	/// ends first), otherwise when the current round ends.
	/// </summary>
	public void StartNewGame(E_MPGameType gameType, bool restartNow)
	{
		if (m_RoundRunning && !restartNow)
		{
			m_NextGameType = gameType;
			return;
		}
		if (m_RoundRunning)
			EndRound();
		LoadLevel(gameType);
	}

	public void ChangeServerType_DevelopOnly(E_MPGameType gameType)
	{
		Printf("switching the game type to " + gameType);
		StartNewGame(gameType, true);
	}

	public void NotifyServerInvisible()
	{
		IsInvisible = true;
	}

	/// <summary>Healthy while a level is loaded and at least one player plays on it.</summary>
	public bool IsGameplayHealthy()
	{
		return m_LevelLoaded && PPIManager.Instance.GetPPIList().Count > 0;
	}

	void LoadLevel(E_MPGameType gameType)
	{
		m_NextGameType = E_MPGameType.None;
		m_LevelLoaded = false;
		m_LoadingLevel = GetGameTypeShortcutName(gameType) + "_level";
		GameInfo.GameType = gameType;
		Printf("loading level " + m_LoadingLevel);
		if (OnLevelLoad != null)
			OnLevelLoad(m_LoadingLevel);
	}

	void Update()
	{
		if (m_LoadingLevel != null)
		{
			string level = m_LoadingLevel;
			m_LoadingLevel = null;
			Time.timeSinceLevelLoad = 0;
			bool zoneControl = GameInfo.GameType == E_MPGameType.ZoneControl;
			GameInfo.GameSetup = zoneControl ? null : new DeathMatchInfo { TimeLimit = m_TimeLimit };
			Mission.Instance = new Mission { GameZone = zoneControl ? new GameZoneZoneControl(m_Zones) : new GameZone() };
			m_LevelLoaded = true;
			if (OnLevelLoaded != null)
				OnLevelLoaded(level);
			StartRound();
		}
		else if (m_RoundRunning && IsRoundOver())
		{
			EndRound();
		}
		else if (m_LevelLoaded && !m_RoundRunning && Time.timeSinceLevelLoad >= m_NextRoundTime)
		{
			if (m_NextGameType != E_MPGameType.None)
				LoadLevel(m_NextGameType);
			else
				StartRound();
		}
	}

	bool IsRoundOver()
	{
		if (GameInfo.GameType == E_MPGameType.DeathMatch)
			return Time.timeSinceLevelLoad >= GameInfo.RoundStartTime + ((DeathMatchInfo)GameInfo.GameSetup).TimeLimit;
		return GameInfo.TeamScore[E_Team.Good] <= 0 || GameInfo.TeamScore[E_Team.Bad] <= 0;
	}

	void StartRound()
	{
		bool zoneControl = GameInfo.GameType == E_MPGameType.ZoneControl;
		GameInfo.RoundStartTime = Time.timeSinceLevelLoad;
		GameInfo.TeamScore[E_Team.Good] = GameInfo.TeamScore[E_Team.Bad] = zoneControl ? m_Tickets : 0;
		if (zoneControl)
		{
			// each team starts fully holding its home zones (a half, rounded down); a middle zone is free
			List<ZoneControlFlag> zones = ((GameZoneZoneControl)Mission.Instance.GameZone).Zones;
			for (int i = 0; i < zones.Count; i++)
			{
				zones[i].FlagOwner = i < zones.Count / 2 ? E_Team.Good : i >= zones.Count - zones.Count / 2 ? E_Team.Bad : E_Team.None;
				zones[i].Control = zones[i].FlagOwner == E_Team.None ? 0 : 1;
			}
		}
		if (OnPreparingNewRound != null)
			OnPreparingNewRound();
		m_RoundRunning = true;
		Printf("round started");
		if (OnRoundStarted != null)
			OnRoundStarted();
	}

	void EndRound()
	{
		m_RoundRunning = false;
		m_NextRoundTime = Time.timeSinceLevelLoad + RoundPause;
		Printf("round ended");
		if (OnRoundEnded != null)
			OnRoundEnded();
	}

	void PlayerConnected(uLink.NetworkPlayer player, int joinRequestId)
	{
		PPIManager.Instance.GetPPIList().Add(new PlayerPersistantInfo { Player = player, JoinRequestId = joinRequestId });
		Printf(player + " connected with join request " + joinRequestId);
		if (OnPlayerConnected != null)
			OnPlayerConnected(player, joinRequestId);
	}

	void PlayerDisconnected(uLink.NetworkPlayer player)
	{
		PPIManager.Instance.GetPPIList().RemoveAll(p => p.Player.id == player.id);
		Printf(player + " disconnected");
		if (OnPlayerDisconnected != null)
			OnPlayerDisconnected(player);
	}
}
