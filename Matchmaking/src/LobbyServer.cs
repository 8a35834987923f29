/*
 * Runs inside a game server process to tie it to a matchmaking lobby. On wake it reads the command
 * line for the launcher's process id, the lobby address and the end-of-game limits. Only when a
 * remote pid was given does it initialise uZone, connect to the lobby, wait in a coroutine for the
 * connection, then announce ServerLaunched and hook the Server's level, player and round events.
 * Those events and the lobby RPCs LaunchGame, Unmanaged, ServerInvisible and TeamAllocation drive
 * the rest: joins are reported by join request id, and during a round a watcher shows or hides the
 * server to matchmaking. Losing the lobby or being made invisible starts coroutines that quit the
 * application once the server is empty or unhealthy.
 */
using System;

public class LobbyServer : UnityEngine.MonoBehaviour {
    public bool DisplayDebug;
    private bool IsLobbyConnected;
    /// <summary>
    /// Zero means no -remotepid argument was seen, and IsLaunchedByZone treats any nonzero value as
    /// launched by uZone. The value is sent back to the lobby in ServerLaunched, where the
    /// prelauncher looks up the starting process by this id.
    /// </summary>
    private int RemoteProcessId;
    private bool IsServerRegistered;
    private bool IsUnmanagedMode;
    /// <summary>
    /// Set true when a round starts and false when it ends; the visibility watcher loops only while
    /// it is true.
    /// </summary>
    private bool IsGameRoundRunnig;

    /// <summary>
    /// Defaults that the -lobbyip= and -lobbyport= command line arguments replace.
    /// </summary>
    private string LobbyIP = NetUtils.LocalIP;
    private int LobbyPort = NetUtils.DefaulMatchmakingServerPort;

    /// <summary>
    /// Maps a connected player's network id to the lobby join request id it joined with, so a
    /// disconnect can be reported to the lobby with the same request id.
    /// </summary>
    private System.Collections.Generic.Dictionary<int, int> PPItoJoinRequest = new System.Collections.Generic.Dictionary<int, int>();

    /// <summary>
    /// Seconds before the end of a death match at which the server counts as nearly done.
    /// -dmdonetime= overrides it, and IsGameNearlyDone_DeathMatch caps it at half the round length.
    /// </summary>
    private float Done_DM_Time =150;
    /// <summary>
    /// A zone control team scoring below this makes the game nearly done, and both teams at or
    /// above it is one condition for the game becoming meaningful again; -zcdonetickets= overrides
    /// it.
    /// </summary>
    private int Done_ZC_Tickets = 30;
    /// <summary>
    /// Last visibility sent to the lobby. It starts true, so an early UpdateGameVisibility(true)
    /// sends nothing, and the watcher uses it to choose which check to run.
    /// </summary>
    private bool LastVisibilityStatusSent = true;

	public LobbyServer()
	{
	}

    public bool IsLaunchedByZone()
    {
        return RemoteProcessId != 0;
    }

    /// <summary>
    /// Reacts to -dmdonetime=value and -zcdonetickets=value and ignores every other entry. The
    /// value is the text between the first '=' and any second one, so -dmdonetime=90 gives 90, and
    /// Convert throws FormatException if that text is not a number.
    /// </summary>
    public void SetGameParams(string[] parameters)
    {
        foreach (var param in parameters)
        {
            if (param.StartsWith("-dmdonetime="))
            {
                String[] values = param.Split('=');
                Done_DM_Time = Convert.ToSingle(values[1]);
                UnityEngine.Debug.Log("Death match done time limit set to " + Done_DM_Time);
            }
            else if (param.StartsWith("-zcdonetickets="))
            {
                String[] values = param.Split('=');
                Done_ZC_Tickets = Convert.ToInt32(values[1]);
                UnityEngine.Debug.Log("Zone control done ticket limit set to " + Done_ZC_Tickets);
            }
        }
    }


    /// <summary>
    /// Reads through to Server.Instance on every access, so it always reflects the current game
    /// rather than a copy.
    /// </summary>
    protected GameInfo GameInfo
    {
        get { return Server.Instance.GameInfo; }
    }


