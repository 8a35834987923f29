/*
 * Runs matchmaking inside a Unity scene. Awake reads lobby.json, builds one GameTypeContext per
 * configured entry with its assign strategy, starts the uLobby listener and subscribes to uZone
 * node and instance events. Each Update runs all contexts in three passes (preupdate, strategy
 * join processing, update), releases empty running servers, lets the prelauncher start processes
 * and gives prelaunched servers to game types, then refreshes the statistics. A server moves from
 * RequestNewProcess through the ServerLaunched RPC into PrelaunchedServers, and then to a game
 * type via PrepareGameServer and the GameLaunched RPC. Player join requests arrive by RPC, are
 * queued on the matching context and are answered through the static accept, fail and timeout
 * helpers, which read the static Conf and Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using UnityEngine;

using LitJson;
using uLobby;

namespace Matchmaking
{
    /// <summary>
    /// The matchmaking service on the "Lobby" object. Game servers and players connect over uLobby;
    /// uZone reports the nodes and the game processes started on them. Each frame the join requests
    /// of every game type are assigned by its strategy, servers are kept prelaunched per node and
    /// handed to the game types.
    /// </summary>
    public class LobbyLobby : MonoBehaviour
    {
        /// <summary>
        /// Filled by LitJson from lobby.json in Awake; the field initialisers give the values used
        /// before Awake.
        /// </summary>
        public class Configuration
        {
            /// <summary>Port the lobby listens on for game servers and players (0: any free port).</summary>
            public int Port = NetUtils.DefaulMatchmakingServerPort;
            public float JoinToGameTimeout = 30;
            public int MaxProcessesPerNetworkNode = 4;
            /// <summary>
            /// Passed to the ServerPrelauncher constructor in Awake.
            /// </summary>
            public int OptimalPrelaunchedServersPerNode = 1;
            /// <summary>Preparing and prepared servers each game type keeps per node.</summary>
            public int PreparedServersPerGameType = 1;
            /// <summary>The uZone instance type of a game server process.</summary>
            public string PrelaunchProcessName = "gameserver";
            /// <summary>
            /// Read through IsDevelop.
            /// </summary>
            public bool Develop;
            /// <summary>
            /// Awake turns each entry into a context; with an empty array no context exists and
            /// every JoinRequest fails with "no game type".
            /// </summary>
            public GameTypeEntry[] GameTypes = new GameTypeEntry[0];
        }

        /// <summary>One game type: its context kind and config file, its strategy and that one's config file.</summary>
        public class GameTypeEntry
        {
            /// <summary>
            /// Type and Strategy must be names registered in RegisterCreators; Config and
            /// StrategyConfig are handed to the factories as they are.
            /// </summary>
            public string Type;
            public string Config;
            public string Strategy;
            public string StrategyConfig;
        }

        /// <summary>The folder of the LitJson config files (name.json).</summary>
        public static string ConfigFolder = Path.Combine(AppContext.BaseDirectory, "config");

        /// <summary>
        /// Static so static helpers can read it; Awake replaces the defaults with the file's
        /// values.
        /// </summary>
        public static Configuration Conf { get; private set; } = new Configuration();

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at that object;
        /// ConnectedNodes returns an empty list while it is null.
        /// </summary>
        static LobbyLobby Instance;
        /// <summary>
        /// Static guard so a second LobbyLobby's Awake does not register the same names again.
        /// </summary>
        static bool CreatorsRegistered;

        /// <summary>
        /// GameTypes and GameTypeStatistics are parallel lists: Awake adds to both together and
        /// Update copies statistics index by index, so adding to one alone breaks that loop.
        /// </summary>
        public List<GameTypeContext> GameTypes = new List<GameTypeContext>();
        public List<GameTypeContext.Statistics> GameTypeStatistics = new List<GameTypeContext.Statistics>();
        /// <summary>
        /// Keyed by uZone node id; a node that connects again under the same id replaces its
        /// machine.
        /// </summary>
        public Dictionary<string, NetworkNodeMachine> IdToNodeMap = new Dictionary<string, NetworkNodeMachine>();
        /// <summary>
        /// Processes from RequestNewProcess; removed when uZone reports the instance stopped.
        /// </summary>
        public List<RemoteProcess> RemoteProcesses = new List<RemoteProcess>();
        /// <summary>
        /// A peer is put in exactly one of GameServers and Players, chosen by its peer type in
        /// OnPeerConnected.
        /// </summary>
        public Dictionary<LobbyPeer, GameServer> GameServers = new Dictionary<LobbyPeer, GameServer>();
        public Dictionary<LobbyPeer, Player> Players = new Dictionary<LobbyPeer, Player>();
        /// <summary>Correlated servers not yet handed to a game type.</summary>
        public List<GameServer> PrelaunchedServers = new List<GameServer>();
        /// <summary>
        /// Created in Awake; Update calls it every frame with the current PrelaunchedServers.
        /// </summary>
        internal ServerPrelauncher Prelauncher;

        /// <summary>
        /// Counters are pre-incremented, so the first id is 1 and 0 is never handed out;
        /// JoinRequest uses 0 as the client request id of a group member with no request of its
        /// own.
        /// </summary>
        int LastProcessId;
        int LastPlayerId;
        int LastJoinRequestId;

        /// <summary>
        /// For example "lobby" reads config/lobby.json; a missing file or bad JSON throws out of
        /// this method, since nothing here catches it.
        /// </summary>
        public static T ReadConfig<T>(string name)
        {
            return JsonMapper.ToObject<T>(File.ReadAllText(Path.Combine(ConfigFolder, name + ".json")));
        }

        public static bool IsDevelop { get { return Conf.Develop; } }

        /// <summary>
        /// Unity game time in seconds; it holds one value for the whole frame.
        /// </summary>
        public static float TimeNow { get { return Time.time; } }

        public static void Log(string message) { Debug.Log("Lobby: " + message); }
        public static void LogWarning(string message) { Debug.LogWarning("Lobby: " + message); }
        public static void LogError(string message) { Debug.LogError("Lobby: " + message); }
        public static void LogEvent(string message) { Debug.Log("Lobby event: " + message); }

        public static List<NetworkNodeMachine> ConnectedNodes
        {
            // Builds a new list on each call holding only nodes whose IsConnected is true.
            get { return Instance == null ? new List<NetworkNodeMachine>() : Instance.IdToNodeMap.Values.Where(e => e.IsConnected).ToList(); }
        }

        public string PrelaunchProcessName { get { return Conf.PrelaunchProcessName; } }

        public string ZoneAddress { get { return uZone.InstanceManager.address; } }

        /// <summary>
        /// Only meaningful after InitializeLobby has bound the port.
        /// </summary>
        public string GetListeningLobbyAddress()
        {
            return Lobby.listenIP + ":" + Lobby.listenPort;
        }

        /// <summary>
        /// The names registered here are the only values GameTypeEntry.Type and Strategy can take;
        /// the factories give null for any other name.
        /// </summary>
        static void RegisterCreators()
        {
            if (CreatorsRegistered)
                return;
            CreatorsRegistered = true;
            GameContextFactory.Register("Default", new GameTypeContext_Creator());
            GameContextFactory.Register("DeathMatch", new GameTypeContext_DeathMatch_Creator());
            GameContextFactory.Register("ZoneControl", new GameTypeContext_ZoneControl_Creator());
            AssignStrategyFactory.Register("ByRankSimple", new AssignStrategy_ByRankSimple_Creator());
            AssignStrategyFactory.Register("LaResistance", new AssignStrategy_LaResistance_Creator());
            AssignStrategyFactory.Register("NewServersOnly", new AssignStrategy_NewServersOnly_Creator());
            AssignStrategyFactory.Register("PremiumNodeRank", new AssignStrategy_PremiumNodeRank_Creator());
            AssignStrategyFactory.Register("PremiumNodeRelativeRank", new AssignStrategy_PremiumNodeRelativeRank_Creator());
        }

        /// <summary>
        /// Order matters: Conf must be loaded before anything reads it, creators registered before
        /// the factories are used, and the prelauncher created before peers can connect and send
        /// ServerLaunched.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Conf = ReadConfig<Configuration>("lobby");
            RegisterCreators();

            foreach (GameTypeEntry entry in Conf.GameTypes)
            {
                GameTypeContext context = GameContextFactory.Create(entry.Type, entry.Config);
                // An unknown type is skipped without adding anything, which keeps GameTypes and
                // GameTypeStatistics the same length.
                if (context == null)
                {
                    LogError("Unknown game type " + entry.Type + " (config " + entry.Config + ")");
                    continue;
                }
                context.CurrentAssignStrategy = AssignStrategyFactory.Create(entry.Strategy, entry.StrategyConfig, context);
                // The context is still added without a strategy; Update then skips its
                // ProcessJoinRequests, so its queued requests are never assigned.
                if (context.CurrentAssignStrategy == null)
                    LogError("Unknown assign strategy " + entry.Strategy + " for " + context.DisplayName);
                GameTypes.Add(context);
                GameTypeStatistics.Add(context.GetStatistics());
                Log("Game type " + context.DisplayName + " (" + entry.Config + ") assigned by " + entry.Strategy);
            }

            Prelauncher = new ServerPrelauncher(this, OnServerPrelaunched, Conf.OptimalPrelaunchedServersPerNode);

            // Registers this object with uLobby so the [RPC] methods below receive calls, and
            // subscribes to peer events; OnDestroy undoes both.
            Lobby.AddListener(this);
            Lobby.OnPeerConnected += OnPeerConnected;
            Lobby.OnPeerDisconnected += OnPeerDisconnected;
            try
            {
                Lobby.InitializeLobby(NetUtils.LocalIP, Conf.Port);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                LogError("Unable to listen on port " + Conf.Port + ": " + e.Message);
                // On a bind failure Awake returns here, so the uZone listener is never added.
                Application.Quit();
                return;
            }
            Log("Listening for game servers and players at " + GetListeningLobbyAddress());

            // Registers this game object with uZone so its node and instance events reach the
            // uZone_ handlers below.
            uZone.InstanceManager.AddListener(gameObject);
        }

        void OnDestroy()
        {
            Lobby.OnPeerConnected -= OnPeerConnected;
            Lobby.OnPeerDisconnected -= OnPeerDisconnected;
            Lobby.RemoveListener(this);
            Lobby.StopLobby();
            // Keeps Instance when a newer lobby has already replaced it.
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Order matters: every Preupdate runs before any strategy, strategies run before context
        /// Update, empty servers are released before the prelauncher counts servers, hand-out
        /// follows prelaunching, and statistics are taken last so they show this frame's state.
        /// </summary>
        void Update()
        {
            foreach (GameTypeContext context in GameTypes)
                context.Preupdate();

            foreach (GameTypeContext context in GameTypes)
                if (context.CurrentAssignStrategy != null)
                    context.CurrentAssignStrategy.ProcessJoinRequests();

            foreach (GameTypeContext context in GameTypes)
                context.Update();

            UnmanageRedundantServers();

            Prelauncher.Update(PrelaunchedServers);
            HandOutPrelaunchedServers();

            for (int i = 0; i < GameTypes.Count; i++)
                GameTypeStatistics[i] = GameTypes[i].GetStatistics();
        }

        /// <summary>Running servers that became empty leave matchmaking: they end once their last player is gone.</summary>
        void UnmanageRedundantServers()
        {
            foreach (GameTypeContext context in GameTypes)
            {
                // Each empty server is told "Unmanaged" and detached from its context; its peer
                // stays in GameServers until it disconnects.
                foreach (GameServer server in context.GetRedundantServers())
                {
                    LogEvent("Server is empty, switching it to unmanaged: process.id=" + server.ProcessId + " peer=" + server.Peer);
                    Lobby.RPC("Unmanaged", server.Peer);
                    context.ServerDisconnected(server);
                }
            }
        }

        /// <summary>Each prelaunched server goes to the game type with the fewest servers caching on its node, while that one has fewer than PreparedServersPerGameType.</summary>
        void HandOutPrelaunchedServers()
        {
            // Iterates over a copy because servers are removed from PrelaunchedServers inside the
            // loop.
            foreach (GameServer server in PrelaunchedServers.ToArray())
            {
                NetworkNodeMachine node = server.Process.NetworkNode;
                // OrderBy is stable, so ties go to the earlier game type. With
                // PreparedServersPerGameType 1 and counts A=1, B=0 on the node, B is picked and
                // prepares the server; with A=1, B=1 the check below fails and the server waits in
                // PrelaunchedServers for a later frame. The context is null only when there are no
                // game types.
                GameTypeContext context = GameTypes.OrderBy(e => e.HowManyCachingOfThose(node)).FirstOrDefault();
                if (context == null || context.HowManyCachingOfThose(node) >= Conf.PreparedServersPerGameType)
                    continue;

                LogEvent("Preparing server for " + context.DisplayName + ": process.id=" + server.ProcessId);
                context.PrepareGameServer(server);
                PrelaunchedServers.Remove(server);
            }
        }

        /// <summary>
        /// Called back by the prelauncher; linking process and server both ways before queuing is
        /// needed because HandOutPrelaunchedServers reads server.Process.NetworkNode.
        /// </summary>
        void OnServerPrelaunched(RemoteProcess process, GameServer server)
        {
            server.Process = process;
            process.ServerLaunched(server);
            PrelaunchedServers.Add(server);
        }

        /// <summary>
        /// The id is passed as -remotepid so the server reports it back in ServerLaunched, and the
        /// lobby IP and port tell the process where to connect; requestId is set by the node
        /// through ref. When the node returns null, nothing is tracked and the id is used up.
        /// </summary>
        public RemoteProcess RequestNewProcess(NetworkNodeMachine node, string type, ref int requestId)
        {
            int id = ++LastProcessId;
            List<string> args = new List<string>
            {
                "-remotepid=" + id,
                "-lobbyip=" + NetUtils.LocalIP,
                "-lobbyport=" + Lobby.listenPort,
            };

            RemoteProcess process = node.StartNewProcess(id, type, args, ref requestId);
            if (process != null)
            {
                RemoteProcesses.Add(process);
                LogEvent("Starting " + type + " process.id=" + id + " on node " + node.NodeName + " (uZone request " + requestId + ")");
            }
            return process;
        }

        #region uZone

        void uZone_OnNodeConnected(uZone.Node node)
        {
            NetworkNodeMachine machine = new NetworkNodeMachine(node);
            // Overwrites any machine already stored under this id.
            IdToNodeMap[node.id] = machine;
            LogEvent("Node connected: id=" + node.id + " name=" + machine.NodeName + " max processes=" + machine.MaxProcessCount);
        }

        void uZone_OnGameInstanceStarted(uZone.GameInstance instance)
        {
            // Only instances the prelauncher is waiting for are accepted; others are logged and
            // left alone.
            RemoteProcess process = Prelauncher.InstanceToProcess(instance);
            if (process == null)
            {
                LogWarning("An instance nobody waits for has started: id=" + instance.id);
                return;
            }

            LogEvent("Process started: process.id=" + process.Id + " instance=" + instance.id);
            // Updates the process, then its node, then the prelauncher, in that order.
            process.Started(instance);
            process.NetworkNode.ProcessStarted(process);
            Prelauncher.OnProcessStarted(process);
        }

        void uZone_OnGameInstanceStopped(uZone.GameInstance instance)
        {
            // Processes that have not started yet have no Instance and are skipped; a stop for an
            // unknown instance is ignored.
            RemoteProcess process = RemoteProcesses.Find(e => e.Instance != null && e.Instance.id == instance.id);
            if (process == null)
                return;

            LogEvent("Process stopped: process.id=" + process.Id + " instance=" + instance.id);
            process.Stopped();
            process.NetworkNode.ProcessStopped(process);
            RemoteProcesses.Remove(process);
        }

        #endregion

        #region Peers

        void OnPeerConnected(LobbyPeer peer)
        {
            // Every peer that is not a server counts as a player.
            if (peer.type == LobbyPeerType.Server)
            {
                GameServers[peer] = new GameServer(peer);
                LogEvent("Game server connected: " + peer);
            }
            else
            {
                // LastPlayerId is incremented here, so the log line below shows the new player's
                // id.
                Players[peer] = new Player(++LastPlayerId, peer);
                Log("Player connected: id=" + LastPlayerId + " " + peer);
            }
        }

        void OnPeerDisconnected(LobbyPeer peer)
        {
            GameServer server;
            Player player;
            // The server is detached from its context, removed from the prelaunched list and from
            // the map; a peer in neither map is ignored.
            if (GameServers.TryGetValue(peer, out server))
            {
                LogEvent("Game server left: process.id=" + server.ProcessId + " " + peer);
                server.Disconnected();
                if (server.Context != null)
                    server.Context.ServerDisconnected(server);
                PrelaunchedServers.Remove(server);
                GameServers.Remove(peer);
            }
            else if (Players.TryGetValue(peer, out player))
            {
                Log("Player left: id=" + player.Id + " " + peer);
                player.Disconnected();
                Players.Remove(peer);
            }
        }

        /// <summary>
        /// Logs and returns null when the sender is not a connected game server; every server RPC
        /// returns early on null.
        /// </summary>
        GameServer FindServer(LobbyMessageInfo info, string rpc)
        {
            GameServer server;
            if (!GameServers.TryGetValue(info.sender, out server))
                LogWarning(rpc + " from a peer that is not a game server: " + info.sender);
            return server;
        }

        Player FindPlayer(LobbyMessageInfo info, string rpc)
        {
            Player player;
            if (!Players.TryGetValue(info.sender, out player))
                LogWarning(rpc + " from a peer that is not a player: " + info.sender);
            return player;
        }

        #endregion

        #region RPCs of game servers

        /// <summary>
        /// The port is stored before the prelauncher correlates the server with its process by
        /// remoteProcessId, the value passed as -remotepid.
        /// </summary>
        [RPC]
        void ServerLaunched(int remoteProcessId, int port, LobbyMessageInfo info)
        {
            GameServer server = FindServer(info, "ServerLaunched");
            if (server == null)
                return;

            server.Port = port;
            LogEvent("Server launched: process.id=" + remoteProcessId + " port=" + port);
            Prelauncher.OnServerLaunched(server, remoteProcessId);
        }

        [RPC]
        void GameLaunched(string description, LobbyMessageInfo info)
        {
            GameServer server = FindServer(info, "GameLaunched");
            if (server == null)
                return;
            // A server needs a process, set once the prelauncher has correlated it, before it can
            // take a game type.
            if (server.Process == null)
            {
                LogWarning("GameLaunched from a server of no process the lobby started: " + info.sender);
                return;
            }

            server.GameLaunched(description);
            // The game type is chosen after server.GameLaunched has recorded the description; a
            // server held by a different type is detached first. With no match the method returns
            // before PrelaunchedServers is touched.
            GameTypeContext context = GameTypes.Find(e => e.IsOfMyType(server));
            if (server.Context != null && server.Context != context)
                server.Context.ServerDisconnected(server);
            if (context == null)
            {
                LogWarning("No game type for the launched game " + description + ": process.id=" + server.ProcessId);
                return;
            }

            PrelaunchedServers.Remove(server);
            context.GameLaunched(server);
            LogEvent("Server prepared for " + context.DisplayName + ": process.id=" + server.ProcessId);
        }

        [RPC]
        void GameVisible(bool visible, LobbyMessageInfo info)
        {
            GameServer server = FindServer(info, "GameVisible");
            if (server != null)
                server.IsGameVisible = visible;
        }

        [RPC]
        void PlayerConnected(int joinRequestId, LobbyMessageInfo info)
        {
            GameServer server = FindServer(info, "PlayerConnected");
            if (server == null)
                return;

            // The id is the lobby-side request.Id sent to the player in JoinRequestAccepted, which
            // the player hands to the server.
            JoinGameRequest request = server.FindJoinRequest(joinRequestId);
            if (request == null)
            {
                LogWarning("PlayerConnected with an unknown join request: request.id=" + joinRequestId + " process.id=" + server.ProcessId);
                return;
            }

            // Request, server and player are updated in that order.
            request.JoinedToGame();
            server.PlayerJoinedToGame(request.Player, request);
            request.Player.JoinedToGame(server, request);
            Log("Player joined: " + request.Player.NickName + " request.id=" + joinRequestId + " process.id=" + server.ProcessId);
        }

        [RPC]
        void PlayerDisconnected(int joinRequestId, LobbyMessageInfo info)
        {
            GameServer server = FindServer(info, "PlayerDisconnected");
            if (server == null)
                return;

            // Looks the player up among those the server has joined, by join request id.
            Player player = server.FindJoinedPlayerByJoinRequest(joinRequestId);
            if (player == null)
            {
                LogWarning("PlayerDisconnected with an unknown join request: request.id=" + joinRequestId + " process.id=" + server.ProcessId);
                return;
            }

            server.PlayerLeftGame(player);
            player.LeftGame();
            Log("Player left the game: " + player.NickName + " process.id=" + server.ProcessId);
        }

        #endregion

        #region RPCs of players

        /// <summary>
        /// A player asks to play a game type. Pings are "ip=milliseconds"; group members are user
        /// names of connected players that sent a join request before (their data is kept); their
        /// pending requests are replaced by this group request.
        /// </summary>
        [RPC]
        void JoinRequest(int clientRequestId, string gameType, string userName, string nickName, int rank, bool premium, bool voiceChat, string[] pings, string[] groupMembers, LobbyMessageInfo info)
        {
            Player player = FindPlayer(info, "JoinRequest");
            if (player == null)
                return;

            // Only a pending request blocks a new one; a request in any other status is simply
            // replaced.
            if (player.ActiveJoinRequest != null && player.ActiveJoinRequest.Status == JoinGameRequest.RequestStatus.Pending)
            {
                JoinRequestFailed(player, clientRequestId, "a join request is pending already");
                return;
            }

            // The profile fields are overwritten before any check below, so they change even when
            // the request then fails.
            player.UserName = userName;
            player.NickName = nickName;
            player.Rank = rank;
            player.PremiumAccount = premium;
            player.PrefferVoiceChat = voiceChat;
            player.HostPings = new List<Player.HostPing>();
            // Each entry is split on '='. For example "host=42" gives Ip "host" and Ping 42, while
            // "a=b=c" (three parts) or "host=x" (not a number) are dropped without error.
            foreach (string ping in pings ?? new string[0])
            {
                string[] parts = ping.Split('=');
                int ms;
                if (parts.Length == 2 && int.TryParse(parts[1], out ms))
                    player.HostPings.Add(new Player.HostPing { Ip = parts[0], Ping = ms });
            }

            // The request id is used up even if the request fails below.
            JoinGameRequest request = new JoinGameRequest(++LastJoinRequestId, clientRequestId, player, gameType);
            foreach (string name in groupMembers ?? new string[0])
            {
                // Members are matched by UserName among connected players other than the
                // requester, first match winning; the first unknown name fails the whole request
                // before any existing request is changed.
                Player member = Players.Values.FirstOrDefault(e => e.UserName == name && e != player);
                if (member == null)
                {
                    JoinRequestFailed(player, clientRequestId, "unknown group member " + name);
                    return;
                }
                JoinGameRequest own = member.ActiveJoinRequest;
                // The child takes the member's current client request id so that member's client
                // can match later replies; it is 0 when the member has no request.
                request.AddChild(new JoinGameRequest(++LastJoinRequestId, own == null ? 0 : own.ClientRequestId, member, gameType));
            }

            // The context is chosen by IsOfMyType on the whole group request.
            GameTypeContext context = GameTypes.Find(e => e.IsOfMyType(request));
            if (context == null)
            {
                JoinRequestFailed(player, clientRequestId, "no game type " + gameType + " for this rank");
                return;
            }

            // Runs only once a context is found: each member's pending request is canceled and
            // replaced by its child in this group request.
            request.CallOnChildren(child =>
            {
                JoinGameRequest own = child.Player.ActiveJoinRequest;
                if (own != null && own.Status == JoinGameRequest.RequestStatus.Pending)
                    own.Canceled();
                child.Player.ActiveJoinRequest = child;
            });
            player.ActiveJoinRequest = request;
            // Queued on the context; its strategy handles it in the next Update.
            context.JoinRequests.Add(request);
            Log("Join request: " + nickName + " rank=" + rank + " type=" + context.DisplayName + " players=" + request.PlayerCount + " request.id=" + request.Id);
        }

        /// <summary>Cancels the player's pending join request (with its group).</summary>
        [RPC]
        void CancelJoinRequest(int clientRequestId, LobbyMessageInfo info)
        {
            Player player = FindPlayer(info, "CancelJoinRequest");
            if (player == null)
                return;

            JoinGameRequest request = player.ActiveJoinRequest;
            // Canceling needs the same client request id and a still pending request; anything
            // else is only logged, with no reply to the client.
            if (request == null || request.ClientRequestId != clientRequestId || request.Status != JoinGameRequest.RequestStatus.Pending)
            {
                LogWarning("Nothing to cancel: " + player.NickName + " client request " + clientRequestId);
                return;
            }

            // Member players lose their active request before the group is canceled; only the
            // leader is sent JoinRequestCanceled.
            foreach (JoinGameRequest child in request.AllChildRequests())
                child.Player.ActiveJoinRequest = null;
            request.Canceled();
            player.ActiveJoinRequest = null;
            Lobby.RPC("JoinRequestCanceled", player.Peer, clientRequestId);
            Log("Join request canceled: " + player.NickName + " request.id=" + request.Id);
        }

        /// <summary>
        /// Always logs; the reply RPC is sent only while the player is still connected.
        /// </summary>
        static void JoinRequestFailed(Player player, int clientRequestId, string reason)
        {
            Log("Join request failed: " + player.NickName + " client request " + clientRequestId + ": " + reason);
            if (player.IsConnected())
                Lobby.RPC("JoinRequestFailed", player.Peer, clientRequestId, reason);
        }

        /// <summary>Tells the player where to play: the server's IP and port and the join request id to give it.</summary>
        public static void SendJoinClientAccepted(JoinGameRequest request, GameServer server)
        {
            // request.Id is sent so the player can give it to the server, which reports it back in
            // PlayerConnected and PlayerDisconnected.
            LogEvent("Join request accepted: " + request.Player.NickName + " request.id=" + request.Id + " server " + server.PublicIP + ":" + server.Port + " process.id=" + server.ProcessId);
            if (request.Player.IsConnected())
                Lobby.RPC("JoinRequestAccepted", request.Player.Peer, request.ClientRequestId, server.PublicIP, server.Port, request.Id);
        }

        /// <summary>The player did not reach the game server in time.</summary>
        public static void JoinRequestConnectToGameTimeouted(JoinGameRequest request)
        {
            request.JoinToGameTimeouted();
            // Cleared only if it is still this request, so a newer request of the player is kept.
            if (request.Player.ActiveJoinRequest == request)
                request.Player.ActiveJoinRequest = null;
            JoinRequestFailed(request.Player, request.ClientRequestId, "timeout");
        }

        #endregion
    }
}
