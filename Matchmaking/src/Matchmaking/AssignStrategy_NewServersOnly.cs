/*
 * Decides where pending join requests go in one pass. It reads the clock once, copies the request
 * list, and first hot-joins requests into running servers that already have players. That is done
 * in two tiers (premium, then everyone), and each tier has seven passes that loosen the ping and
 * voice rules. It then repeatedly tries to start one new game on a prepared server, one server per
 * network node. For each server it tries a voice profile and then a non-voice profile, filtering,
 * trimming to the maximum and checking the minimum and the age majority. Placed requests are
 * removed from the working copy, so none is used twice in a pass.
 */
using System.Collections.Generic;

namespace Matchmaking
{
    public class AssignStrategy_NewServersOnly_Creator : AssignStrategyFactory.Creator
    {
        #region IModuleCreator implementation

        /// <summary>
        /// Builds the strategy from the configuration stored under configName, together with the
        /// game type context it will read servers and requests from.
        /// </summary>
        public override AssignStrategy Create( string configName, GameTypeContext context )
        {
            var conf = LobbyLobby.ReadConfig<AssignStrategy_NewServersOnly.Configuration>( configName );
            return new AssignStrategy_NewServersOnly( context, conf );
        }

        #endregion
    }

    /// <summary>
    /// Strategy that does not use teams. It hot-joins by majority voice preference and otherwise
    /// starts new games.
    /// </summary>
    public class AssignStrategy_NewServersOnly : AssignStrategy
    {
        #region Config-related fields

        /// <summary>
        /// Every time window, ping limit and the hot-join cutoff below come from this object,
        /// assigned once in the constructor.
        /// </summary>
        private Configuration Conf;
        public class Configuration
        {
            /// <summary>
            /// Ping limits are inclusive: a ping equal to the limit passes, because the check is
            /// "not greater than".
            /// </summary>
            public int OptimalPingTime = 60;
            public int AcceptablePingTime = 100;

            /// <summary>
            /// Length of the strict window: the premium hot-join tier spans 0 to this age, and
            /// ClientRequestMatch requires matching voice and a good ping while a request is
            /// younger than this (shifted by the offset for non-premium requests).
            /// </summary>
            public float OptimalJoinTime = 30.0f;

            /// <summary>
            /// Requests older than this count as old when deciding whether a non-full server may
            /// start. It also ends the non-premium hot-join window and the voice-only window in
            /// ClientRequestMatch.
            /// </summary>
            public float NonOptimalJoinTime = 60.0f;

            /// <summary>
            /// Non-premium requests are ignored for new servers until they are this old, and their
            /// hot-join tier starts at this age.
            /// </summary>
            public float NonPremiumTimeOffset = 5.0f;

            /// <summary>
            /// Hot-joining runs at all only when this is above 5. Running servers older than this
            /// many seconds are skipped.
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
        /// Ordered from strictest to loosest and used in that order by the hot-join passes.
        /// </summary>
        protected enum PingQuality
        {
            Best,
            Optimal,
            Acceptable,
            DoesNotMatter
        }

        /// <summary>
        /// Filter for one hot-join pass, read by DoesMatchPrefs through Ping, PremiumOnly,
        /// RespectVoiceChat and MinRequestAge.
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
        }
        /// <summary>
        /// One shared instance whose fields are overwritten before each pass.
        /// </summary>
        private Preferences Prefs = new Preferences();


        protected class ServerPreferences
        {
            public bool VoiceChatEnabled;
        }

        /// <summary>
        /// Collects the requests picked for one candidate new server under a given voice profile.
        /// </summary>
        protected class ServerContext
        {
            public readonly GameServer Server;
            public List<JoinGameRequest> MatchingRequests;
            public readonly ServerPreferences Preferences;

            /// <summary>
            /// Sum of PlayerCount over MatchingRequests. It stays correct only if the list is
            /// changed through AddRequest, RemoveRequest and ResetRequests.
            /// </summary>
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
            /// A new list is created rather than cleared, so ReduceEvaluatedRequests can keep the
            /// old list as its source while refilling.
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
        /// Refreshed at the start of each ProcessJoinRequestsInternal, so every age check in a pass
        /// uses the same instant.
        /// </summary>
        float m_TimeNow;

        public AssignStrategy_NewServersOnly(GameTypeContext context, Configuration conf)
            : base(context)
        {
            m_TimeNow = LobbyLobby.TimeNow; // because others might use our TimeNow field.
            Conf = conf;
        }

