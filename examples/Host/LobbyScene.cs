using System.Collections.Generic;
using System.Linq;
using Matchmaking;
using UnityEngine;

public static partial class Scenes
{
	/// <summary>
	/// The lobby scene: declares this machine as the uZone node "local" (host arguments -nodename=
	/// and -performancefactor= go to it) and the "Lobby" object with the matchmaking service.
	/// </summary>
	public static void Lobby(string[] args)
	{
		List<string> nodeArgs = args.Where(a => a.StartsWith("-nodename=") || a.StartsWith("-performancefactor=")).ToList();
		uZone.InstanceManager.AddNode("local", nodeArgs);

		GameObject lobby = new GameObject("Lobby");
		lobby.SetActive(false);
		lobby.AddComponent<LobbyLobby>();
		WebServer web = lobby.AddComponent<WebServerLobbyStatistics>().GetComponent<WebServer>(); // statistics over HTTP on localhost
		web.m_Scheme = WebServer.Scheme.HTTP; web.m_Port = int.Parse(args.LastOrDefault(a => a.StartsWith("-httpport="))?.Substring("-httpport=".Length) ?? "8080");
		lobby.SetActive(true);
	}
}
