namespace Matchmaking
{
    public class AssignStrategy_PremiumNodeRank_Creator : AssignStrategyFactory.Creator
    {
        /// <summary>
        /// The strategy has no configuration, so the config name is not read.
        /// </summary>
        public override AssignStrategy Create(string configName, GameTypeContext context)
        {
            return new AssignStrategy_PremiumNodeRank(context);
        }
    }
}
