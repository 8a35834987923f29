using System.Collections.Generic;
using LitJson;

namespace Matchmaking
{
    /// <summary>
    /// ServerPreLauncher works to keep the configured amount of prelaunched game instances running per node
    /// (multiplayer process in the context of LobbyLobby). When a game server is selected from the availale ones that
    /// can safely feed a match, the selection process will ask to launch another instance until the qouted amount is reached again.
    /// 
    /// The problem: ServerPreLauncher *needs* to know when a newly prelaunched server has been launched BY CODE.
    /// When we ask the instance manager to start an instance, *it is itself* which ask the node to fork the new process. This happens
    /// then out of its scope and the only control we will have over the newly born process will come *AFTER* the creation, when the kids
    /// calls for its father and ask him to end a previously way given handshake communicating its purpouse. Sometimes, the father remembers 
    /// the handshake and can map the kid to the context, but sometimes the person in charge of preforming this handshake doesn't do their home
    /// work and the kids are uncorrelatable (and falls into the category of ungrateful non recalling anymore its kind father).
    /// 
    /// This is the duty of the static ServerPreLauncher class, to carefully map the en-mass just appearing process handshakes to the processes
    /// they came, by preforming a *soon to be dropped in the near future* person in charge of preforming handskake duty request number correlation with 
    /// the appearing processes: a chronological ordering of event occurance comparisson.
    /// 
    /// This third person ship is intended to be avoided opening the instance manager to provide some handskake manager, by the means of an object, a class or
    /// a pointer in the form of a custom delegate.
    /// </summary>
    internal class ServerPrelauncher
    {

        /// <summary>
        /// Seconds after TimeLaunched within which both the process start and the server's
        /// ServerLaunched must arrive.
        /// </summary>
        const float ServerBootTimeout = 60.0f;

        /// <summary>
        /// Raise an event to notify a successfully prelaunched server, containing an informed
        /// game that is accepting players (should be directly votable by a users' match-solver request
        /// and locally managed by the process match database.
        /// </summary>
        /// <param name="process"></param>
        /// <param name="server"></param>
        public delegate void OnServerPrelaunchedEvent(RemoteProcess process, GameServer server);

        int OptimalPrelaunchedServersPerNode;

        LobbyLobby Lobby;
        List<ProcessToServerCorrelation> StartingServers;

        OnServerPrelaunchedEvent OnServerPrelaunched;

        public ServerPrelauncher(LobbyLobby lobby, OnServerPrelaunchedEvent serverPrelaunched, int optimalPrelaunchedServersPerNode)
        {
            Lobby = lobby;
            OptimalPrelaunchedServersPerNode = optimalPrelaunchedServersPerNode;
            OnServerPrelaunched = serverPrelaunched;
            StartingServers = new List<ProcessToServerCorrelation>();
        }

        public int StartingCount
        {
            get { return StartingServers.Count; }
        }

        public void Update(List<GameServer> prelaunchedServers)
        {
            CheckForTimeouts();
            StartNewServers(prelaunchedServers);
        }

        void CheckForTimeouts()
        {
            float now = LobbyLobby.TimeNow;

            // Uses RemoveAt with i-- so the entry that moves into slot i is not skipped.
            for (int i = 0; i < StartingServers.Count ; i++ )
            {
                if( StartingServers[i].Process.TimeLaunched + ServerBootTimeout < now)
                {
                    RemoteProcess process = StartingServers[i].Process;
                    GameServer game_server = StartingServers[i].Server;

                    string reason = null;
                    
                    if(game_server != null)
                    {
                        if (!process.IsRunning)
                        {
                            reason = "server registered via lobby but the process failed to ACK";
                        }
                        else
                        {
                            reason = "internal error - that must not ever happen";
                        }
                    }
                    else if (!process.IsRunning)
                    {
                        reason = "process did not started";
                    }
                    else
                    {
                        reason = "no server matched the process";
                    }

                    // A running process is stopped through uZone. One that never started is only
                    // dropped from its node's starting list.
                    if (process.IsRunning)
                    {
                        process.Terminate();
                    }
                    else
                    {
                        process.NetworkNode.ProcessFailedToStart(process);
                    }

                    LobbyLobby.LogEvent("!!! Starting server timeouted: process id=" + process.Id + " reason=" + reason);
                    StartingServers.RemoveAt(i);
                    i--;
                }
            }
        }

