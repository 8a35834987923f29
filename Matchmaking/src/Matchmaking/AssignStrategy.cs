/*
 * Base class for strategies that hand the pending join requests of a GameTypeContext to game
 * servers. ProcessJoinRequests does nothing when no requests are pending. Otherwise it clears the
 * processed list and runs the subclass's ProcessJoinRequestsInternal. It then removes from
 * Context.JoinRequests every request that went through RunNewGame or JoinExistingGame, so
 * subclasses must assign requests only through those two helpers.
 */
using System.Collections.Generic;

namespace Matchmaking
{
    public abstract class AssignStrategy
    {
        public readonly GameTypeContext Context;
        private List<JoinGameRequest> ProcessedRequests = new List<JoinGameRequest>();

        protected abstract void ProcessJoinRequestsInternal();

        protected AssignStrategy(GameTypeContext context)
        {
            Context = context;
        }

        public void ProcessJoinRequests()
        {
            if (Context.JoinRequests.Count > 0)
            {
                ProcessedRequests.RemoveRange(0, ProcessedRequests.Count);

                ProcessJoinRequestsInternal();

                Context.JoinRequests.RemoveAll(e => ProcessedRequests.Contains(e));
            }
        }

        protected void RunNewGame(GameServer server, List<JoinGameRequest> requests)
        {
            Context.RunNewGame(server, requests);
            ProcessedRequests.AddRange(requests);
        }

        protected void JoinExistingGame(GameServer server, List<JoinGameRequest> requests)
        {
            Context.JoinToExistingGame(server, requests);
            ProcessedRequests.AddRange(requests);
        }

        public static float CalcAverageRank(GameServer server, out int retCount)
        {
            float sum = 0;
            int count =0;
            foreach (Player player in server.JoinedPlayers)
            {
                sum += player.Rank;
                count++;
            }
            foreach (JoinGameRequest request in server.JoinRequests)
            {
                sum += request.Player.Rank;
                count++;
            }
            // Example: joined ranks 2 and 4 plus one pending request of rank 6 give 12 / 3 = 4
            // with retCount 3; with nobody on the server the result is 0.
            retCount = server.JoinedPlayers.Count + server.JoinRequests.Count;
            if (count == 0)
                return 0;
            return sum / count;
        }

        public static float CalcAverageRank(GameServer server)
        {
            int count= 0;
            return CalcAverageRank(server, out count);
        }
    }
}
