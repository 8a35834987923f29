using System;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;

public static partial class Scenes
{
	/// <summary>
	/// The gameserver scene: GameObject "Server" with the Server stand-in and LobbyServer, GameObject
	/// "ServerMonitor". Lines typed on standard input run console commands; "screen" prints the
	/// labels of the last frame.
	/// </summary>
	public static void GameServer(string[] args)
	{
		GameServer(args, Console.In, Console.Out);
	}

	public static void GameServer(string[] args, TextReader input, TextWriter output)
	{
		GameObject serverObject = new GameObject("Server");
		serverObject.SetActive(false);
		Server server = serverObject.AddComponent<Server>();
		server.ListenPort = Convert.ToInt32(Arg(args, "-port=") ?? "0");
		server.SetGameParams(args);

		// The engine gives the game the process's command line, which LobbyServer reads in Awake;
		// the scene's arguments are handed to it the same way, so a scene built in-process gets them.
		LobbyServer lobbyServer = serverObject.AddComponent<LobbyServer>();
		lobbyServer.DisplayDebug = true;
		SetField(lobbyServer, "RemoteProcessId", Arg(args, "-remotepid="), s => Convert.ToInt32(s));
		SetField(lobbyServer, "LobbyIP", Arg(args, "-lobbyip="), s => s);
		SetField(lobbyServer, "LobbyPort", Arg(args, "-lobbyport="), s => Convert.ToInt32(s));
		lobbyServer.SetGameParams(args);
		serverObject.SetActive(true);

		new GameObject("ServerMonitor").AddComponent<ServerMonitor>();

		ServerConsole console = new ServerConsole(new ConsoleCmdServerType());
		Thread reader = new Thread(() =>
		{
			string line;
			while ((line = input.ReadLine()) != null)
			{
				string typed = line;
				Engine.Post(() =>
				{
					string answer = typed.Trim() == "screen" ? string.Join("\n", GUILayout.Labels) : console.Execute(typed);
					if (answer != null)
						output.WriteLine(answer);
				});
			}
		});
		reader.IsBackground = true;
		reader.Start();
	}

	static string Arg(string[] args, string prefix)
	{
		string value = null;
		foreach (string arg in args)
			if (arg.StartsWith(prefix))
				value = arg.Split('=')[1];
		return value;
	}

	static void SetField(object target, string field, string value, Func<string, object> parse)
	{
		if (value != null)
			target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, parse(value));
	}
}
