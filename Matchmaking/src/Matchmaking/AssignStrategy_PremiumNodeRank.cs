/*
 * Assigns queued join requests to game servers in timed stages, favouring premium accounts, low
 * ping and similar rank. ProcessJoinRequestsInternal copies the context's request list and runs a
 * fixed sequence of passes over it; each pass relaxes ping quality, rank range or the premium
 * filter, and requires an older request age. Join passes add players to servers that already have
 * players, through TryJoinExistingServers. Occupy passes start at most one new game each, through
 * TryOccupyNewServer, on a prepared server chosen per network node. Both pick players greedily
 * against a running average rank and remove assigned requests from the shared list, so later
 * passes see only what is left.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Matchmaking
{
	public class AssignStrategy_PremiumNodeRank: AssignStrategy
    {
        /// <summary>
        /// Ping ceilings for the Optimal and Acceptable checks in IsInPingRange.
        /// </summary>
        private const int OptimalPingTime = 60;
        private const int AcceptablePingTime = 100;

        /// <summary>
        /// Request-age thresholds that mark stage boundaries; ProcessJoinRequestsInternal derives
        /// intermediate ages from them, e.g. 4 * 1/3 ≈ 1.33.
        /// </summary>
        private const float PremiumOnlyTimeInterval = 4;
        private const float NonPremiumOptimalTimeInterval = 10;
        private const float NonOptimalJoinTimeInterval = 15;

        /// <summary>
        /// Allowed distance either side of the running average rank: ±2.5 in preferred passes, ±5
        /// in extended passes.
        /// </summary>
        private float PrefferedRankRange = 2.5f;
        private float ExtendedRankRange = 5f;
        
        
		protected enum PingQuality
		{
			Best,
			Optimal,
			Acceptable,
			DoesNotMatter,
		}
		
		/// <summary>
		/// Filter set for one pass; a single instance is mutated between passes, so any field a
		/// step does not reset keeps the previous step's value.
		/// </summary>
		protected class Preferences
		{
            public PingQuality Ping;
            public float RankRange;
            public bool PremiumOnly;
            public float MinRequestAge;
		}
		
		/// <summary>
		/// A player with rank ≤ 3 counts as a newbie, but a server counts as a newbie server only
		/// when its average is strictly below 3.
		/// </summary>
		private const int MaxNewbieRank = 3;

		public AssignStrategy_PremiumNodeRank(GameTypeContext context) : base(context)
		{}

		/// <summary>
		/// Tries every node server, keeps the one yielding the most matching candidates, and starts
		/// a single game there; returns null when no server reaches minPlayers.
		/// </summary>
		private GameServer TryOccupyNewServer(List<JoinGameRequest> allRequests, Preferences prefs, int minPlayers, int maxPlayers)
		{
			// With minPlayers 1 this only stops on an empty request list.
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
					// Strict comparison keeps the earlier server when candidate counts tie.
					if ( candidatePlayers == null || candidates.Count > candidatePlayers.Count )
					{
						selectedServer = server;
						candidatePlayers = candidates;
					}
				}
			}
			
			if ( selectedServer != null )
			{
                // Keeps at most maxPlayers candidates, in request order.
                if ( candidatePlayers.Count > maxPlayers )
                {
                    candidatePlayers.RemoveRange(maxPlayers, candidatePlayers.Count - maxPlayers);
                }
                RunNewGame(selectedServer, candidatePlayers);
                // Started players leave the shared list so no later pass assigns them again.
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
                // Servers with no players are skipped; join passes only add to games already under
                // way.
                if (server.UsedPlayerSlots == 0)
                    continue;
                
                // Caps the pick at the smaller of remaining requests and free slots, e.g. 3
                // requests and 5 free slots give 3.
                int allowedSlots = allRequests.Count < server.FreePlayerSlots ? allRequests.Count : server.FreePlayerSlots;

                var newPlayers = GetBestCandidatesForExistingServer(server, allRequests, prefs, allowedSlots);
                JoinExistingGame(server, newPlayers);
                // Removal here means the next server in the loop only sees requests not yet
                // placed.
                allRequests.RemoveAll(_ => newPlayers.Contains(_));
            }
		}
        
		/// <summary>
		/// Order matters: existing games are filled before new ones are started, premium requests
		/// before others, and each step needs older requests or looser limits than the one before.
		/// </summary>
		protected override void ProcessJoinRequestsInternal()
		{
            // Works on a copy so the per-pass removals do not alter Context.JoinRequests.
            var allRequests = new List<JoinGameRequest>(Context.JoinRequests);

            var prefs = new Preferences();
            
            // Premium phase ages are 0, 4/3 ≈ 1.33 and 8/3 ≈ 2.67.
            prefs.PremiumOnly = true;
			prefs.Ping = PingQuality.Best;
			prefs.RankRange = PrefferedRankRange;
            prefs.MinRequestAge = 0;
			TryJoinExistingServers(allRequests, prefs);
			
            prefs.Ping = PingQuality.Optimal;
			prefs.MinRequestAge = PremiumOnlyTimeInterval * 1f / 3f;
			TryJoinExistingServers(allRequests, prefs);

            prefs.RankRange = ExtendedRankRange;
			prefs.MinRequestAge = PremiumOnlyTimeInterval * 2f / 3f;
			TryJoinExistingServers(allRequests, prefs);

			// At age 4 a premium request with best ping may start a game alone (minPlayers 1);
			// RankRange is still 5 from the step above.
			prefs.MinRequestAge = PremiumOnlyTimeInterval;
            prefs.Ping = PingQuality.Best;
			TryOccupyNewServer(allRequests, prefs, 1, Context.MaxPlayersToStartNewServer);

            // Joinig and starting predefined server assignments don't interfere.
            
            prefs.PremiumOnly = false;
            // Non-premium join ages: dt 4 plus quarters of 11, i.e. 4, 6.75, 9.5 and 12.25.
            float dt = PremiumOnlyTimeInterval;
            float timeInterval = NonOptimalJoinTimeInterval - PremiumOnlyTimeInterval;
            
            prefs.Ping = PingQuality.Best;
			prefs.RankRange = PrefferedRankRange;
			prefs.MinRequestAge = dt;
			TryJoinExistingServers(allRequests, prefs);
			
            prefs.Ping = PingQuality.Optimal;
			prefs.MinRequestAge = dt +               timeInterval * 1f / 4f;
			TryJoinExistingServers(allRequests, prefs);

            prefs.RankRange = ExtendedRankRange;
			prefs.MinRequestAge = dt +               timeInterval * 2f / 4f;
			TryJoinExistingServers(allRequests, prefs);

            prefs.Ping = PingQuality.Acceptable;
			prefs.MinRequestAge = dt +            timeInterval * 3f / 4f;
			TryJoinExistingServers(allRequests, prefs);
			
			prefs.Ping = PingQuality.Optimal;
			// At age 10 a new game needs MinPlayersToStartNewServer optimal-ping players;
			// RankRange is still 5.
			prefs.MinRequestAge = NonPremiumOptimalTimeInterval;
			TryOccupyNewServer(allRequests, prefs, Context.MinPlayersToStartNewServer, Context.MaxPlayersToStartNewServer);

            prefs.Ping = PingQuality.Optimal;
			// From age 15 a single player is enough to start a game.
			prefs.MinRequestAge = NonOptimalJoinTimeInterval;
			TryOccupyNewServer(allRequests, prefs, 1, Context.MaxPlayersToStartNewServer);

            // non optimal players can be assigned to matches we cannot prepare, but they can be joined
			prefs.MinRequestAge = NonOptimalJoinTimeInterval;
            prefs.Ping = PingQuality.DoesNotMatter;
			TryJoinExistingServers(allRequests, prefs);
		}
		
		/// <summary>
		/// We try to assign just one maximally loaded server ate a time.
		/// </summary>
        protected IEnumerable<GameServer> NodeServers()
        {
            // Remembers nodes already yielded, so each network node contributes only its first
            // prepared server; servers without a process or node are skipped.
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

        /// <summary>
        /// Counts matching candidates in veteran mode and in newbie mode, then fills the server in
        /// the mode with more; a tie goes to newbie mode. The counts have no maxCount cap.
        /// </summary>
        protected List<JoinGameRequest> GetBestCandidatesForNewServer(GameServer server, List<JoinGameRequest> requests, 
            Preferences prefs, int maxCount)
        {
            var veteranCount = CalcBestCandidates(server, requests, prefs, false);
            var newbieCount = CalcBestCandidates(server, requests, prefs, true);
			if ( veteranCount > newbieCount )
			{
				return GetBestCandidates(server, requests, prefs, false, maxCount);
			}
			else
			{
				return GetBestCandidates(server, requests, prefs,  true, maxCount);
			}
        }
        protected List<JoinGameRequest> GetBestCandidatesForExistingServer(GameServer server, List<JoinGameRequest> requests, 
            Preferences prefs, int maxCount)
        {
	        // The mode follows the server's current average rank rather than a count comparison.
	        var forNewbies = IsForNewbies (server);
            return GetBestCandidates(server, requests, prefs, forNewbies, maxCount);
        }

        /// <summary>
        /// Actually we are sorting candidates. this is a helper function.
        /// </summary>
        protected bool DoesMatchPrefs(Preferences prefs, float timeNow, JoinGameRequest request, GameServer server)
		{
            // All three must hold: the age check through IsOlderThan against MinRequestAge, a
            // premium account when PremiumOnly is set (anyone otherwise), and the ping quality for
            // this server.
            return request.IsOlderThan(prefs.MinRequestAge, timeNow) &&
				((prefs.PremiumOnly && request.Player.PremiumAccount) || (!prefs.PremiumOnly)) &&
				IsInPingRange(request.Player, server, prefs.Ping);
		}

        /// <summary>
        /// Counting twin of GetBestCandidates without the maxCount stop. Accepted players shift the
        /// average that later requests are tested against, so the list order changes the result.
        /// </summary>
        protected int CalcBestCandidates(GameServer server, List<JoinGameRequest> requests, 
            Preferences prefs, bool forNewbies)
		{
			int candidates = 0;
            float timeNow = LobbyLobby.TimeNow;

            int playersCount;
            // Rebuilds the total rank from average times count, so accepted ranks can be added one
            // at a time.
            float totalRank = AssignStrategy.CalcAverageRank(server, out playersCount) * playersCount;
            // Average is 0 on an empty server, but that value is not used while playersCount stays
            // 0.
            float averageRank = playersCount > 0 ? totalRank / playersCount : 0;

            foreach (var request in requests)
			{
				if ( DoesMatchPrefs(prefs, timeNow, request, server) )
				{
					bool isRankMatch = false;

					if ( forNewbies )
					{
						isRankMatch = IsItNewbie(request.Player);
					}
					else if ( playersCount == 0 )
					{
						// On an empty server the first veteran seeds the average, as in
						// GetBestCandidates.
						isRankMatch = !IsItNewbie(request.Player);
					}
					else
					{
						isRankMatch = IsInRankRange(request.Player, averageRank, prefs.RankRange);
					}

					if ( isRankMatch )
					{
						// Example: empty server, veteran mode, ranks 5, 8, 6 with range 2.5: 5
						// seeds the average; 8 is outside [2.5, 7.5]; 6 is accepted and the
						// average becomes 5.5, giving 2.
						playersCount++;
						totalRank += request.Player.Rank;
						averageRank = totalRank / playersCount;
						candidates++;
					}
				}
			}
			
			return candidates;
		}

        protected List<JoinGameRequest> GetBestCandidates(GameServer server, List<JoinGameRequest> requests, 
            Preferences prefs, bool forNewbies, int maxCount)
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

					if ( forNewbies )
					{
						isRankMatch = IsItNewbie(request.Player);
					}
					else if ( playersCount == 0 )
					{
						// On an empty server in veteran mode, the first non-newbie is accepted
						// whatever its rank and seeds the average.
						isRankMatch = !IsItNewbie(request.Player);
					}
					else
					{
						isRankMatch = IsInRankRange(request.Player, averageRank, prefs.RankRange);
					}

                	if ( isRankMatch )
					{
                        playersCount++;
                        totalRank += request.Player.Rank;
                        averageRank = totalRank / playersCount;

						candidates.Add(request);
						// maxCount is the free-slot cap or MaxPlayersToStartNewServer, depending
						// on the caller.
						if ( candidates.Count == maxCount )
						{
							break;
						}
					}
                }
			}
			
			return candidates;
		}

		public static bool IsInRankRange(Player player, float baseRank, float rankRange)
		{
			var rank = player.Rank;
			// Bounds are inclusive: with average 5 and range 2.5, ranks 2.5 and 7.5 both pass.
			return rank >= baseRank - rankRange && rank <= baseRank + rankRange;
		}

		private bool IsInPingRange(Player player, GameServer server, PingQuality ping)
		{
			string serverIp = server.PublicIP;
            switch (ping)
			{
				case PingQuality.Best:
				{
					// Best passes only when the server's ping equals the lowest of all the
					// player's host pings, so a tie with another host also passes; an empty
					// HostPings list fails.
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
					// No ping entry for this server IP fails the check.
					Player.HostPing p = player.GetPingFor(serverIp);
					return p != null && p.Ping <= OptimalPingTime;
				}
				case PingQuality.Acceptable:
				{
					Player.HostPing p = player.GetPingFor(serverIp);
					return p != null && p.Ping <= AcceptablePingTime;
				}
				case PingQuality.DoesNotMatter:
				{
					return true;
				}
			}
			return false;
		}

		private bool IsItNewbie(Player player)
		{
			return player.Rank <= MaxNewbieRank;
		}

		private bool IsForNewbies(GameServer server)
		{
			var averageRank = AssignStrategy.CalcAverageRank(server);
            return averageRank < MaxNewbieRank;
		}
	}
}
