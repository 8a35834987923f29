/*
 * Assigns queued join requests to game servers in two stages on each processing pass. First it
 * tops up running, non-empty servers that have free slots. Then it keeps starting new games on
 * prepared servers until no server can gather enough players. Joining existing servers runs seven
 * greedy passes per time window, each needing an older request and using looser ping and voice
 * rules. Starting a new game tries one prepared server per network node, with voice chat on and
 * then off, and collects, trims and checks requests in a ServerContext. Assigned requests leave a
 * local copy of the queue at once, and one cached time snapshot serves every age check in a pass.
 */
using System.Collections.Generic;

namespace Matchmaking
{
    public class AssignStrategy_LaResistance : AssignStrategy
    {
        #region Config-related fields

        private Configuration Conf;
        public class Configuration
        {
            /// <summary>
            /// Inclusive ping limit for PingQuality.Optimal; AcceptablePingTime is the inclusive
            /// limit for PingQuality.Acceptable. A player with no ping entry for the server fails
            /// both.
            /// </summary>
            public int OptimalPingTime = 60;
            public int AcceptablePingTime = 100;

            /// <summary>
            /// When set, groups are kept out of existing servers, a new server takes at most two
            /// multi-player groups, and in a non-full new server no group may hold more than two
            /// thirds of the players.
            /// </summary>
            public bool SupportTeams;

            /// <summary>
            /// Length of the strict matching phase for new servers, and the end of the premium-only
            /// window for existing servers.
            /// </summary>
            public float OptimalJoinTime = 30.0f;

            /// <summary>
            /// Players in requests older than this count toward starting a non-full server; this
            /// value also ends the second existing-server window.
            /// </summary>
            public float NonOptimalJoinTime = 60.0f;

            /// <summary>
            /// Non-premium requests are refused by new-server matching until they are this old.
            /// This value starts the second existing-server window and shifts the clock used for
            /// the non-premium strict phase.
            /// </summary>
            public float NonPremiumTimeOffset = 5.0f;

            /// <summary>
            /// Servers running longer than this receive no more players, and a negative value
            /// removes the limit. A value from 0 to 5 inclusive turns existing-server joining off
            /// entirely.
            /// </summary>
            public float JoinToExistingServerTime = 50.0f;
        }

        protected class RankRange
        {
            public float FixedRange;
            public float DownRatio;
            public float UpRatio;
        }

        private RankRange OptimalRankRange;
        private RankRange ExtendedRankRange;

        #endregion

        #region Small helper classes/enums

        /// <summary>
        /// Ordered from strictest to loosest; the existing-server passes step through them in this
        /// order.
        /// </summary>
        protected enum PingQuality
        {
            Best,
            Optimal,
            Acceptable,
            DoesNotMatter
        }

        /// <summary>
        /// Filter used to pick existing-server candidates. The single shared instance Prefs has the
        /// fields read by the matching code reassigned before each pass.
        /// </summary>
        protected class Preferences
        {
            public PingQuality Ping;
            public bool PremiumOnly;
            public bool RespectVoiceChat;
            public float MinRequestAge;
            public int MinPlayerCount;
            public int MaxPlayerCount;

            public bool AllowBadPing;
            public bool AllowMultiRequests;
        }
        private Preferences Prefs = new Preferences();


        protected class ServerPreferences
        {
            public bool VoiceChatEnabled;
        }

        /// <summary>
        /// A candidate new game on one server: the requests chosen so far and their summed player
        /// count. AddRequest, RemoveRequest and ResetRequests keep the count in step with the list;
        /// editing MatchingRequests directly would leave PlayerCount stale.
        /// </summary>
        protected class ServerContext
        {
            public readonly GameServer Server;
            public List<JoinGameRequest> MatchingRequests;
            public readonly ServerPreferences Preferences;

            int m_RealPlayerCount;

            public ServerContext(GameServer server, ServerPreferences prefs)
            {
                Server = server;
                Preferences = prefs;

                MatchingRequests = new List<JoinGameRequest>();
            }