        /// <summary>
        /// At most one prepared server per network node is returned in a pass.
        /// </summary>
        protected IEnumerable<GameServer> NodeServers()
        {
            // Nodes already used in this enumeration. Servers with no process or no node are never
            // yielded.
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

        protected List<JoinGameRequest> GetBestCandidatesForExistingServer(GameServer server, List<JoinGameRequest> requests, Preferences prefs)
        {
            // Optimal players is free slots
            return GetBestCandidates(server, requests, prefs, server.FreePlayerSlots);
        }

        /// <summary>
        /// Compares the request's voice preference with the server's majority, counting both joined
        /// players and pending requests. An empty server accepts anyone. A tie counts as voice:
        /// with 2 people and 1 voice player, 1 &gt;= 1 expects voice; with 3 and 1 it expects no voice.
        /// </summary>
        bool MatchVoiceChat(JoinGameRequest request, GameServer server)
        {
            int count = server.JoinedPlayers.Count + server.JoinRequests.Count;
            if (count == 0)
            {
                return true;
            }

            int vcCount = 0;
            foreach (Player player in server.JoinedPlayers)
            {
                if (player.PrefferVoiceChat)
                    ++vcCount;
            }
            foreach (JoinGameRequest req in server.JoinRequests)
            {
                if (req.Player.PrefferVoiceChat)
                    ++vcCount;
            }

            bool expect = vcCount >= (count / 2.0f);

            return (request.Player.PrefferVoiceChat == expect);
        }

        /// <summary>
        /// A request passes only when it is old enough, is premium if the pass demands it, meets
        /// the ping level, and, when RespectVoiceChat is set, agrees with the server's voice
        /// majority.
        /// </summary>
        protected bool DoesMatchPrefs(Preferences prefs, float timeNow, JoinGameRequest request, GameServer server)
        {
            return request.IsOlderThan(prefs.MinRequestAge, timeNow) && 
                    (!prefs.PremiumOnly || request.Player.PremiumAccount) &&
                     IsInPingRange(request.Player, server, prefs.Ping) &&
                     (!prefs.RespectVoiceChat || MatchVoiceChat(request, server));
        }

        /// <summary>
        /// First-fit by list order; groups are allowed, and it stops once the slots are exactly
        /// filled.
        /// </summary>
        protected List<JoinGameRequest> GetBestCandidates(GameServer server, List<JoinGameRequest> requests, Preferences prefs, int maxPlayerCount)
        {
            int remainingSlots = maxPlayerCount;
            List<JoinGameRequest> newPlayers = new List<JoinGameRequest>();
            float timeNow = TimeNow;
            foreach (JoinGameRequest request in requests)
            {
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
        /// Returns true when the player's ping to the server's public IP meets the requested level.
        /// Unknown levels fall through to false.
        /// </summary>
        bool IsInPingRange(Player player, GameServer server, PingQuality ping)
        {
            switch (ping)
            {
                case PingQuality.Best:
                    {
                        string ip = server.PublicIP;

                        // Tracks the player's lowest ping and the ping to this server. If the
                        // server's IP is not in the list, actual keeps its initial value. If
                        // another host ties the lowest ping, this server still passes.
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
                        // A missing entry (null) fails the check.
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
        /// Non-premium requests wait NonPremiumTimeOffset first. In the optimal window the voice
        /// setting and ping must match. In the non-optimal window non-voice players are kept off
        /// voice servers. After that window any request matches.
        /// </summary>
        bool ClientRequestMatch(ServerContext ctx, JoinGameRequest request)
        {
            // first get the optimal
            float rangeOffset = 0.0f;
            if (!request.Player.PremiumAccount)
            {
                rangeOffset = Conf.NonPremiumTimeOffset;
                if (request.IsYoungerThan(rangeOffset, TimeNow))
                    return false;
            }
            // Subtracting the offset shifts the clock back, so non-premium windows start after the
            // hold-back. With the defaults a non-premium request is ignored until 5 s, is strict
            // until 35 s, is under the voice-only rule until 65 s, and matches anything after
            // that.
            if (request.IsYoungerThan(Conf.OptimalJoinTime, TimeNow - rangeOffset))
            {
                if (request.Player.PrefferVoiceChat != ctx.Preferences.VoiceChatEnabled)
                    return false;

                // The ping passes if it is within AcceptablePingTime or if this server is the
                // player's best, even when that best is above the limit.
                if (!IsInPingRange(request.Player, ctx.Server, PingQuality.Acceptable) &&
                    !IsInPingRange(request.Player, ctx.Server, PingQuality.Best))
                {
                    return false;
                }
            }
            else if (request.IsYoungerThan(Conf.NonOptimalJoinTime, TimeNow - rangeOffset))
            {
                if (ctx.Preferences.VoiceChatEnabled && !request.Player.PrefferVoiceChat)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Adds every matching request in list order with no cap. Trimming to the maximum is left
        /// to ReduceEvaluatedRequests.
        /// </summary>
        void EvaluateAllClientRequests(ServerContext ctx, List<JoinGameRequest> requests)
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
        /// Counts players, not requests, so a group of 3 that has waited long counts 3 towards the
        /// majority.
        /// </summary>
        protected bool CanStartNonFullServer(ServerContext ctx)
        {

            int requestsTotal = 0;
            int requestsOlderThanNonOptimal = 0;
            foreach (JoinGameRequest request in ctx.MatchingRequests)
            {
                int playerCount = request.PlayerCount;
                requestsTotal += playerCount;
                if (request.IsOlderThan(Conf.NonOptimalJoinTime, TimeNow))
                {
                    requestsOlderThanNonOptimal += playerCount;
                }
            }
            // Integer division: 5 players need at least 3 old ones.
            return requestsOlderThanNonOptimal > (requestsTotal / 2);
        }

        /// <summary>
        /// Takes premium requests first, then groups, then anyone who still fits, each pass
        /// first-fit up to the maximum.
        /// </summary>
        protected void ReduceEvaluatedRequests(ServerContext ctx)
        {
            // The old list becomes the source. After ResetRequests the context holds a fresh empty
            // list, so removing from cache does not touch the context.
            List<JoinGameRequest> cache = ctx.MatchingRequests;
            ctx.ResetRequests();

            int max = Context.MaxPlayersToStartNewServer;
            foreach (JoinGameRequest request in cache)
            {
                if (request.Player.PremiumAccount && request.PlayerCount + ctx.PlayerCount <= max)
                {
                    ctx.AddRequest(request);
                    if (ctx.PlayerCount == max)
                        return;
                }
            }

            // Drops requests taken in the premium pass so the group pass cannot add them again.
            cache.RemoveAll((JoinGameRequest e) => {
                return ctx.MatchingRequests.Contains(e);
            });
            // Only groups are taken here. Example with max 6 and requests P (premium, 1), G4, G3,
            // S1, S2: pass one takes P (1), this pass takes G4 (5) and skips G3, and the last pass
            // takes S1 (6) and returns.
            foreach (JoinGameRequest request in cache)
            {
                if ( request.PlayerCount > 1 && request.PlayerCount + ctx.PlayerCount <= max)
                {
                    ctx.AddRequest(request);
                    if (ctx.PlayerCount == max)
                        return;
                }
            }

            cache.RemoveAll((JoinGameRequest e) => {
                return ctx.MatchingRequests.Contains(e);
            });
            // A group skipped earlier still cannot fit, because the count only grows, so in
            // practice this pass adds the remaining singles.
            foreach (JoinGameRequest request in cache)
            {
                if (request.PlayerCount + ctx.PlayerCount <= max)
                {
                    ctx.AddRequest(request);
                    if (ctx.PlayerCount == max)
                        return;
                }
            }
        }

        protected bool TryEstablishNewServer(ServerContext ctx, List<JoinGameRequest> requests)
        {
            EvaluateAllClientRequests(ctx, requests);

            // Checking the minimum first avoids the reduction work when too few players match.
            if (ctx.PlayerCount < Context.MinPlayersToStartNewServer)
                return false;

            // Reduction runs only when there are too many players, so the evaluation order is kept
            // otherwise.
            if (ctx.PlayerCount > Context.MaxPlayersToStartNewServer)
            {
                ReduceEvaluatedRequests(ctx);

                // The reduction is first-fit, so groups that do not fit can leave the count below
                // the minimum even though more than the maximum matched.
                if (ctx.PlayerCount < Context.MinPlayersToStartNewServer)
                    return false;
            }

            // A full server starts at once. A partly filled one needs most of its players to have
            // waited past NonOptimalJoinTime.
            if (ctx.PlayerCount < Context.MaxPlayersToStartNewServer && !CanStartNonFullServer(ctx))
            {
                return false;
            }

            return true;
        }

        protected override void ProcessJoinRequestsInternal()
        {
            m_TimeNow = LobbyLobby.TimeNow; // because others might use our TimeNow field.

            // One ServerPreferences is shared by both contexts and by every node. VoiceChatEnabled
            // is set again before each use, so a context's flag reflects the last assignment, not
            // the value it was created with.
            ServerPreferences profileServer = new ServerPreferences();
            ServerContext newServer = null;

            // Working copy: Context.JoinRequests itself is not changed here, and placed requests
            // are removed only from this copy.
            List<JoinGameRequest> requests = new List<JoinGameRequest>(Context.JoinRequests);

            // join the existing servers first, regardless if they have requests or not
            if ( Conf.JoinToExistingServerTime > 5.0f )
            {
                ProcessJoinRequestsInternal_ExistingServers(requests);
            }

            // and now we start new games while we have enough requests
            do
            {
                newServer = null;
                foreach ( GameServer server in NodeServers() )
                {
                    // The voice profile is tried first, so for each node voice players get the
                    // first chance at a new game.
                    profileServer.VoiceChatEnabled = true;

                    ServerContext newServerContext = new ServerContext(server, profileServer);
                    if (TryEstablishNewServer(newServerContext, requests))
                    {
                        newServer = newServerContext;
                        break;
                    }
                    else
                    {
                        profileServer.VoiceChatEnabled = false;
                        // A fresh context is needed because the first one still holds the requests
                        // picked under the voice profile.
                        ServerContext newServerContext2 = new ServerContext(server, profileServer);

                        if (TryEstablishNewServer(newServerContext2, requests))
                        {
                            newServer = newServerContext2;
                            break;
                        }
                    }
                }
                if (newServer != null)
                {
                    RunNewGame(newServer.Server, newServer.MatchingRequests);
                    // Removing the started game's requests keeps the next iteration from placing
                    // them again.
                    requests.RemoveAll((JoinGameRequest e) => {
                        return newServer.MatchingRequests.Contains(e); });
                }
            } while ( newServer != null );
        }
        #endregion

        #region Joining/Hot-joining to servers
        void TryJoinExistingServers(List<JoinGameRequest> allRequests, Preferences prefs)
        {
            // Servers with no players are skipped, as are those running longer than
            // JoinToExistingServerTime.
            foreach ( GameServer server in Context.FreeSlotServers())
            {
                if (server.UsedPlayerSlots == 0)
                    continue; // not interested in those
                if (TimeNow > (server.TimeWentToRunningState + Conf.JoinToExistingServerTime))
                    continue; // over the limit that server is already in progress

                // Fills the server's free slots first-fit from the current list, which already
                // lacks requests placed on earlier servers.
                List<JoinGameRequest> newPlayers = GetBestCandidatesForExistingServer(server, allRequests, prefs);
                JoinExistingGame(server, newPlayers);
                // Each placed request is removed at once, so a request joins at most one server
                // per pass.
                allRequests.RemoveAll((JoinGameRequest e) => { return newPlayers.Contains(e); });
            }
        }

        /// <summary>
        /// Seven passes loosening ping and then the voice rule, each open to requests older than
        /// timeStart + k/7 of the window.
        /// </summary>
        protected void JoinExistingProcedure(List<JoinGameRequest> requests, float timeStart, float timeEnd, bool premium)
        {
            // The shared instance is overwritten field by field below, so every pass sets the
            // fields it relies on.
            Preferences prefs = Prefs;
            // For the non-premium tier with the defaults the window is 5 to 60 s, a range of 55.
            // The seven thresholds are 5, 12.9, 20.7, 28.6, 36.4, 44.3 and 52.1 s.
            float timeRange = timeEnd - timeStart;
            float timeOffset = timeStart;

            // When false, the pass admits every request, including premium ones still unplaced
            // after the premium tier.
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
            // From here the voice majority is ignored, and ping strictness restarts at Best for
            // older requests.
            prefs.Ping = PingQuality.Best;
            prefs.MinRequestAge = (timeOffset + (timeRange * 3) / 7);
            TryJoinExistingServers(requests, prefs);

            prefs.Ping = PingQuality.Optimal;
            prefs.MinRequestAge = (timeOffset + (timeRange * 4) / 7);
            TryJoinExistingServers(requests, prefs);

            prefs.Ping = PingQuality.Acceptable;
            prefs.MinRequestAge = (timeOffset + (timeRange * 5) / 7);
            TryJoinExistingServers(requests, prefs);

            // Last pass: only the age threshold and the free-slot fit still apply.
            prefs.Ping = PingQuality.DoesNotMatter;
            prefs.MinRequestAge = (timeOffset + (timeRange * 6) / 7);
            TryJoinExistingServers(requests, prefs);
        }

        protected void ProcessJoinRequestsInternal_ExistingServers(List<JoinGameRequest> requests)
        {
            // With no requests left, all fourteen passes would find nothing, so they are skipped.
            if (requests.Count == 0)
                return;

            // Premium requests get the free slots before the non-premium pass begins.
            JoinExistingProcedure(requests, 0.0f, Conf.OptimalJoinTime, true);
            if ( requests.Count == 0 )
                return;
            // The premium tier has already run, so this tier mostly places non-premium requests,
            // but premium ones not yet placed can also match here.
            JoinExistingProcedure(requests, Conf.NonPremiumTimeOffset, Conf.NonOptimalJoinTime, false);
        }

        #endregion
    }
}