    //ask the OS for the parameters given when executing this
    //used only on the server code
    private void ProcessCommandline()
    {
        // The array starts with the executable path. Each entry is logged with a 1-based index,
        // and the whole list also goes to SetGameParams, so the same command line can set the done
        // limits.
        String[] CommandlineArgs = System.Environment.GetCommandLineArgs();
        String args = "";
        int i_arg = 0;
        foreach (var arg in CommandlineArgs)
        {
            args += "commandline arg_" + (++i_arg) + " :" + arg + "\n";
            if (arg.StartsWith("-remotepid="))
            {
                String[] values = arg.Split('=');
                RemoteProcessId = Convert.ToInt32(values[1]);
                UnityEngine.Debug.Log("Remote PID is " + values[1]);
            }
            else if (arg.StartsWith("-lobbyport="))
            {
                String[] values = arg.Split('=');
                LobbyPort = Convert.ToInt32(values[1]);
            }
            else if (arg.StartsWith("-lobbyip="))
            {
                String[] values = arg.Split('=');
                LobbyIP = values[1];
            }
        }

        UnityEngine.Debug.Log(args);

        SetGameParams(CommandlineArgs);

    }


    /// <summary>
    /// Runs before Start, so the lobby address and RemoteProcessId are already parsed when Start
    /// decides whether to connect.
    /// </summary>
    void Awake()
    {
        //When the game server gets lauched by uZone, process commandline parameters to get
        //lobby address and pid of the uZone process (LobbyServerIP, ...

        ProcessCommandline();

        // Make sure uZone is initialised before attempting to use it
        // this code should be removed if not using uZone.
        if (IsLaunchedByZone())
        {
            UnityEngine.Debug.Log("Launched by uZone, going to initialize uZone.InstanceManager.Server ....");
            uZone.InstanceManager.Server.Initialise();
            uZone.InstanceManager.Server.AddListener(gameObject);
        }
    }


    private void uZone_OnConnected(string id)
    {
        // This callback means the server is connected and running on uZone
        UnityEngine.Debug.Log("uZone_OnConnected: id=" + uZone.InstanceManager.Server.instanceId);

        // Zero means uZone suggested no port; a suggestion is only logged and never applied here.
        if (uZone.InstanceManager.Server.gameServerPort != 0)
        {
            UnityEngine.Debug.Log("uZone suggests this port number: " + uZone.InstanceManager.Server.gameServerPort);

            // The rpc server port is assigned in the process commandline parameters
        }
    }

    private void uZone_OnDisconnected()
    {
        UnityEngine.Debug.Log("uZone_OnDisconnected");
    }

    private void uZone_OnError(uZone.ErrorCode error)
    {
        // Handle any connection errors
        UnityEngine.Debug.Log("uZone_OnError: err=" + error);
    }

    private void uZone_OnTerminate()
    {
        // uZone wants us to quit
        UnityEngine.Debug.Log("uZone_OnTerminate");
        UnityEngine.Application.Quit();
    }

	// Use this for initialization
	public void Start ()
    {

        // Without a remote pid the server neither connects to the lobby nor hooks any Server
        // events, so it runs with no matchmaking at all.
        if (IsLaunchedByZone())
        {
            // Lobby server connection management, nothing special needed server side.
            uLobby.Lobby.AddListener(this);
            // Handlers are attached before connecting. OnLobbyConnected is what sets
            // IsLobbyConnected and releases FinishInitialization, while OnLobbyFailedToConnect
            // quits the process.
            uLobby.Lobby.OnConnected += OnLobbyConnected;
            uLobby.Lobby.OnDisconnected += OnLobbyDisconnected;
            uLobby.Lobby.OnFailedToConnect += OnLobbyFailedToConnect;

            // Connect to the lobby
            if (!IsLobbyConnected)
            {
                UnityEngine.Debug.Log("Connecting to lobby at " + LobbyIP + ":" + LobbyPort + " time=" + UnityEngine.Time.realtimeSinceStartup);
                uLobby.Lobby.ConnectAsServer(LobbyIP, LobbyPort);
            }

            // Wait for connections
            StartCoroutine(FinishInitialization());
        }
	}

