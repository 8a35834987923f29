/*
 * Groups game servers and join requests by game type and moves each server through its lifecycle.
 * A static factory maps type names to creators that read a configuration and build a context.
 * Inside a context, PrepareGameServer asks a server to launch and lists it as preparing,
 * GameLaunched moves it to prepared and sets its capacity, and RunNewGame moves it to running and
 * hands out the first requests, after the RunNewGameInternal hook that subclasses override.
 * Preupdate drops requests that are no longer pending, Update expires join timeouts and hides
 * running servers once they have been visible long enough, and the enumerators list servers that
 * still take players.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using uLink;
using uLobby;
using System.Linq;

namespace Matchmaking
{
    public class GameContextFactory
    {
        public abstract class Creator
        {
            public abstract GameTypeContext Create(string configName);
        }


        /// <summary>
        /// A single static registry for all contexts; Register uses Dictionary.Add, so registering
        /// the same type name twice throws ArgumentException.
        /// </summary>
        private static Dictionary<string, Creator> Creators = new Dictionary<string, Creator>();


        /// <summary>
        /// Returns null when no creator is registered for typeName, and also when the creator
        /// throws, in which case the exception is logged as a configuration parse failure.
        /// </summary>
        public static GameTypeContext Create(string typeName, string configName)
        {
            Creator creator = null;
            if (Creators.TryGetValue(typeName, out creator))
            {
                try
                {
                    return creator.Create(configName);
                }
                catch (Exception e)
                {
                    LobbyLobby.LogError("Unable to parse " + configName + " configuration file." + "\n" + e);
                }
            }

            return null;
        }

        public static void Register(string typeName, Creator creator)
        {
            Creators.Add(typeName, creator);
        }
    }


    public class GameTypeContext_Creator : GameContextFactory.Creator
    {
        public override GameTypeContext Create(string configName)
        {
            GameTypeContext.Configuration cfg = LobbyLobby.ReadConfig<GameTypeContext.Configuration>(configName);

            return new GameTypeContext(cfg);
        }
    }


    public class GameTypeContext
    {
        public class Configuration
        {
            public string DisplayName = "undefined";
            public int MinPlayersToStartNewServer = 2;
            public int MaxPlayersToStartNewServer = 12;
            public int MaxPlayersOnServer = 12;
            public string ShortcutName = "undefined";
            public float TimeInterval_ServerVisibleInMatchMaking = 3600;
            public int MinRank = 1;
            public int MaxRank = 100;
            public string GameParams = string.Empty;
        }


        public class Statistics
        {
            public int RunningServers;
            public int PreparingServers;
            public int PreparedServers;
            public int JoinRequests;
            public int TotalSlots;
            public int FreeSlots;
            public int ConnectedPlayers;
            public int ConnectingPlayers;
        }


        /// <summary>
        /// Kept after construction because MinRank, MaxRank and GameParams are read from it
        /// directly instead of being copied into fields.
        /// </summary>
        private Configuration Cfg;
        internal int MinPlayersToStartNewServer;
        internal int MaxPlayersToStartNewServer;
        internal int MaxPlayersOnServer;
        internal string ShortcutName;

        public readonly string DisplayName;

        protected float TimeInterval_ServerVisibleInMatchMaking = 3600.0f;  // This time interval must be matched to the sum of all join request checkpoints


        public List<GameServer> PreparingServers = new List<GameServer>();
        public List<GameServer> PreparedServers = new List<GameServer>();
        public List<GameServer> RunningServers = new List<GameServer>();

        public List<JoinGameRequest> JoinRequests = new List<JoinGameRequest>();

        public AssignStrategy CurrentAssignStrategy;



        public GameTypeContext(Configuration cfg)
        {
            Cfg = cfg;

            DisplayName = Cfg.DisplayName;
            MinPlayersToStartNewServer = cfg.MinPlayersToStartNewServer;
            MaxPlayersToStartNewServer = cfg.MaxPlayersToStartNewServer;
            MaxPlayersOnServer = cfg.MaxPlayersOnServer;
            ShortcutName = cfg.ShortcutName;
            TimeInterval_ServerVisibleInMatchMaking = cfg.TimeInterval_ServerVisibleInMatchMaking;

            // In develop mode the interval becomes 0, and UpdateRunningServers skips hiding
            // whenever the interval is not positive, so servers stay visible.
            if (LobbyLobby.IsDevelop)
                TimeInterval_ServerVisibleInMatchMaking = 0.0f;
        }
        
        
        
        

        public virtual bool IsOfMyType(GameServer server)
        {
            return server.GameTypeShortcut == ShortcutName;
        }


        /// <summary>
        /// A group is judged by its highest rank: with members ranked 5, 40 and 12 and a range of 1
        /// to 30 the maximum is 40, so the whole group is rejected.
        /// </summary>
        public virtual bool IsOfMyType(JoinGameRequest request)
        {
            if (request.Data != ShortcutName)
                return false;

            int maxRank = request.Player.Rank;
            if (request.PlayerCount > 1)
            {
                foreach (JoinGameRequest r in request.AllChildRequests())
                {
                    if (r.Player.Rank > maxRank)
                        maxRank = r.Player.Rank;
                }
            }

            return maxRank >= Cfg.MinRank && maxRank <= Cfg.MaxRank;
        }


        public void GameLaunched(GameServer server)
        {
            // A server this context prepared is moved out of the preparing list; a server it did
            // not prepare is adopted by pointing its Context at this context.
            int index = PreparingServers.FindIndex(e => (e == server));
            if (index != -1)
            {
                PreparingServers.RemoveAt(index);
            }
            else
            {
                server.Context = this;
            }
            
            server.MaxPlayers = MaxPlayersOnServer;
            PreparedServers.Add(server);
        }


        public void PrepareGameServer(GameServer server)
        {
            // The LaunchGame RPC is sent before the server is listed as preparing; GameLaunched
            // later moves it to the prepared list.
            Lobby.RPC("LaunchGame", server.Peer, ShortcutName, Cfg.GameParams);

            server.Context = this;
            PreparingServers.Add(server);
        }


        public void ServerDisconnected(GameServer server)
        {
            // Searches all three lists because the caller does not say which state the server was
            // in, then detaches the context from the server.
            PreparedServers.RemoveAll(e => (e == server));
            PreparingServers.RemoveAll(e => (e == server));
            RunningServers.RemoveAll(e => (e == server));

            server.Context = null;
        }


        public void RunNewGame(GameServer server, List<JoinGameRequest> requests)
        {
            // A server that is not in the prepared list is still started; the case is only logged.
            if (PreparedServers.Contains(server))
            {
                PreparedServers.Remove(server);
            }
            else
            {
                LobbyLobby.LogWarning("The game server was not found in the PreparedServers list: context=" + DisplayName + " peer=" + server.Peer + " process.id=" + server.Process.Id);
            }

            // The hook runs before the server is marked running and before any request is
            // accepted, so a subclass can send team data first.
            RunNewGameInternal(server, requests);

            server.TimeWentToRunningState = LobbyLobby.TimeNow;
            RunningServers.Add(server);

            AssignRequestsToGameServer(server, requests);
        }


        public void JoinToExistingGame(GameServer server, List<JoinGameRequest> requests)
        {
            AssignRequestsToGameServer(server, requests);
        }


        public Statistics GetStatistics()
        {
            Statistics statistics = new Statistics();

            statistics.RunningServers = RunningServers.Count;
            statistics.PreparingServers = PreparingServers.Count;
            statistics.PreparedServers = PreparedServers.Count;

            statistics.JoinRequests = JoinRequests.Count;


            // Running servers add both slots and players, while prepared servers add only slots,
            // because no player can be on them yet.
            foreach (GameServer server in RunningServers)
            {
                statistics.TotalSlots += server.MaxPlayerSlots;
                statistics.FreeSlots += server.FreePlayerSlots;
                statistics.ConnectedPlayers += server.JoinedPlayers.Count;
                statistics.ConnectingPlayers += server.JoinRequests.Count;
            }

            foreach (GameServer server in PreparedServers)
            {
                statistics.TotalSlots += server.MaxPlayerSlots;
                statistics.FreeSlots += server.FreePlayerSlots;
            }

            return statistics;
        }


        /// <summary>
        /// Counts the servers on the given node that are still preparing or prepared, and does not
        /// count running ones.
        /// </summary>
        public int HowManyCachingOfThose(NetworkNodeMachine node)
        {
            int result = 0;

            foreach (GameServer server in PreparingServers)
            {
                if (server.Process.NetworkNode == node)
                    result++;
            }

            foreach (GameServer server in PreparedServers)
            {
                if (server.Process.NetworkNode == node)
                    result++;
            }

            return result;
        }


        private void UpdateRunningServers()
        {
            float timeNow = LobbyLobby.TimeNow;

            foreach (GameServer server in RunningServers)
            {
                server.Update();
                // A server is hidden once, when the interval has passed since it started running;
                // for example, started at 1000 with an interval of 3600, it is hidden once the
                // time is past 4600.
                if (server.IsServerVisible && TimeInterval_ServerVisibleInMatchMaking > 0.0f && timeNow > server.TimeWentToRunningState + TimeInterval_ServerVisibleInMatchMaking)
                {
                    server.IsServerVisible = false;
                }
            }
        }


        private void AcceptRequest(GameServer server, JoinGameRequest request)
        {
            // A full server is only logged; the request keeps its status and is not accepted.
            if (server.FreePlayerSlots < 1)
            {
                LobbyLobby.LogWarning("Trying to assign a player to a full server: contex=" + DisplayName + " server=" + server.Peer + " process.id" + server.Process.Id + " request.id=" + request.Id);
                return;
            }

            // Marks the request accepted and stamps its time before the server lists it, and the
            // client is told only after both steps.
            request.Accepted();
            server.JoinRequestAccepted(request);

            LobbyLobby.SendJoinClientAccepted(request, server);
        }


        protected virtual void RunNewGameInternal(GameServer server, List<JoinGameRequest> requests)
        { }

        protected void AssignRequestsToGameServer(GameServer server, List<JoinGameRequest> requests)
        {
            // Each group member is accepted separately and uses its own slot, so a group of 3
            // needs 3 free slots, and members reached after the server is full are skipped with a
            // warning.
            foreach (JoinGameRequest request in requests)
            {
                AcceptRequest(server, request);
                
                foreach (JoinGameRequest r in request.AllChildRequests())
                    AcceptRequest(server, r);
            }
        }




        public void Preupdate()
        {
            // clears JoinRequests from failed ones
            JoinRequests.RemoveAll(e => !e.Player.IsConnected());
            // Runs in two passes: requests from disconnected players go first, then every request
            // that has left the Pending state.
            JoinRequests.RemoveAll(e => e.Status != JoinGameRequest.RequestStatus.Pending);
        }


        public void Update()
        {
            UpdateRunningServers();
        }


        public List<GameServer> GetRedundantServers()
        {
            List<GameServer> results = new List<GameServer>();

            foreach (GameServer server in RunningServers)
            {
                // A running server counts as redundant only when it has no joined players and no
                // pending requests.
                if (server.UsedPlayerSlots == 0)
                    results.Add(server);
            }

            return results;
        }


        public IEnumerable<GameServer> FreeSlotServers()
        {
            // Goes through servers in the order they were added to the running list, so the ones
            // started earliest come first.
            foreach (GameServer server in RunningServers)
            {
                if (server.IsVisible && server.HasFreePlayerSlots())
                    yield return server;
            }
        }


        public IEnumerable<GameServer> FreeSlotServers_FromYoungestToOldest()
        {
            // Walks by index from the end, so the servers started most recently are offered first.
            int current = RunningServers.Count - 1;
            while (current >= 0)
            {
                GameServer server = RunningServers[current];
                if (server.IsVisible && server.HasFreePlayerSlots())
                    yield return server;
                current--;
            }
        }
    }
}
