/*
 * Keeps a static map from strategy type name to a Creator that builds the strategy from a
 * configuration name; Create returns null for a name that was never registered.
 */
using System.Collections.Generic;

namespace Matchmaking
{
    public class AssignStrategyFactory
    {
        private static Dictionary<string, Creator> Creators = new Dictionary<string, Creator>();

        public static AssignStrategy Create(string typeName, string configName, GameTypeContext context)
        {
            Creator creator = null;
            if (Creators.TryGetValue(typeName, out creator))
            {
                return creator.Create(configName, context);
            }
            else
            {
                return null;
            }
        }

        public static void Register(string typeName, Creator creator)
        {
            // Dictionary.Add throws ArgumentException if the same type name is registered twice.
            Creators.Add(typeName, creator);
        }

        public abstract class Creator
        {
            public abstract AssignStrategy Create(string configName, GameTypeContext context);
        }
    }
}