            public int PlayerCount
            {
                get { return m_RealPlayerCount; }
            }

            /// <summary>
            /// Replaces the list instead of clearing it, so a caller holding the old list, as
            /// ReduceEvaluatedRequests does, keeps its contents.
            /// </summary>
            public void ResetRequests()
            {
                m_RealPlayerCount = 0;
                MatchingRequests = new List<JoinGameRequest>();
            }

            public void AddRequest(JoinGameRequest request)
            {
                m_RealPlayerCount += request.PlayerCount;
                MatchingRequests.Add(request);
            }

            public void RemoveRequest(JoinGameRequest request)
            {
                m_RealPlayerCount -= request.PlayerCount;
                MatchingRequests.Remove(request);
            }

        }

        #endregion

        #region Constructor

        /// <summary>
        /// Snapshot of LobbyLobby.TimeNow, taken again at the start of each
        /// ProcessJoinRequestsInternal call, so every age and running-time comparison in one pass
        /// sees the same moment.
        /// </summary>
        float m_TimeNow;

        public AssignStrategy_LaResistance(GameTypeContext context, Configuration conf)
            : base(context)
        {
            m_TimeNow = LobbyLobby.TimeNow; // because others might use our TimeNow field.
            Conf = conf;
        }

        /// <summary>
        /// Yields the first prepared server on each distinct network node and skips servers without
        /// a process or node, so each node is tried once per round. It is lazy: when the caller
        /// breaks out early, later nodes are never inspected.
        /// </summary>
        protected IEnumerable<GameServer> NodeServers()
        {
            List<NetworkNodeMachine> nodes = new List<NetworkNodeMachine>();
            foreach ( GameServer server in Context.PreparedServers)
            {
                if ( server.Process != null && server.Process.NetworkNode != null && !nodes.Contains( server.Process.NetworkNode ) )
                {
                    nodes.Add( server.Process.NetworkNode );
                    yield return server;
                }
            }
        }

        #endregion

        #region Request matching to existing servers

        /// <summary>
        /// Limiting candidates to the free slots keeps a server from being filled past capacity.
        /// </summary>
        protected List<JoinGameRequest> GetBestCandidatesForExistingServer(GameServer server, List<JoinGameRequest> requests, Preferences prefs)
        {
            // Optimal players is free slots
            return GetBestCandidates(server, requests, prefs, server.FreePlayerSlots);
        }

        /// <summary>
        /// Voice support is read from the "voicechat" metadata that EstablishNewServer sets. Strict
        /// mode needs the server and the player to agree. Loose mode lets anyone into a server
        /// without voice but keeps players who do not prefer voice out of a voice server.
        /// </summary>
        bool MatchVoiceChat(JoinGameRequest request, GameServer server, bool strictRule)
        {
            bool serverWantsVoice = server.HasMetadata("voicechat");

            if (strictRule)
            {
                return (serverWantsVoice == request.Player.PrefferVoiceChat);
            }
            else
            {
                return (!serverWantsVoice || request.Player.PrefferVoiceChat);
            }
        }

        /// <summary>
        /// All four tests must pass: minimum request age, premium account when required, ping
        /// quality to this server, and the voice rule.
        /// </summary>
        protected bool DoesMatchPrefs(Preferences prefs, float timeNow, JoinGameRequest request, GameServer server)
        {
            return request.IsOlderThan(prefs.MinRequestAge, timeNow) &&
                    (!prefs.PremiumOnly || request.Player.PremiumAccount) &&
                     IsInPingRange(request.Player, server, prefs.Ping) &&
                     MatchVoiceChat(request, server, prefs.RespectVoiceChat);
        }