    void SuicideServer()
    {
        UnityEngine.Application.Quit();
    }

    /// <summary>
    /// Polls once per frame until OnLobbyConnected sets the flag. The loop itself never times out;
    /// a failed connection ends the process through OnLobbyFailedToConnect instead.
    /// </summary>
    System.Collections.IEnumerator FinishInitialization()
    {
        while (!IsLobbyConnected)
        {
            yield return new UnityEngine.WaitForEndOfFrame();
        }

        UnityEngine.Debug.Log("Connected to lobby at " + LobbyIP + ":" + LobbyPort + " time=" + UnityEngine.Time.realtimeSinceStartup);

        // Tell the lobby about our success (if connected)
        //unlike client RPC's there is *no* check for using rpcOwner here; good.
        if (uLobby.Lobby.isConnected)
            uLobby.Lobby.RPC("ServerLaunched", uLobby.Lobby.lobby, RemoteProcessId, uLink.Network.listenPort);

        // Configure the rest of the server
        Server.Instance.OnLevelLoad += new Server.OnLevelLoadHandler(OnNewLevelLoad);
        // These subscriptions happen only once the lobby is connected, so level, player and round
        // events raised before this point reach none of the handlers below.
        Server.Instance.OnLevelLoaded += new Server.OnLevelLoadedHandler(OnNewLevelLoaded);
        Server.Instance.OnPlayerConnected += new Server.OnPlayerConnectedHandler(OnNewPlayerConnected);
        Server.Instance.OnPlayerDisconnected += new Server.OnPlayerDisconnectedHandler(OnOldPlayerDisconnected);
        Server.Instance.OnRoundStarted += new Server.OnRoundStartedHandler(OnGameRoundStarted);
        Server.Instance.OnRoundEnded += new Server.OnRoundEndedHandler(OnGameRoundEnded);
        Server.Instance.OnPreparingNewRound += new Server.OnPreparingNewRoundHandler(OnGameRoundPreparingNew);
    }

    /// <summary>
    /// After a random first delay of 0 to 20 seconds, it checks every 20 seconds and quits as soon
    /// as PPIManager is missing or lists no players. Only SwitchToUnmanagedMode sets
    /// IsUnmanagedMode, and only to true.
    /// </summary>
    System.Collections.IEnumerator UnmanagedModeSentinel()
    {
        //So not all the servers kill simultaneously (having lost the master) check them at random time
        yield return new UnityEngine.WaitForSeconds(UnityEngine.Random.Range(0.0f,20.0f));

        while (IsUnmanagedMode)
        {
            // THE NEXT CHECK WILL ALLWAYS KILL THE STANDALONE SERVER BEACUSE IT REQIRES OF ANY PLAYER BEING CONNECTED.
            // THE STANDALONE SERVER SHOULD BE RUN WITH -remotepid="some-uZone-pid"
            if (PPIManager.Instance == null || PPIManager.Instance.GetPPIList().Count == 0)
            {
                UnityEngine.Debug.Log("Unmanaged mode: going to suicide because no player is connected to the server");
                SuicideServer();
                break;
            }
            
            yield return new UnityEngine.WaitForSeconds(20.0f);
        }
    }

    void OnGameRoundEnded()
    {
        IsGameRoundRunnig = false;
        // The watcher is started by name, so StopCoroutine by name stops it even when the next
        // round starts before it would see IsGameRoundRunnig cleared.
        StopCoroutine("ServerVisibilityWatcher");
        UpdateGameVisibility(false); //make the game invisible AFTER the round has ended since a new round must start immediately as well to keep players occupied
    }

    /// <summary>
    /// Raised before the next round: it shows the server again after the hide at round end, and
    /// sends nothing if the server is already visible.
    /// </summary>
    void OnGameRoundPreparingNew()
    {
        UpdateGameVisibility(true);
    }

