/// <summary>
/// Handles the GameType console command. A second word of "zc" or "dm" asks the running server to
/// switch to zone control or deathmatch. Any other input, or no second word, returns the help text.
/// </summary>
public class ConsoleCmdServerType : ConsoleCmdBase
{
    public override string GetCmdName() { return "GameType"; }

    public override string ProceedCommand(string[] CommandLineWords)
    {
        if (CommandLineWords != null && CommandLineWords.Length > 1)
        {
			// The comparison is exact and case-sensitive, so "DM" falls through to the help text.
			if ("zc" == CommandLineWords[1] || "dm" == CommandLineWords[1])
            {            	
                if (null != Server.Instance)
                {
					Server.Instance.ChangeServerType_DevelopOnly("zc" == CommandLineWords[1] ? E_MPGameType.ZoneControl : E_MPGameType.DeathMatch);
                    return "Switching ...";
                } 
                else
                    return "Server instance does not exist.";
            }
        }

        return GetHelpString();
    }

    public override string GetHelpString()
    {
		string s = " This command will change server gametype. \n\n"
					+ "usage : gametype <mode> \n\n"
					+ " Available modes : dm (for deathmatch), zc (for zone control)";

        return s;
    }
}