        /// <summary>
        /// Greedy first-fit in request order: a request that does not fit the remaining slots is
        /// skipped rather than ending the scan. Example with 3 slots and matching groups of 2, 2
        /// and 1: the first 2 is taken (1 left), the second 2 is skipped, and the 1 is taken, which
        /// brings the count to 0 and ends the loop.
        /// </summary>
        protected List<JoinGameRequest> GetBestCandidates(GameServer server, List<JoinGameRequest> requests, Preferences prefs, int maxPlayerCount)
        {
            int remainingSlots = maxPlayerCount;
            List<JoinGameRequest> newPlayers = new List<JoinGameRequest>();
            float timeNow = TimeNow;
            foreach (JoinGameRequest request in requests)
            {
                // Multi-player groups are left out entirely when not allowed, even if they would
                // fit.
                if (!prefs.AllowMultiRequests && request.PlayerCount > 1)
                {
                    continue;
                }

                int playerCount = request.PlayerCount;
                if (remainingSlots >= playerCount && DoesMatchPrefs(prefs, timeNow, request, server))
                {
                    newPlayers.Add(request);
                    remainingSlots -= playerCount;
                    if (remainingSlots == 0)
                        break;
                }
            }
            return newPlayers;
        }

        /// <summary>
        /// Best passes only when the ping to this server's public IP equals the player's lowest
        /// ping to any host, so ties count as best. With no ping entries the two starting values
        /// differ and Best fails. Optimal and Acceptable compare the ping to this server with the
        /// configured inclusive limits and fail when no entry exists.
        /// </summary>
        private bool IsInPingRange(Player player, GameServer server, PingQuality ping)
        {
            switch (ping)
            {
                case PingQuality.Best:
                    {
                        string ip = server.PublicIP;

                        int best = 99999;
                        int actual = 11111;
                        foreach (Player.HostPing p in player.HostPings)
                        {
                            if (p.Ip.Equals(ip))
                            {
                                actual = p.Ping;
                            }

                            if (p.Ping < best)
                            {
                                best = p.Ping;
                            }
                        }

                        if (best == actual)
                        {
                            return true;
                        }
                        break;
                    }
                case PingQuality.Optimal:
                    {
                        string ip = server.PublicIP;
                        Player.HostPing p = player.GetPingFor(ip);
                        return p != null && !(p.Ping > Conf.OptimalPingTime);
                    }
                case PingQuality.Acceptable:
                    {
                        string ip = server.PublicIP;
                        Player.HostPing p = player.GetPingFor(ip);
                        return p != null && !(p.Ping > Conf.AcceptablePingTime);
                    }
                case PingQuality.DoesNotMatter:
                    {
                        return true;
                    }
            }
            return false;
        }

        #endregion

        #region Game starting

        float TimeNow
        {
            get { return m_TimeNow; }
        }

        /// <summary>
        /// Decides whether a request may join a candidate new server. Non-premium requests are
        /// refused until they are NonPremiumTimeOffset old. During the strict phase, checked
        /// against TimeNow moved back by that offset (zero for premium), voice preference must
        /// equal the server's and ping must be acceptable or the player's best. The final loose
        /// voice rule always applies: a voice server takes only voice-preferring players, and a
        /// server without voice takes anyone.
        /// </summary>
        private bool ClientRequestMatch(ServerContext ctx, JoinGameRequest request)
        {
            // first get the optimal
            float rangeOffset = 0.0f;
            if (!request.Player.PremiumAccount)
            {
                rangeOffset = Conf.NonPremiumTimeOffset;
                if (request.IsYoungerThan(rangeOffset, TimeNow))
                    return false;
            }
            if (request.IsYoungerThan(Conf.OptimalJoinTime, TimeNow - rangeOffset))
            {
                if (request.Player.PrefferVoiceChat != ctx.Preferences.VoiceChatEnabled)
                    return false;

                if (!IsInPingRange(request.Player, ctx.Server, PingQuality.Acceptable) &&
                    !IsInPingRange(request.Player, ctx.Server, PingQuality.Best))
                {
                    return false;
                }
            }

            return (!ctx.Preferences.VoiceChatEnabled || request.Player.PrefferVoiceChat);
        }