    void OnGameRoundStarted()
    {
        IsGameRoundRunnig = true;
        StartCoroutine("ServerVisibilityWatcher");  //observes if the game server can be visible or not to the lobby players
    }

    /// <summary>
    /// Waits 10 seconds into the round, then every 2 seconds runs the check that matches the last
    /// visibility sent. While visible, it hides the server once the game is nearly done; while
    /// hidden, it shows it again once the game is meaningful.
    /// </summary>
    System.Collections.IEnumerator ServerVisibilityWatcher()
    {
        yield return new UnityEngine.WaitForSeconds(10);

        while (IsGameRoundRunnig)
        {
            if (LastVisibilityStatusSent)
            {
                if (IsGameNearlyDone())
                    UpdateGameVisibility(false); //make the game invisible
            }
            else
            {
                //if game is invisible, watch the game meaningfulness, so it can become visible in latestest phases of the game even
                if (IsGameMeaningfulAgain())
                    UpdateGameVisibility(true);
            }

            yield return new UnityEngine.WaitForSeconds(2);
        }

    }

    void UpdateGameVisibility(bool status)
    {
        // Only a real change is logged and sent, so repeated calls with the same status do
        // nothing.
        bool visibility_changed = LastVisibilityStatusSent != status;

        if (visibility_changed)
        {
            Server.Printf("The game requested to change the match-making visibility status to " + status);

            if (uLobby.Lobby.isConnected)
                uLobby.Lobby.RPC("GameVisible", uLobby.Lobby.lobby, status);

            // Recorded even when the lobby is disconnected and no RPC went out, so this status is
            // not sent again later.
            LastVisibilityStatusSent = status;
        }
    }

    /// <summary>
    /// Game types other than death match and zone control never count as nearly done, so the
    /// watcher never hides them.
    /// </summary>
    bool IsGameNearlyDone()
    {
        if (GameInfo.GameType == E_MPGameType.DeathMatch)
            return IsGameNearlyDone_DeathMatch();
        else if (GameInfo.GameType == E_MPGameType.ZoneControl)
            return IsGameNearlyDone_ZoneControl();

        return false;
    }

    bool IsGameNearlyDone_DeathMatch()
    {
        // Called only for DeathMatch rounds, so the setup is read as DeathMatchInfo to get its
        // time limit.
        float mission_duration = (this.GameInfo.GameSetup as DeathMatchInfo).TimeLimit;
        // Measured on the level-load clock. For example, a round started at 100 s with a 600 s
        // limit, checked at 550 s, has 150 s left.
        float time_left = this.GameInfo.RoundStartTime + mission_duration - UnityEngine.Time.timeSinceLevelLoad;
        float nearly_done_time = Done_DM_Time;

        //The time before mission end when the game server is considered done can not exceed half the length of the mission (mission time)
        if (mission_duration / 2 < nearly_done_time)
            nearly_done_time = mission_duration / 2;
        
        // Example: a 600 s limit keeps the 150 s default, so the game is done with under 150 s
        // left; a 200 s limit caps the threshold to 100 s.
        return (time_left < nearly_done_time);
    }

    /// <summary>
    /// One team makes the game nearly done if its score is below the ticket threshold, it owns
    /// every flag or all but one, or it owns none. For example, with 5 zones, owning 0, 4 or 5
    /// flags qualifies.
    /// </summary>
    bool IsGameNearlyDone_ZoneControl(E_Team team)
    {
        if (GameInfo.TeamScore[team] < Done_ZC_Tickets)
            return true;

        int team_flags = 0;
        int num_flags = (Mission.Instance.GameZone as GameZoneZoneControl).Zones.Count;

        foreach (var flag in (Mission.Instance.GameZone as GameZoneZoneControl).Zones)
        {
            if (flag.FlagOwner == team)
                team_flags++;
        }


        //CALL THE END, THE GAME, IF MORE THAN n-1 FLAGS ARE OWNED BY A TEAM
        if (team_flags >= (num_flags - 1))
            return true;

        if (team_flags == 0)
            return true;


        return false;
    }
    /// <summary>
    /// Either team meeting a done condition is enough to call the whole game nearly done.
    /// </summary>
    bool IsGameNearlyDone_ZoneControl()
    {
        if (IsGameNearlyDone_ZoneControl(E_Team.Bad))
            return true;

        if (IsGameNearlyDone_ZoneControl(E_Team.Good))
            return true;

        return false;
    }

