/// <summary>
/// A command of the game server's console (ServerConsole): a typed line whose first word matches
/// GetCmdName, ignoring case, is handed over as words and the answer is printed.
/// </summary>
public abstract class ConsoleCmdBase
{
	public abstract string GetCmdName();

	/// <summary>Runs the command; CommandLineWords[0] is the command name. Returns the answer.</summary>
	public abstract string ProceedCommand(string[] CommandLineWords);

	public abstract string GetHelpString();
}
