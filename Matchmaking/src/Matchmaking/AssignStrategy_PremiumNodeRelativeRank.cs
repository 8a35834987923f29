/*
 * Assigns queued join requests to game servers in timed stages, with thresholds read from a
 * Configuration, a rank window that scales with each player's rank, and an optional voice-chat
 * match. ProcessJoinRequestsInternal runs JoinExistingProcedure for premium and then non-premium
 * requests, CreateNewProcedure for each, then a last set of relaxed passes. Each procedure mutates
 * the one shared Prefs instance and calls TryJoinExistingServers or TryOccupyNewServer. These pick
 * players greedily via GetBestCandidates and remove them from the shared request list, so every
 * later pass sees only unassigned requests.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Matchmaking
{
    public class AssignStrategy_PremiumNodeRelativeRank: AssignStrategy
    {
        /// <summary>
        /// Tunables filled from a named config by the creator; the time fields are request-age
        /// thresholds that mark stage boundaries.
        /// </summary>
        public class Configuration
        {
            public int OptimalPingTime = 60;
            public int AcceptablePingTime = 100;

            // optimal joining ranges
            public float OptimalPremiumJoinTime = 4;
            public float OptimalPremiumNewServerTime = 8;
            public float OptimalNonPremiumJoinTime = 10;
            public float OptimalNonPremiumNewServerTime = 15;

            public float ExtendedJoinTime = 20;
            
            /// <summary>
            /// With the preferred defaults, a rank-10 player accepts a server average from 10*0.8-1
            /// = 7 to 10*1.4+1 = 15.
            /// </summary>
            public float PrefferedDownRankRatio = 0.8f;
            public float PrefferedUpRankRatio = 1.4f;
            public float PrefferedFixedRankRange = 1;

            public float ExtendedDownRankRatio = 0.6f;
            public float ExtendedUpRankRatio = 2f;
            public float ExtendedFixedRankRange = 3;
        }

		protected enum PingQuality
		{
			Best,
			Optimal,
			Acceptable,
			DoesNotMatter,
		}

        /// <summary>
        /// Window built around a candidate's own rank: from rank*DownRatio - FixedRange to
        /// rank*UpRatio + FixedRange.
        /// </summary>
        protected class RankRange
        {
            public float FixedRange;
            public float DownRatio;
            public float UpRatio;
        }

		protected class Preferences
		{
            public PingQuality Ping;
            public RankRange Rank;
            public bool PremiumOnly;
            /// <summary>
            /// When set, a request must share the server's voice-chat lean (see MatchVoiceChat).
            /// </summary>
            public bool RespectVoiceChat;
            public float MinRequestAge;
		}
     
        private Configuration Conf;
        private RankRange OptimalRankRange;
        private RankRange ExtendedRankRange;
        /// <summary>
        /// Single instance shared by all procedures. Fields a procedure does not set keep their
        /// last value; for example, CreateNewProcedure inherits RespectVoiceChat false from the end
        /// of JoinExistingProcedure.
        /// </summary>
        private Preferences Prefs = new Preferences();

		/// <summary>
		/// Both rank windows are built once here from conf, so changing conf afterwards does not
		/// affect them.
		/// </summary>
		public AssignStrategy_PremiumNodeRelativeRank(GameTypeContext context, Configuration conf) : base(context)
        {
            Conf = conf;

            OptimalRankRange = new RankRange();
            OptimalRankRange.FixedRange = conf.PrefferedFixedRankRange;
            OptimalRankRange.DownRatio = conf.PrefferedDownRankRatio;
            OptimalRankRange.UpRatio = conf.PrefferedUpRankRatio;

            ExtendedRankRange = new RankRange();
            ExtendedRankRange.FixedRange = conf.ExtendedFixedRankRange;
            ExtendedRankRange.DownRatio = conf.ExtendedDownRankRatio;
            ExtendedRankRange.UpRatio = conf.ExtendedUpRankRatio;
        }

		/// <summary>
		/// Picks the node server yielding the most candidates (earlier server on ties) and starts
		/// one game there, or returns null if none reaches minPlayers.
		/// </summary>
		private GameServer TryOccupyNewServer(List<JoinGameRequest> allRequests, Preferences prefs, int minPlayers, int maxPlayers)
		{
			if ( allRequests.Count < minPlayers )
			{
				return null;
			}
			
            GameServer selectedServer = null;
            List<JoinGameRequest> candidatePlayers = null;
			
			foreach ( var server in NodeServers() )
			{
				var candidates = GetBestCandidatesForNewServer(server, allRequests, prefs, maxPlayers);
				if ( candidates.Count >= minPlayers )
				{
					if ( candidatePlayers == null || candidates.Count > candidatePlayers.Count )
					{
						selectedServer = server;
						candidatePlayers = candidates;
					}
				}
			}
			
			if ( selectedServer != null )
			{
                if ( candidatePlayers.Count > maxPlayers )
                {
                    candidatePlayers.RemoveRange(maxPlayers, candidatePlayers.Count - maxPlayers);
                }
                RunNewGame(selectedServer, candidatePlayers);
                allRequests.RemoveAll(_ => candidatePlayers.Contains(_));
			}
			return selectedServer;
		}
		
		/// <summary>
		/// Iterate over servers with unused player slots according to priority, occupy
		/// them and remove joined players from the input requests list.
		/// </summary>
		private void TryJoinExistingServers(List<JoinGameRequest> allRequests, Preferences prefs)
		{
            foreach (var server in Context.FreeSlotServers())
            {
                // Empty servers are skipped; only games that already have players are joined.
                if (server.UsedPlayerSlots == 0)
                    continue;
                
                // Slots offered are the smaller of remaining requests and free slots.
                int allowedSlots = allRequests.Count < server.FreePlayerSlots ? allRequests.Count : server.FreePlayerSlots;

                var newPlayers = GetBestCandidatesForExistingServer(server, allRequests, prefs, allowedSlots);
                JoinExistingGame(server, newPlayers);
                // Placed requests leave the shared list before the next server is tried.
                allRequests.RemoveAll(_ => newPlayers.Contains(_));
            }
		}

        /// <summary>
        /// Runs ten join passes at request ages spaced by tenths of the interval, alternating ping
        /// quality and rank window. Premium run 0→4 gives ages 0, 0.4 … 3.6; non-premium run 4→10
        /// gives 4, 4.6 … 9.4.
        /// </summary>
        protected void JoinExistingProcedure(List<JoinGameRequest> requests, 
            float timeStart, float timeEnd, bool premium)
        {
            Preferences prefs = Prefs;
            float timeInterval = timeEnd - timeStart;
            float dt = timeStart;
            prefs.PremiumOnly = premium;
            prefs.RespectVoiceChat = true;
			prefs.Ping = PingQuality.Best;
			prefs.Rank = OptimalRankRange;
            prefs.MinRequestAge = dt;
			TryJoinExistingServers(requests, prefs);
			
            prefs.Ping = PingQuality.Optimal;
			prefs.MinRequestAge = dt +               timeInterval * 1f / 10f;
			TryJoinExistingServers(requests, prefs);

            prefs.Ping = PingQuality.Best;
			prefs.Rank = ExtendedRankRange;
			prefs.MinRequestAge = dt +               timeInterval * 2f / 10f;
			TryJoinExistingServers(requests, prefs);

            prefs.Ping = PingQuality.Optimal;
			prefs.MinRequestAge = dt +            timeInterval * 3f / 10f;
			TryJoinExistingServers(requests, prefs);
			
            prefs.Ping = PingQuality.Acceptable;
			prefs.Rank = OptimalRankRange;
			prefs.MinRequestAge = dt +            timeInterval * 4f / 10f;
			TryJoinExistingServers(requests, prefs);

			prefs.Rank = ExtendedRankRange;
			prefs.MinRequestAge = dt +            timeInterval * 5f / 10f;
			TryJoinExistingServers(requests, prefs);

            // The last four passes stop requiring a voice-chat match.
            prefs.RespectVoiceChat = false;

            prefs.Ping = PingQuality.Optimal;
			prefs.Rank = OptimalRankRange;
			prefs.MinRequestAge = dt +            timeInterval * 6f / 10f;
			TryJoinExistingServers(requests, prefs);

			prefs.Rank = ExtendedRankRange;
			prefs.MinRequestAge = dt +            timeInterval * 7f / 10f;
			TryJoinExistingServers(requests, prefs);

            prefs.Ping = PingQuality.Acceptable;
			prefs.Rank = OptimalRankRange;
			prefs.MinRequestAge = dt +            timeInterval * 8f / 10f;
			TryJoinExistingServers(requests, prefs);

			prefs.Rank = ExtendedRankRange;
			prefs.MinRequestAge = dt +            timeInterval * 9f / 10f;
			TryJoinExistingServers(requests, prefs);
        }

        /// <summary>
        /// Two occupy passes with the extended rank window: optimal ping at timeStart, acceptable
        /// ping at the midpoint. RespectVoiceChat is not set here and keeps its previous value.
        /// </summary>
        protected void CreateNewProcedure(List<JoinGameRequest> requests, 
            float timeStart, float timeEnd, bool premium)
        {
            Preferences prefs = Prefs;
            float timeInterval = timeEnd - timeStart;
            float dt = timeStart;
            prefs.PremiumOnly = premium;
			prefs.Rank = ExtendedRankRange;

            prefs.Ping = PingQuality.Optimal;
			prefs.MinRequestAge = dt;
			TryOccupyNewServer(requests, prefs, Context.MinPlayersToStartNewServer, Context.MaxPlayersToStartNewServer);

			prefs.Ping = PingQuality.Acceptable;
			prefs.MinRequestAge = dt +                  timeInterval * 1f / 2f;
			TryOccupyNewServer(requests, prefs, Context.MinPlayersToStartNewServer, Context.MaxPlayersToStartNewServer);

            // Joinig and starting predefined server assignments don't interfere.
        }

        protected override void ProcessJoinRequestsInternal()
		{
            var allRequests = new List<JoinGameRequest>(Context.JoinRequests);

            // we have to prioritize premiums thoughout the procedure
            JoinExistingProcedure(allRequests, 0, Conf.OptimalPremiumJoinTime, true);
            // Returns once every request is placed, skipping the remaining passes.
            if ( allRequests.Count == 0 ) return;

            JoinExistingProcedure(allRequests, Conf.OptimalPremiumJoinTime, Conf.OptimalNonPremiumJoinTime, false);
            if ( allRequests.Count == 0 ) return;

            // preferred server starting policy
            CreateNewProcedure(allRequests, Conf.OptimalPremiumJoinTime, Conf.OptimalPremiumNewServerTime, true);
            // Premium window 4→8 gives ages 4 and 6; non-premium window 10→15 gives ages 10 and
            // 12.5.
            CreateNewProcedure(allRequests, Conf.OptimalNonPremiumJoinTime, Conf.OptimalNonPremiumNewServerTime, false);

            var prefs = Prefs;
            prefs.RespectVoiceChat = false;
            
            prefs.PremiumOnly = false;
            prefs.Rank = ExtendedRankRange;
            // Final stage ages are 20.75 (new game, acceptable ping), 21.5 (join, any ping) and
            // 22.25 (new game, any ping), each new game needing at least 2 players.
            float dt = Conf.ExtendedJoinTime;
            float timeInterval = 3f;

            // non optimal players can be assigned to matches we cannot prepare, but they can be joined
            prefs.Ping = PingQuality.Acceptable;
			prefs.MinRequestAge = dt + timeInterval * 1f / 4f;
			TryOccupyNewServer(allRequests, prefs, 2, Context.MaxPlayersToStartNewServer);

            prefs.Ping = PingQuality.DoesNotMatter;
			prefs.MinRequestAge = dt + timeInterval * 2f / 4f;
			TryJoinExistingServers(allRequests, prefs);

			prefs.MinRequestAge = dt + timeInterval * 3f / 4f;
			TryOccupyNewServer(allRequests, prefs, 2, Context.MaxPlayersToStartNewServer);
		}
		
		/// <summary>
		/// We try to assign just one maximally loaded server ate a time.
		/// </summary>
        protected IEnumerable<GameServer> NodeServers()
        {
            var nodes = new List<NetworkNodeMachine>();
            foreach ( var server in Context.PreparedServers )
            {
                if ( server.Process != null && 
                    server.Process.NetworkNode != null && 
                    !nodes.Contains(server.Process.NetworkNode) )
                {
                    nodes.Add(server.Process.NetworkNode);
                    yield return server;
                }
            }
        }

        protected List<JoinGameRequest> GetBestCandidatesForNewServer(GameServer server, List<JoinGameRequest> requests, 
            Preferences prefs, int maxCount)
        {
            // Both entry points share GetBestCandidates; there is no newbie split here.
            return GetBestCandidates(server, requests, prefs, maxCount);
        }

        protected List<JoinGameRequest> GetBestCandidatesForExistingServer(GameServer server, List<JoinGameRequest> requests, 
            Preferences prefs, int maxCount)
        {
            return GetBestCandidates(server, requests, prefs, maxCount);
        }

        private bool MatchVoiceChat(JoinGameRequest request, GameServer server)
        {
            // Counts joined players plus pending requests on the server; a server with neither
            // accepts any request.
            int playerCount = (server.JoinedPlayers.Count + server.JoinRequests.Count);
            if ( playerCount == 0 )
            {
                return true;
            }
            
            int voiceChatCount = 0;
            foreach (var player in server.JoinedPlayers)
            {
                if ( player.PrefferVoiceChat )
                {
                    voiceChatCount++;
                }
            }
            foreach (var jr in server.JoinRequests)
            {
                if ( jr.Player.PrefferVoiceChat )
                {
                    voiceChatCount++;
                }
            }
            // At least half: with 3 players one voice-chat user is not enough, with 2 it is.
            var preferVoiceChat = voiceChatCount >= playerCount / 2.0f;
            // A request matches only when its own preference equals the server's lean, so a player
            // without voice chat is refused by a voice-leaning server, and the reverse.
            return request.Player.PrefferVoiceChat == preferVoiceChat;
        }

        /// <summary>
        /// Actually we are sorting candidates. this is a helper function.
        /// </summary>
        protected bool DoesMatchPrefs(Preferences prefs, float timeNow, JoinGameRequest request, GameServer server)
		{
            // Voice chat is checked only when RespectVoiceChat is set; the other three checks
            // always apply.
            return request.IsOlderThan(prefs.MinRequestAge, timeNow) &&
				((prefs.PremiumOnly && request.Player.PremiumAccount) || (!prefs.PremiumOnly)) &&
				IsInPingRange(request.Player, server, prefs.Ping) &&
                (!prefs.RespectVoiceChat || MatchVoiceChat(request, server));
		}

        protected List<JoinGameRequest> GetBestCandidates(GameServer server, List<JoinGameRequest> requests, 
            Preferences prefs, int maxCount)
		{
			List<JoinGameRequest> candidates = new List<JoinGameRequest>();
            float timeNow = LobbyLobby.TimeNow;

            int playersCount;
            float totalRank = AssignStrategy.CalcAverageRank(server, out playersCount) * playersCount;
            float averageRank = playersCount > 0 ? totalRank / playersCount : 0;
			
            foreach (var request in requests)
			{
				if ( DoesMatchPrefs(prefs, timeNow, request, server) )
				{
					bool isRankMatch = false;

					if ( playersCount == 0 )
					{
						// On an empty server the first matching request is accepted whatever its
						// rank and seeds the average.
						isRankMatch = true;
					}
					else
					{
						isRankMatch = IsInRankRange(request.Player, averageRank, prefs.Rank);
					}

                	if ( isRankMatch )
					{
                        playersCount++;
                        totalRank += request.Player.Rank;
                        averageRank = totalRank / playersCount;

						candidates.Add(request);
						if ( candidates.Count == maxCount )
						{
							break;
						}
					}
                }
			}
			
			return candidates;
		}

		private static bool IsInRankRange(Player player, float rank, RankRange rankRange)
		{
			var playerRank = player.Rank;
			float dRank = playerRank * rankRange.DownRatio - rankRange.FixedRange;
			float uRank = playerRank * rankRange.UpRatio + rankRange.FixedRange;
			// The server's average is tested against a window derived from the candidate's rank.
			// Example, extended window, rank 5: 5*0.6-3 = 0 to 5*2+3 = 13.
			return rank >= dRank && rank <= uRank;
		}

		private bool IsInPingRange(Player player, GameServer server, PingQuality ping)
		{
			string serverIp = server.PublicIP;
            switch (ping)
			{
				case PingQuality.Best:
				{
					// Best passes only when the server's ping equals the player's lowest host
					// ping; ties pass, and an empty HostPings list fails.
					int bestPing = 99999;
					int serverPing = 11111;
                    foreach (var hp in player.HostPings)
					{
						if ( hp.Ip == serverIp )
						{
							serverPing = hp.Ping;
						}
						if ( hp.Ping < bestPing )
						{
							bestPing = hp.Ping;
						}
					}
					return bestPing == serverPing;
				}
				case PingQuality.Optimal:
				{
					// A missing ping entry for the server IP fails the check.
					Player.HostPing p = player.GetPingFor(serverIp);
					return p != null && p.Ping <= Conf.OptimalPingTime;
				}
				case PingQuality.Acceptable:
				{
					Player.HostPing p = player.GetPingFor(serverIp);
					return p != null && p.Ping <= Conf.AcceptablePingTime;
				}
				case PingQuality.DoesNotMatter:
				{
					return true;
				}
			}
			return false;
		}
	}
}
