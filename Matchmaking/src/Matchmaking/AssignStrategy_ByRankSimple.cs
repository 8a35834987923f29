/*
 * Assigns join requests by rank, treating rank 3 or below as a newbie. Non-empty servers with free
 * slots are filled first with requests that suit their average rank. From requests not younger
 * than 5 by IsYoungerThan, new games then start on prepared servers: first only full groups of
 * MaxPlayersToStartNewServer, then groups of at least MinPlayersToStartNewServer. Requests not
 * younger than 13 may then start a game alone. A creator for the LaResistance strategy sits
 * alongside.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

namespace Matchmaking
{
    public class AssignStrategy_ByRankSimple : AssignStrategy
    {
        private const float OptimalJoinTimeInterval = 5;
        private const float NonOptimalJoinTimeInterval = 13;
        private const int MaxNewbieRank = 3;
        /// <summary>
        /// Half-width of the rank window around a server's average rank, used when joining existing
        /// games.
        /// </summary>
        private float PrefferedRankRange = 2.5f;

        public AssignStrategy_ByRankSimple(GameTypeContext context) 
            : base(context)
        {
        }

        private GameServer TryOccupyNewServer(List<JoinGameRequest> allRequests, int minPlayers, int maxPlayers)
        {
            if (allRequests.Count < minPlayers)
                return null;

            List<JoinGameRequest> newPlayers = GetSimillarRequests(allRequests, maxPlayers);

            if (newPlayers.Count < minPlayers)
                return null;

            // Always takes the first prepared server; the loops in ProcessJoinRequestsInternal
            // stop once this returns null.
            GameServer newServer = Context.PreparedServers.Count > 0 ? Context.PreparedServers[0] : null;
            if (newServer == null)
            {
                return null;
            }

            RunNewGame(newServer, newPlayers);
            // Removing the assigned group from the working list keeps later passes from placing
            // the same requests again.
            allRequests.RemoveAll(e => newPlayers.Contains(e));
            return newServer;
        }

        private void TryJoinExistingServers(List<JoinGameRequest> allRequests)
        {
            foreach (GameServer server in Context.FreeSlotServers())
            {
                // Empty servers are skipped here and are filled only by the new-game passes.
                if (server.UsedPlayerSlots == 0)
                    continue;

                // Takes the smaller of pending requests and free slots: 3 requests and 5 free
                // slots give 3.
                int slotCount = allRequests.Count < server.FreePlayerSlots 
                    ? allRequests.Count : server.FreePlayerSlots;

                List<JoinGameRequest> newPlayers = GetBestCandidates(server, allRequests, slotCount, PrefferedRankRange);
                JoinExistingGame(server, newPlayers);
                allRequests.RemoveAll(e => newPlayers.Contains(e));
            }
        }

        protected override void ProcessJoinRequestsInternal()
        {
            // Working on a copy lets the passes drop requests for age or assignment without
            // touching Context.JoinRequests; the base class removes the assigned ones afterwards.
            List<JoinGameRequest> allRequests = new List<JoinGameRequest>(Context.JoinRequests);

            TryJoinExistingServers(allRequests);

            allRequests.RemoveAll(e => e.IsYoungerThan(OptimalJoinTimeInterval));
            GameServer newServer = null;
            do
            {
                // Passing MaxPlayersToStartNewServer as both bounds means only full groups start a
                // game in this first pass.
                newServer = TryOccupyNewServer(allRequests, Context.MaxPlayersToStartNewServer, Context.MaxPlayersToStartNewServer);
            }while(newServer != null);

            GameServer newServer2 = null;
            do
            {
                newServer2 = TryOccupyNewServer(allRequests, Context.MinPlayersToStartNewServer, Context.MaxPlayersToStartNewServer);
            } while (newServer2 != null);



            allRequests.RemoveAll(e => e.IsYoungerThan(NonOptimalJoinTimeInterval));
            GameServer newServer3 = null;
            do
            {
                // In the last pass the minimum is 1, so a single old request can start a game by
                // itself.
                newServer3 = TryOccupyNewServer(allRequests, 1, Context.MaxPlayersToStartNewServer);
            } while (newServer3 != null);
        }

        private static List<JoinGameRequest> GetSimillarRequests(List<JoinGameRequest> requests, int maxCount)
        {
            List<JoinGameRequest> result = new List<JoinGameRequest>();
            int newbieCount = 0;
            foreach (JoinGameRequest request in requests)
            {
                if (request.Player.Rank <= MaxNewbieRank)
                    newbieCount++;
            }

            int expertCount = requests.Count - newbieCount;
 
            // The larger group wins and a tie goes to newbies. Example: ranks 1, 2, 5, 6, 7 with
            // maxCount 2 give 3 experts against 2 newbies, so the result is the requests of rank 5
            // and 6, in list order.
            if(expertCount>newbieCount)
            {
                foreach (JoinGameRequest request in requests)
                {
                    if (request.Player.Rank > MaxNewbieRank) 
                    {
                        result.Add(request);
                        if (result.Count == maxCount)
                            break;
                    }
                }
            }
            else
            {
                foreach (JoinGameRequest request in requests)
                {
                    if (request.Player.Rank <= MaxNewbieRank)
                    {
                        result.Add(request);
                        if (result.Count == maxCount)
                            break;
                    }
                }
            }
            return result;
        }

        private static List<JoinGameRequest> GetBestCandidates(GameServer server, List<JoinGameRequest> requests, int maxCount, float rankRange)
        {
            List<JoinGameRequest> result = new List<JoinGameRequest>();
            float averageRank = CalcAverageRank(server);
            // An average above 3 takes experts within rankRange of it, so average 6 and range 2.5
            // accept ranks 3.5 to 8.5 inclusive; otherwise any newbie is taken with no range
            // check.
            if (averageRank > MaxNewbieRank)
            {
                foreach (JoinGameRequest request in requests)
                {
                    if (request.Player.Rank > MaxNewbieRank && IsInRankRange(request.Player, averageRank, rankRange))
                    {
                        result.Add(request);
                        if (result.Count == maxCount)
                            break;
                    }
                }
            }
            else
            {
                foreach (JoinGameRequest request in requests)
                {
                    if (request.Player.Rank <= MaxNewbieRank)
                    {
                        result.Add(request);
                        if (result.Count == maxCount)
                            break;
                    }
                }
            }
            
            return result;
        }

        public static bool IsInRankRange(Player player, float baseRank, float rankRange)
        {
            float rank = player.Rank;
            return rank >= baseRank - rankRange && rank <= baseRank + rankRange;
        }
    }
    /// <summary>
    /// Reads the named configuration through LobbyLobby.ReadConfig and passes it, with the context,
    /// to a new AssignStrategy_LaResistance.
    /// </summary>
    public class AssignStrategy_LaResistance_Creator : AssignStrategyFactory.Creator
    {
        public override AssignStrategy Create(string configName, GameTypeContext context)
        {
            AssignStrategy_LaResistance.Configuration config = LobbyLobby.ReadConfig<AssignStrategy_LaResistance.Configuration>(configName);
            return new AssignStrategy_LaResistance(context, config);
        }
    }
}