    bool IsGameMeaningfulAgain()
    {
        if (GameInfo.GameType == E_MPGameType.DeathMatch)
            return IsGameMeaningfulAgain_DeathMatch();
        else if (GameInfo.GameType == E_MPGameType.ZoneControl)
            return IsGameMeaningfulAgain_ZoneControl();

        return false;
    }

    /// <summary>
    /// Always false, so a death match that has been hidden stays hidden for the rest of the round.
    /// </summary>
    bool IsGameMeaningfulAgain_DeathMatch()
    {
        return false;
    }

    /// <summary>
    /// The opposite test for one team: false below the ticket threshold, otherwise true only when
    /// the team fully controls at least 2 flags, counted with IsFullyControlledBy rather than
    /// FlagOwner.
    /// </summary>
    bool IsGameMeaningfulAgain_ZoneControl(E_Team team)
    {
        if (GameInfo.TeamScore[team] < Done_ZC_Tickets)
            return false;

        int team_flags = 0;
        int num_flags = (Mission.Instance.GameZone as GameZoneZoneControl).Zones.Count;

        foreach (var flag in (Mission.Instance.GameZone as GameZoneZoneControl).Zones)
        {
            if (flag.IsFullyControlledBy(team))
                team_flags++;
        }


        //CALL THE GAME MEANINGFUL, IF AT LEAST 2 FLAGS ARE FULLY CONTROLLED BY A TEAM
        if (team_flags < 2)
            return false;

        return true;
    }
    
    bool IsGameMeaningfulAgain_ZoneControl()
    {
        // Both teams must pass. For example, Good fully controlling 2 flags while Bad controls 1
        // keeps the game hidden.
        return (IsGameMeaningfulAgain_ZoneControl(E_Team.Good) && IsGameMeaningfulAgain_ZoneControl(E_Team.Bad));
    }

    /// <summary>
    /// A missing Server instance counts as unhealthy, which ends HealthyGameplaySentinel.
    /// </summary>
    bool IsGameplayHealthy()
    {
        if (null != Server.Instance)
        {
            return Server.Instance.IsGameplayHealthy();
        }

        return false;
    }

    /// <summary>
    /// The do/while waits 20 seconds before the first check and repeats that wait. The first
    /// failing check logs and quits the application.
    /// </summary>
    System.Collections.IEnumerator HealthyGameplaySentinel()
    {
        do
        {
            yield return new UnityEngine.WaitForSeconds(20.0f);
        } while (IsGameplayHealthy());

        UnityEngine.Debug.Log("Healty check: the game server seems to be unhealthy, going to suicide");
        SuicideServer();
    }

    public void OnGUI()
    {
        // Drawn only in debug builds with DisplayDebug set in the inspector.
        if (UnityEngine.Debug.isDebugBuild && DisplayDebug)
        {
            UnityEngine.GUILayout.BeginArea(new UnityEngine.Rect(10, 10, 300, 100));
            UnityEngine.GUILayout.Label("Lobby server : ");
            if (uLobby.Lobby.connectionStatus == uLobby.LobbyConnectionStatus.Connecting)
            {
                UnityEngine.GUILayout.Label("Connecting to lobby on " + LobbyIP + ":" + LobbyPort + "...");
            }
            if (uLobby.Lobby.isConnected)
            {
                UnityEngine.GUILayout.Label("Server connected to lobby on " + LobbyIP + ":" + LobbyPort);
            }
            else
            {
                UnityEngine.GUILayout.Label("   Disconnected.");
            }
            UnityEngine.GUILayout.EndArea();
        }
    }

