// Does the engine's part for this project's scripts: loads a "scene" (creates GameObjects, adds
// components, sets their fields) and runs frames until Application.Quit.
using System;
using UnityEngine;

public static class Program
{
	public const float FrameTime = 0.02f;

	public static int Main(string[] args)
	{
		string scene = args.Length > 0 ? args[0] : "";
		switch (scene)
		{
		case "lobby": Scenes.Lobby(args); break;
		case "gameserver": Scenes.GameServer(args); break;
		case "client": Scenes.Client(args); break;
		default:
			Console.Error.WriteLine("usage: Host lobby | gameserver -remotepid=N -lobbyip=IP -lobbyport=P [-dmdonetime=S] [-zcdonetickets=T] | client");
			return 2;
		}
		while (!Engine.QuitRequested)
		{
			Engine.Frame(FrameTime);
			System.Threading.Thread.Sleep((int)(FrameTime * 1000));
		}
		return 0;
	}
}

/// <summary>The scenes of the programs; each lives in its own file (LobbyScene.cs, ...).</summary>
public static partial class Scenes
{
}
