/*
 * Builds the relative-rank strategy for a game type context, first reading its Configuration by
 * name through LobbyLobby.ReadConfig.
 */
namespace Matchmaking
{
    public class AssignStrategy_PremiumNodeRelativeRank_Creator : AssignStrategyFactory.Creator
    {
        public override AssignStrategy Create(string configName, GameTypeContext context)
        {
            var conf = LobbyLobby.ReadConfig<AssignStrategy_PremiumNodeRelativeRank.Configuration>(configName);
            return new AssignStrategy_PremiumNodeRelativeRank(context, conf);
        }
    }
}