    void OnLobbyConnected()
    {
        if (Game.Instance.GameLog)
            UnityEngine.Debug.Log("Connected to lobby");

        // Setting this flag releases the wait loop in FinishInitialization.
        IsLobbyConnected = true;
    }

    void OnLobbyFailedToConnect(uLobby.LobbyConnectionError error)
    {
        UnityEngine.Debug.LogWarning("Failed to connect to lobby (" + error + "), quiting...");
        // A failed connection quits the process rather than retrying.
        UnityEngine.Application.Quit();
    }

    void OnLobbyDisconnected()
    {
        IsLobbyConnected = false;
        UnityEngine.Debug.Log("Disconnected from lobby");
        // A lost lobby connection does not quit at once: unmanaged mode keeps the server up until
        // no players remain.
        SwitchToUnmanagedMode();
    }

    void OnNewLevelLoad(string name)
    {
        if (IsServerRegistered)
        {
            UpdateServerInfo();
        }
    }

    /// <summary>
    /// The server registers with the lobby on the first level that finishes loading; later loads
    /// take the update path instead.
    /// </summary>
    void OnNewLevelLoaded(string name)
    {
        if (IsServerRegistered)
        {
            UpdateServerInfo();
        }
        else
        {
            RegisterServerInfo();
        }
    }

    void OnNewPlayerConnected(uLink.NetworkPlayer player, int joinRequestId)
    {
        // Dictionary.Add throws if this player id is already mapped. The lobby is told about the
        // join by join request id, not by player id.
        PPItoJoinRequest.Add(player.id, joinRequestId);

        if (uLobby.Lobby.isConnected)
            uLobby.Lobby.RPC("PlayerConnected", uLobby.Lobby.lobby, joinRequestId);
    }

    void OnOldPlayerDisconnected(uLink.NetworkPlayer player)
    {
        int request_id;

        // A player with no recorded join request is only logged, and nothing is sent to the lobby.
        if (PPItoJoinRequest.TryGetValue(player.id, out request_id))
        {
            if (uLobby.Lobby.isConnected)
                uLobby.Lobby.RPC("PlayerDisconnected", uLobby.Lobby.lobby, request_id);

            PPItoJoinRequest.Remove(player.id);
        }
        else
        {
            UnityEngine.Debug.LogWarning("Unable to unregister player from match making! (unknown player.id=" + player.id + ")");
        }
    }


    private string GetServerDescription()
    {
        // The lobby receives the game type's shortcut name, the same form that LaunchGame parses
        // back with GetGameTypeByShortcutName.
        return Server.GetGameTypeShortcutName(Server.Instance.GameInfo.GameType);
    }


    private void RegisterServerInfo()
    {
        // Registration needs both a lobby connection and a running uLink server. If either is
        // missing, IsServerRegistered stays false and the next loaded level tries again.
        if (uLobby.Lobby.isConnected && uLink.Network.isServer)
        {
            string description = GetServerDescription();

            if (uLobby.Lobby.isConnected)
                uLobby.Lobby.RPC("GameLaunched", uLobby.Lobby.lobby, description);

            IsServerRegistered = true;
        }
    }

    private void UpdateServerInfo()
    {
    }

    void SetupPlayerSlotReservationSystem()
    {
        // Only zone control gets a slot reservation. Other types clear it, which makes
        // TeamAllocation drop any team data.
        if (Server.Instance.GameInfo.GameType == E_MPGameType.ZoneControl)
            Server.Instance.SlotReservation = new PlayerSlotReservation();
        else
            Server.Instance.SlotReservation = null;
    }

    void SwitchToUnmanagedMode()
    {
        UnityEngine.Debug.Log("The server is going to unmanaged mode. It will automatically shutdown once empty");

        // This guard ensures repeated disconnects or Unmanaged RPCs start only one sentinel; the
        // log line above is still written every time.
        if (IsUnmanagedMode == false)
        {
            IsUnmanagedMode = true;
            StartCoroutine(UnmanagedModeSentinel());
        }
    }