        /// <summary>
        /// Adds every matching request in queue order without a capacity check;
        /// ReduceEvaluatedRequests trims the result afterwards.
        /// </summary>
        private void EvaluateAllClientRequests(ServerContext ctx, List<JoinGameRequest> requests)
        {
            foreach (JoinGameRequest request in requests)
            {
                if (ClientRequestMatch(ctx, request))
                {
                    ctx.AddRequest(request);
                }
            }
        }

        /// <summary>
        /// Counts players, not requests. With teams, the largest group may be at most two thirds of
        /// all players by integer division: 7 players with a group of 5 gives a limit of 4, so the
        /// start fails. Otherwise more than half the players, again by integer division, must come
        /// from requests older than NonOptimalJoinTime; with 5 players, 3 must be that old.
        /// </summary>
        protected bool CanStartNonFullServer(ServerContext ctx)
        {
            int requestsTotal = 0;
            int requestsOlderThanNonOptimal = 0;
            int maxGroupCount = 1;
            foreach (JoinGameRequest request in ctx.MatchingRequests)
            {
                int playerCount = request.PlayerCount;
                if (playerCount > maxGroupCount)
                {
                    maxGroupCount = playerCount;
                }

                requestsTotal += playerCount;
                if (request.IsOlderThan(Conf.NonOptimalJoinTime, TimeNow))
                {
                    requestsOlderThanNonOptimal += playerCount;
                }
            }

            if (Conf.SupportTeams && maxGroupCount > requestsTotal*2/3)
            {
                return false;
            }

            return requestsOlderThanNonOptimal > (requestsTotal/2);
        }

        /// <summary>
        /// Without teams, a list already within the start limit stays as it is. Otherwise the list
        /// is rebuilt in priority order: premium requests, then the remaining groups, then the
        /// remaining single players. It returns as soon as the limit is reached exactly, and with
        /// teams at most two multi-player groups are taken across the first two phases. Each
        /// addition either checks the fit or adds a single player before the exact-limit return, so
        /// the count never exceeds the limit.
        /// </summary>
        protected void ReduceEvaluatedRequests(ServerContext ctx)
        {
            if (!Conf.SupportTeams && ctx.PlayerCount <= Context.MaxPlayersToStartNewServer)
            {
                return;
            }

            // Keeps the evaluated list. ResetRequests gives ctx a fresh list, so this one still
            // holds every candidate.
            List<JoinGameRequest> cache = ctx.MatchingRequests;
            ctx.ResetRequests();

            int max = Context.MaxPlayersToStartNewServer;
            int largeGroupCount = 0;
            foreach ( JoinGameRequest request in cache )
            {
                if (request.Player.PremiumAccount)
                {
                    int playerCount = request.PlayerCount;
                    if (playerCount + ctx.PlayerCount <= max)
                    {
                        if ( Conf.SupportTeams && playerCount > 1 )
                        {
                            if (largeGroupCount >= 2)
                                continue;
                            largeGroupCount++;
                        }
                        ctx.AddRequest(request);
                        if (ctx.PlayerCount == max)
                            return;
                    }
                }
            }

            // Drops requests already taken so that later phases cannot add them twice, such as a
            // premium single player showing up again in the singles phase.
            cache.RemoveAll((JoinGameRequest e) => {
                return ctx.MatchingRequests.Contains(e);
            });
            foreach ( JoinGameRequest request in cache )
            {
                int playerCount = request.PlayerCount;
                if ( playerCount > 1 )
                {
                    if ( Conf.SupportTeams && largeGroupCount >= 2 )
                        continue;

                    if ( playerCount + ctx.PlayerCount <= max )
                    {
                        ctx.AddRequest( request );
                        if ( ctx.PlayerCount == max )
                            return;
                        largeGroupCount++;
                    }
                }
            }

            cache.RemoveAll((JoinGameRequest e) => {
                return ctx.MatchingRequests.Contains(e);
            });
            foreach ( JoinGameRequest request in cache )
            {
                if ( request.PlayerCount == 1 )
                {
                    ctx.AddRequest( request );
                    if ( ctx.PlayerCount == max )
                        return;
                }
            }
        }

