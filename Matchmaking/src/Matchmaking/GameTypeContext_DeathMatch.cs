/*
 * Builds a death-match context from its own configuration type, adding no fields or behaviour, so
 * its servers and join requests follow the base GameTypeContext rules unchanged.
 */
using uLink;
using uLobby;

namespace Matchmaking
{
    public class GameTypeContext_DeathMatch_Creator : GameContextFactory.Creator
    {
        public override GameTypeContext Create(string configName)
        {
            GameTypeContext_DeathMatch.Configuration cfg = LobbyLobby.ReadConfig<GameTypeContext_DeathMatch.Configuration>(configName);

            return new GameTypeContext_DeathMatch(cfg);
        }
    }


    class GameTypeContext_DeathMatch : GameTypeContext
    {
        public class Configuration : GameTypeContext.Configuration
        { }


        public GameTypeContext_DeathMatch(Configuration cfg) : base(cfg)
        { }
    }
}