    /// <summary>
    /// Lobby RPC that configures and starts a game. An unknown shortcut name is logged and the
    /// launch is dropped. Parameters are split on whitespace, so "-dmdonetime=90
    /// -zcdonetickets=20" gives two entries, and these go to both the Server and this class before
    /// StartNewGame.
    /// </summary>
    [UnityEngine.RPC]
    void LaunchGame(string gameTypeName, string gameParams)
    {
        E_MPGameType gameType = E_MPGameType.None;

        try
        {
            gameType = Server.GetGameTypeByShortcutName(gameTypeName);
        }
        catch (System.ArgumentException ae)
        {
            UnityEngine.Debug.LogWarning(ae.Message);
            return;
        }


        UnityEngine.Debug.Log("Configuring the server: gameType=" + gameTypeName + " params=" + gameParams);
        char[] separator = { ' ', '\t', '\r', '\n' };
        String[] splited = gameParams.Split(separator, StringSplitOptions.RemoveEmptyEntries);

        if (splited.Length > 0)
        {
            Server.Instance.SetGameParams(splited);
            SetGameParams(splited);
        }

        Server.Instance.StartNewGame(gameType, true);
        // The reservation choice reads GameInfo.GameType after StartNewGame has run.
        SetupPlayerSlotReservationSystem();
    }

    [UnityEngine.RPC]
    void Unmanaged(uLobby.LobbyMessageInfo info)
    {
        UnityEngine.Debug.Log("A request to switch the server to unmanaged mode received from peer=" + info.sender);
        SwitchToUnmanagedMode();
    }
    [UnityEngine.RPC]
    void ServerInvisible(uLobby.LobbyMessageInfo info)
    {
        //The only peer type that can sent this packet is uZone LOBBYSERVER. Security check in case someone decides to roam.
        if (info.sender.type == uLobby.LobbyPeerType.uZone)
        {
            Server.Printf("The server is invisible to all lobby players now. No new player should be asked to join in since now");
            
            if (Server.Instance != null)
                Server.Instance.NotifyServerInvisible();

            // Once the lobby has hidden this server, this sentinel quits it as soon as gameplay
            // stops being healthy.
            StartCoroutine(HealthyGameplaySentinel());
        }
    }

    /// <summary>
    /// LitJson maps the TeamAllocation JSON onto this shape. ValidTime is passed to every
    /// reservation made, and each array lists the join request ids to reserve for that team.
    /// </summary>
    public class TeamAllocationData
    {
        public float ValidTime;
        public int[] GoodRequestIds;
        public int[] BadRequestIds;
    }

    [UnityEngine.RPC]
    void TeamAllocation(string data, uLobby.LobbyMessageInfo info)
    {
        //The only peer type that can sent this packet is uZone LOBBYSERVER. Security check in case someone decides to roam.
        if (info.sender.type == uLobby.LobbyPeerType.uZone)
        {
            // Null when the game type is not zone control or LaunchGame has not run yet; the data
            // is dropped in that case.
            if (Server.Instance.SlotReservation == null)
            {
                UnityEngine.Debug.LogWarning("A team allocation information has been delivered from the match-making server" +
                    " but the game server is not ready to read/store it!");
                return;
            }

            var info_object = LitJson.JsonMapper.ToObject<TeamAllocationData>(data);

            if (info_object == null)
            {
                UnityEngine.Debug.LogWarning("A team allocation information has been delivered from the match-making server" +
                    " but the game server is unable to decode it!\ndata=" + data);
                return;
            }

            UnityEngine.Debug.Log("data=" + data);

            // Good ids are reserved before Bad ids, all with the same ValidTime.
            foreach (int id in info_object.GoodRequestIds)
                Server.Instance.SlotReservation.MakeNew(id, E_Team.Good, info_object.ValidTime);

            foreach (int id in info_object.BadRequestIds)
                Server.Instance.SlotReservation.MakeNew(id, E_Team.Bad, info_object.ValidTime);
        }
    }
}