        /// <summary>
        /// Fills the context with all matching requests and then trims them. The minimum is checked
        /// again after trimming because dropped groups can push the count back below it. A game
        /// below the start limit must also pass CanStartNonFullServer.
        /// </summary>
        protected bool TryEstablishNewServer(ServerContext ctx, List<JoinGameRequest> requests)
        {
            EvaluateAllClientRequests(ctx, requests);

            if (ctx.PlayerCount < Context.MinPlayersToStartNewServer)
                return false;

            ReduceEvaluatedRequests(ctx);

            if (ctx.PlayerCount < Context.MinPlayersToStartNewServer)
                return false;

            if (ctx.PlayerCount < Context.MaxPlayersToStartNewServer && !CanStartNonFullServer(ctx))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The metadata lets MatchVoiceChat recognise a voice server later, when players hot-join
        /// it.
        /// </summary>
        private void EstablishNewServer(ServerContext newServer)
        {
            if (newServer.Preferences.VoiceChatEnabled)
            {
                newServer.Server.SetMetadata("voicechat", "true");
            }
            RunNewGame(newServer.Server, newServer.MatchingRequests);
        }

        protected override void ProcessJoinRequestsInternal()
        {
            m_TimeNow = LobbyLobby.TimeNow; // because others might use our TimeNow field.

            ServerContext newServer = null;

            // Works on a local copy, from which requests are removed as they are assigned during
            // the pass.
            List<JoinGameRequest> requests = new List<JoinGameRequest>(Context.JoinRequests);

            // join the existing servers first, regardless if they have requests or not
            if ( Conf.JoinToExistingServerTime > 5.0f || Conf.JoinToExistingServerTime < 0.0f)
            {
                ProcessJoinRequestsInternal_ExistingServers(requests);
            }

            // and now we start new games while we have enough requests
            do
            {
                // Each round scans the nodes from the start because the previous round removed
                // requests. The loop ends on the first round that starts no game.
                newServer = null;
                foreach ( GameServer server in NodeServers() )
                {
                    // Voice chat on is tried first, and the same server without voice is tried
                    // only if that fails. Each attempt gets a fresh context, so a failed attempt
                    // leaves no chosen requests behind.
                    ServerPreferences serverPreferences = new ServerPreferences
                    {
                        VoiceChatEnabled = true,
                    };
                    ServerContext newServerContext = new ServerContext(server, serverPreferences);

                    if (TryEstablishNewServer(newServerContext, requests))
                    {
                        newServer = newServerContext;
                        break;
                    }
                    else
                    {
                        ServerPreferences serverPreferences2 = new ServerPreferences
                        {
                            VoiceChatEnabled = false,
                        };
                        ServerContext newServerContext2 = new ServerContext(server, serverPreferences2);

                        if (TryEstablishNewServer(newServerContext2, requests))
                        {
                            newServer = newServerContext2;
                            break;
                        }
                    }
                }
                if (newServer != null)
                {
                    EstablishNewServer(newServer);
                    // Removing the assigned requests means the next round works only with the
                    // rest.
                    requests.RemoveAll((JoinGameRequest e) => {
                        return newServer.MatchingRequests.Contains(e); });
                }
            } while ( newServer != null );
        }
        #endregion

        #region Joining/Hot-joining to servers
        /// <summary>
        /// Walks servers with free slots from youngest to oldest. It skips empty servers and
        /// servers running longer than JoinToExistingServerTime when that value is not negative, so
        /// only games already in progress receive players. Chosen requests leave the list at once
        /// so the next server cannot take them.
        /// </summary>
        private void TryJoinExistingServers(List<JoinGameRequest> allRequests, Preferences prefs)
        {
            foreach ( GameServer server in Context.FreeSlotServers_FromYoungestToOldest())
            {
                if (Conf.JoinToExistingServerTime >= 0.0f && TimeNow > (server.TimeWentToRunningState + Conf.JoinToExistingServerTime))
                    continue; // over the limit that server is already in progress
                if (server.UsedPlayerSlots == 0)
                    continue; // not interested in those

                List<JoinGameRequest> newPlayers = GetBestCandidatesForExistingServer(server, allRequests, prefs);
                JoinExistingGame(server, newPlayers);
                allRequests.RemoveAll((JoinGameRequest e) => { return newPlayers.Contains(e); });
            }
        }

        /// <summary>
        /// Seven passes over the window from timeStart to timeEnd, each needing an older request
        /// and relaxing rules. The order is best, optimal and acceptable ping with voice respected,
        /// then the same three without voice, then any ping. Minimum ages rise by a seventh of the
        /// window each pass: for 0 to 30 they are 0, 4.29, 8.57, 12.86, 17.14, 21.43 and 25.71.
        /// </summary>
        protected void JoinExistingProcedure(List<JoinGameRequest> requests, float timeStart, float timeEnd, bool premium)
        {
            // An alias to the shared instance, so every assignment below changes Prefs itself.
            Preferences prefs = Prefs;
            float timeRange = timeEnd - timeStart;
            float timeOffset = timeStart;

            // With teams supported, groups never join existing servers.
            prefs.AllowMultiRequests = !Conf.SupportTeams;
            prefs.PremiumOnly = premium;
            prefs.RespectVoiceChat = true;

            // Try to join best ping players
            prefs.Ping = PingQuality.Best;
            prefs.MinRequestAge = (timeOffset + (timeRange * 0) / 7);
            TryJoinExistingServers(requests, prefs);

            prefs.Ping = PingQuality.Optimal;
            prefs.MinRequestAge = (timeOffset + (timeRange * 1) / 7);
            TryJoinExistingServers(requests, prefs);

            // try to join with less strict ping rules
            prefs.Ping = PingQuality.Acceptable;
            prefs.MinRequestAge = (timeOffset + (timeRange * 2) / 7);
            TryJoinExistingServers(requests, prefs);

            // now remove the respectvc rule
            prefs.RespectVoiceChat = false;
            prefs.Ping = PingQuality.Best;
            prefs.MinRequestAge = (timeOffset + (timeRange * 3) / 7);
            TryJoinExistingServers(requests, prefs);

            prefs.Ping = PingQuality.Optimal;
            prefs.MinRequestAge = (timeOffset + (timeRange * 4) / 7);
            TryJoinExistingServers(requests, prefs);

            prefs.Ping = PingQuality.Acceptable;
            prefs.MinRequestAge = (timeOffset + (timeRange * 5) / 7);
            TryJoinExistingServers(requests, prefs);

            prefs.Ping = PingQuality.DoesNotMatter;
            prefs.MinRequestAge = (timeOffset + (timeRange * 6) / 7);
            TryJoinExistingServers(requests, prefs);
        }

        /// <summary>
        /// Premium players are matched first, over the window from 0 to OptimalJoinTime. The rest
        /// of the queue then gets a second run from NonPremiumTimeOffset to NonOptimalJoinTime,
        /// which with the defaults is 5 to 60 in steps of about 7.86. The second run does not
        /// require premium, so leftover premium requests are eligible as well.
        /// </summary>
        protected void ProcessJoinRequestsInternal_ExistingServers(List<JoinGameRequest> requests)
        {
            if (requests.Count == 0)
                return;

            JoinExistingProcedure(requests, 0.0f, Conf.OptimalJoinTime, true);
            if ( requests.Count == 0 )
                return;
            JoinExistingProcedure(requests, Conf.NonPremiumTimeOffset, Conf.NonOptimalJoinTime, false);
        }

        #endregion
    }
}
