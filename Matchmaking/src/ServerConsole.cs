using System;

/// <summary>
/// The game server's console: splits a typed line into words and runs the command whose name
/// (ConsoleCmdBase.GetCmdName) matches the first word, ignoring case.
/// </summary>
public class ServerConsole
{
	private ConsoleCmdBase[] m_Commands;

	public ServerConsole(params ConsoleCmdBase[] commands)
	{
		m_Commands = commands;
	}

	/// <summary>
	/// Returns the command's answer, null for an empty line, or the commands' help texts for an unknown one.
	/// </summary>
	public string Execute(string line)
	{
		string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0)
			return null;

		string help = "";
		foreach (ConsoleCmdBase cmd in m_Commands)
		{
			if (string.Equals(cmd.GetCmdName(), words[0], StringComparison.OrdinalIgnoreCase))
				return cmd.ProceedCommand(words);
			help += "\n" + cmd.GetHelpString();
		}

		return "Unknown command '" + words[0] + "'." + help;
	}
}