        void StartNewServers(List<GameServer> prelaunchedServes)
        {
            // Start any new server(s) needed
            foreach (var node in LobbyLobby.ConnectedNodes)
            {
                // At most one start is in flight per node at a time, and only while the node is
                // under its process cap.
                if (node.TotalProcesses < node.MaxProcessCount && node.StartingProcesses.Count == 0)
                {
                    int starting_or_prelaunched = 0;
                    foreach (var correlation in StartingServers)
                    {
                        if (correlation.Process.NetworkNode == node)
                            starting_or_prelaunched++;
                    }
                    foreach (var server in prelaunchedServes)
                    {
                        if (server.Process.NetworkNode == node)
                            starting_or_prelaunched++;
                    }

                    // Starting and prelaunched servers on the node both count toward the per node
                    // target.
                    if (starting_or_prelaunched < OptimalPrelaunchedServersPerNode)
                    {
                        int requestId = 0;
                        RemoteProcess process = Lobby.RequestNewProcess(node, Lobby.PrelaunchProcessName, ref requestId);
                        if (process != null)
                        {
                            StartingServers.Add(new ProcessToServerCorrelation(requestId, process));
                        }
                    }
                }
            }
        }
        NetworkNodeMachine FindSuitableNetworkNode()
        {
            NetworkNodeMachine selected = null;

            return selected;
        }


        

        /// <summary>
        /// Notifies before removing, so the correlation is no longer counted as starting after the
        /// handler runs.
        /// </summary>
        void CorrelationDone(ProcessToServerCorrelation correlation)
        {
            LobbyLobby.Log("Correlation done: game server " + correlation.Server.Peer.endpoint + " runs at context of process.id=" + correlation.Process.Id);
            OnServerPrelaunched(correlation.Process, correlation.Server);
            StartingServers.Remove(correlation);
        }

        /// <summary>
        /// Matches a started instance to its process by uZone request id. Returns null for
        /// instances this class did not start.
        /// </summary>
        public RemoteProcess InstanceToProcess(uZone.GameInstance instance)
        {
            ProcessToServerCorrelation correlation = StartingServers.Find(e => e.RequestId == instance.requestId);

            if (correlation != null)
                return correlation.Process;
            else
                return null;
        }

        public void OnProcessStarted(RemoteProcess process)
        {
            ProcessToServerCorrelation correlation = StartingServers.Find(e => e.Process == process);

            if (correlation != null)
            {
                if (correlation.IsDone)
                    CorrelationDone(correlation);
            }
            else
            {
                LobbyLobby.LogWarning("!!! Internal error? OnProcessStarted failed to find the process: " + process.ToString());
            }
        }

        /// <summary>
        /// ServerLaunched and the process start can arrive in either order. Whichever arrives
        /// second completes the correlation.
        /// </summary>
        public void OnServerLaunched(GameServer server, int remoteProcessId)
        {
            ProcessToServerCorrelation correlation = StartingServers.Find(e => e.Process.Id == remoteProcessId);

            if (correlation == null)
            {
                LobbyLobby.LogWarning("Unable to find a process: id=" + remoteProcessId);
                return;
            }

            correlation.Server = server;

            if (correlation.IsDone)
                CorrelationDone(correlation);
        }

        public class ProcessToServerCorrelation
        {
            public int RequestId;
            public RemoteProcess Process;
            public GameServer Server;

            public ProcessToServerCorrelation(int requestId, RemoteProcess process)
            {
                RequestId = requestId;
                Process = process;
                Server = null;
            }

            /// <summary>
            /// Complete only when uZone has reported the process running and the server has
            /// reported itself through the lobby.
            /// </summary>
            public bool IsDone
            {
                get { return Process.IsRunning && Server != null; }
            }
        }
    }
}
