/*
 * Runs the game server scene end to end against uLobby's lobby side on loopback. GsLobby starts
 * the lobby, records the RPCs the game server sends and captures console output. Each test builds
 * the scene with Scenes.GameServer and drives it by running Engine frames through RunUntil, while
 * raw TCP clients stand in for joining players. Static state is shared (Engine, Lobby,
 * Server.Instance, Console.Out), so in-process tests reset Engine first and dispose a GsLobby or
 * reset Engine again at their end. One test instead runs Host.dll in its own process over standard
 * input and output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using LitJson;
using uLobby;
using UnityEngine;
using Xunit;

/// <summary>
/// A lobby end point for the game server scene: uLobby's lobby side on loopback, recording the RPCs
/// the game server sends; console output (Debug.Log) is captured in Log while it lives.
/// </summary>
class GsLobby : IDisposable
{
	/// <summary>
	/// Every RPC except GameVisible, one line each in arrival order, such as "ServerLaunched 7 "
	/// followed by the port.
	/// </summary>
	public readonly List<string> Calls = new List<string>();
	/// <summary>
	/// GameVisible calls as value@level time truncated to whole seconds, such as "False@72", which
	/// the visibility tests split apart.
	/// </summary>
	public readonly List<string> Visible = new List<string>();
	public LobbyPeer Server;
	public readonly StringWriter Log = new StringWriter();
	/// <summary>
	/// The console writer at construction, put back by Dispose.
	/// </summary>
	readonly TextWriter m_Out = Console.Out;

	public GsLobby()
	{
		Engine.Reset();
		// The synchronized wrapper lets lines written from other threads land in Log without
		// corrupting it.
		Console.SetOut(TextWriter.Synchronized(Log));
		Lobby.AddListener(this);
		Lobby.OnPeerConnected += PeerConnected;
		Lobby.InitializeLobby("127.0.0.1", 0);
	}

	/// <summary>
	/// Only a peer connecting as a server is kept, so a player peer connecting to the lobby never
	/// replaces Server.
	/// </summary>
	void PeerConnected(LobbyPeer peer)
	{
		if (peer.type == LobbyPeerType.Server)
			Server = peer;
	}

	[RPC] void ServerLaunched(int pid, int port) { Calls.Add("ServerLaunched " + pid + " " + port); }
	[RPC] void GameLaunched(string description) { Calls.Add("GameLaunched " + description); }
	[RPC] void PlayerConnected(int joinRequestId) { Calls.Add("PlayerConnected " + joinRequestId); }
	[RPC] void PlayerDisconnected(int joinRequestId) { Calls.Add("PlayerDisconnected " + joinRequestId); }
	[RPC] void GameVisible(bool visible) { Visible.Add(visible + "@" + (int)Time.timeSinceLevelLoad); }

	/// <summary>Builds the gameserver scene launched by this lobby and runs frames until it says ServerLaunched.</summary>
	public void Launch(params string[] extra)
	{
		// The empty reader gives the server console no input. Console.Out is by now the capture
		// writer, so the server's output ends up in Log.
		Scenes.GameServer(new[] { "gameserver", "-remotepid=7", "-lobbyip=127.0.0.1", "-lobbyport=" + Lobby.listenPort }.Concat(extra).ToArray(), new StringReader(""), Console.Out);
		Assert.True(GameServerTests.RunUntil(() => Calls.Count > 0), "no ServerLaunched");
	}

	/// <summary>Sends LaunchGame and runs frames until the level is loaded and a little more for the answers.</summary>
	public void LaunchGame(string shortcut, string gameParams)
	{
		bool loaded = false;
		global::Server.Instance.OnLevelLoaded += name => loaded = true;
		Lobby.RPC("LaunchGame", Server, shortcut, gameParams);
		Assert.True(GameServerTests.RunUntil(() => loaded), "no level loaded");
		// done never holds, so this runs exactly 10 frames of 0.05 s to let the answers through,
		// and its result is ignored.
		GameServerTests.RunUntil(() => false, 0.05f, 10);
	}

	public void Dispose()
	{
		Lobby.OnPeerConnected -= PeerConnected;
		Lobby.RemoveListener(this);
		Lobby.StopLobby();
		Engine.Reset();
		Console.SetOut(m_Out);
	}
}

public class GameServerTests
{
	/// <summary>Runs frames (dt game seconds each, a little real time between) until done, at most maxFrames.</summary>
	internal static bool RunUntil(Func<bool> done, float dt = 0.05f, int maxFrames = 400)
	{
		// done is checked once more after the last frame, so a condition met on the final frame
		// still counts. With a done that never holds, exactly maxFrames frames run; the short
		// sleeps let network traffic arrive in real time.
		for (int i = 0; i < maxFrames && !done(); i++)
		{
			Engine.Frame(dt);
			Thread.Sleep(2);
		}
		return done();
	}

	/// <summary>A player joining the game server with its join request id (waits for the answer).</summary>
	static TcpClient Join(int joinRequestId)
	{
		// Joining is one line holding the join request id, answered by one line. The 5 s receive
		// timeout makes a missing answer fail the test instead of hanging it.
		TcpClient player = new TcpClient("127.0.0.1", uLink.Network.listenPort);
		player.ReceiveTimeout = 5000;
		StreamWriter w = new StreamWriter(player.GetStream()) { AutoFlush = true };
		w.WriteLine(joinRequestId);
		Assert.NotNull(new StreamReader(player.GetStream()).ReadLine());
		return player;
	}

	[Fact]
	public void LaunchedWithRemotePid_SendsServerLaunchedThenGameLaunched()
	{
		using (GsLobby lobby = new GsLobby())
		{
			lobby.Launch();
			// The first call carries the pid from -remotepid=7 and the port the game server
			// listens on.
			Assert.Equal(new[] { "ServerLaunched 7 " + uLink.Network.listenPort }, lobby.Calls);
			lobby.LaunchGame("zc", "");
			Assert.True(RunUntil(() => lobby.Calls.Count == 2));
			Assert.Equal("GameLaunched zc", lobby.Calls[1]);
			lobby.LaunchGame("dm", "");
			Assert.Equal(2, lobby.Calls.Count); // registered once
		}
	}

	[Theory]
	[InlineData("-remotepid=0")]
	[InlineData("-lobbyip=127.0.0.1")]
	public void WithoutRemotePid_NeverConnects(string arg)
	{
		using (GsLobby lobby = new GsLobby())
		{
			Scenes.GameServer(new[] { "gameserver", arg, "-lobbyport=" + Lobby.listenPort }, new StringReader(""), Console.Out);
			RunUntil(() => false, 0.05f, 50);
			Assert.Null(lobby.Server);
			Assert.DoesNotContain("Connecting to lobby", lobby.Log.ToString());
		}
	}

	[Fact]
	public void LaunchGame_StartsTypeWithParams_TeamAllocationOnlyFromLobby()
	{
		using (GsLobby lobby = new GsLobby())
		{
			lobby.Launch();
			// Sent without waiting, so the unknown shortcut is only logged, and the zc launch that
			// follows still works with spaces and a tab around its parameters.
			Lobby.RPC("LaunchGame", lobby.Server, "ctf", "-zones=5");
			lobby.LaunchGame("zc", " -zones=5\t-tickets=50 ");
			Assert.Contains("Unknown game type shortcut name 'ctf'", lobby.Log.ToString());
			Assert.Equal(E_MPGameType.ZoneControl, Server.Instance.GameInfo.GameType);
			Assert.Equal(5, ((GameZoneZoneControl)Mission.Instance.GameZone).Zones.Count);
			Assert.Equal(50, Server.Instance.GameInfo.TeamScore[E_Team.Bad]);

			// a player peer of the lobby sends a team allocation: ignored
			TcpClient roamer = new TcpClient("127.0.0.1", Lobby.listenPort);
			// The same RPC the lobby sends below, but from a player peer and reserving id 99; it
			// must leave no reservation.
			new StreamWriter(roamer.GetStream()) { AutoFlush = true }.WriteLine("{\"rpc\":\"TeamAllocation\",\"args\":[\"{\\\"ValidTime\\\":9,\\\"GoodRequestIds\\\":[99],\\\"BadRequestIds\\\":[]}\"]}");
			RunUntil(() => false, 0.05f, 30);
			string allocation = JsonMapper.ToJson(new LobbyServer.TeamAllocationData { ValidTime = 30, GoodRequestIds = new[] { 1, 2 }, BadRequestIds = new[] { 3 } });
			Lobby.RPC("TeamAllocation", lobby.Server, allocation);
			Assert.True(RunUntil(() => Server.Instance.SlotReservation.Reservations.Count >= 3));
			// More frames after the three reservations give any late reservation for 99 time to
			// appear.
			RunUntil(() => false, 0.05f, 20);
			roamer.Close();

			var made = Server.Instance.SlotReservation.Reservations;
			Assert.Equal(new[] { "1 Good", "2 Good", "3 Bad" }, made.Select(r => r.JoinRequestId + " " + r.Team));
			// ValidTime 30 puts ValidUntil about 30 s past the time of receipt, and the frames run
			// since then bring the remainder down toward 28.
			Assert.InRange(made[0].ValidUntil - Time.time, 28, 30);

			lobby.LaunchGame("dm", "");
			Assert.Null(Server.Instance.SlotReservation);
		}
	}

	[Fact]
	public void PlayersJoiningAndLeaving_AreReportedByJoinRequest()
	{
		using (GsLobby lobby = new GsLobby())
		{
			// joins before the lobby connection is up: not known to LobbyServer
			Scenes.GameServer(new[] { "gameserver", "-remotepid=7", "-lobbyip=127.0.0.1", "-lobbyport=" + Lobby.listenPort }, new StringReader(""), Console.Out);
			// Joins before the lobby link is up, so its later leave is unknown to match making and
			// no call ends in " 5".
			TcpClient early = Join(5);
			Assert.True(RunUntil(() => lobby.Calls.Count > 0));
			lobby.LaunchGame("dm", "");

			TcpClient player = Join(42);
			Assert.True(RunUntil(() => lobby.Calls.Contains("PlayerConnected 42")));
			player.Close();
			Assert.True(RunUntil(() => lobby.Calls.Contains("PlayerDisconnected 42")));
			early.Close();
			Assert.True(RunUntil(() => lobby.Log.ToString().Contains("Unable to unregister player from match making! (unknown player.id=")));
			Assert.DoesNotContain(lobby.Calls, c => c.EndsWith(" 5"));
		}
	}

	[Fact]
	public void DeathMatch_HiddenNearTheEnd_ShownForTheNextRound()
	{
		using (GsLobby lobby = new GsLobby())
		{
			lobby.Launch("-dmdonetime=30");
			lobby.LaunchGame("dm", "-timelimit=100");
			// nearly done under 30 s left (half the limit is 50): hidden at the check of 72 s;
			// the round ends at 100 s and the next one starts 10 s later
			RunUntil(() => lobby.Visible.Count >= 2, 0.5f, 300);
			Assert.Equal(2, lobby.Visible.Count);
			// Substring(6) and Substring(5) skip "False@" and "True@"; the ranges allow for 0.5 s
			// frames and the interval between checks.
			Assert.InRange(int.Parse(lobby.Visible[0].Substring(6)), 72, 77);
			Assert.StartsWith("False@", lobby.Visible[0]);
			Assert.StartsWith("True@", lobby.Visible[1]);
			Assert.InRange(int.Parse(lobby.Visible[1].Substring(5)), 110, 115);
		}
	}

	[Fact]
	public void ZoneControl_HiddenWhenATeamNearsTheEnd_ShownWhenMeaningfulAgain()
	{
		using (GsLobby lobby = new GsLobby())
		{
			lobby.Launch("-zcdonetickets=20");
			lobby.LaunchGame("zc", "-zones=4 -tickets=100");
			GameInfo info = Server.Instance.GameInfo;
			List<ZoneControlFlag> zones = ((GameZoneZoneControl)Mission.Instance.GameZone).Zones;
			RunUntil(() => false, 0.5f, 30);
			Assert.Empty(lobby.Visible); // each team fully holds two of four zones

			// 19 tickets is under -zcdonetickets=20, so the game is hidden; at 20 it is shown
			// again.
			info.TeamScore[E_Team.Good] = 19;
			Assert.True(RunUntil(() => lobby.Visible.Count == 1, 0.5f, 20));
			info.TeamScore[E_Team.Good] = 20;
			Assert.True(RunUntil(() => lobby.Visible.Count == 2, 0.5f, 20));
			zones[1].Control = 0.5f; // Good still owns it, no longer fully: not meaningful, not nearly done
			RunUntil(() => false, 0.5f, 20);
			// Good now holds three of the four flags, which hides the game a second time.
			zones[2].FlagOwner = E_Team.Good; // three of four flags
			Assert.True(RunUntil(() => lobby.Visible.Count == 3, 0.5f, 20));
			RunUntil(() => false, 0.5f, 20);
			Assert.Equal(new[] { "False", "True", "False" }, lobby.Visible.Select(v => v.Split('@')[0]));

			// a round that ends with the next one starting at once keeps a single visibility watcher
			Server.Instance.RoundPause = 0;
			// With no pause between rounds, Bad's tickets at zero end the round and start the next
			// one at once.
			info.TeamScore[E_Team.Bad] = 0;
			RunUntil(() => false, 0.5f, 30);
			LobbyServer link = Server.Instance.GetComponent<LobbyServer>();
			// Last on a Stack is its bottom, the routine each coroutine was started with; exactly
			// one of them must be the visibility watcher.
			Assert.Single(link.m_Coroutines, c => c.m_Stack.Last().GetType().Name.Contains("ServerVisibilityWatcher"));
		}
	}

	[Fact]
	public void ServerInvisible_QuitsOnceGameplayIsUnhealthy()
	{
		using (GsLobby lobby = new GsLobby())
		{
			lobby.Launch();
			lobby.LaunchGame("dm", "-timelimit=1000");
			TcpClient player = Join(3);
			Lobby.RPC("ServerInvisible", lobby.Server);
			Assert.True(RunUntil(() => Server.Instance.IsInvisible));
			// 90 frames of 0.5 s, 45 s of game time, with a player still connected, so there must
			// be no quit yet.
			RunUntil(() => Engine.QuitRequested, 0.5f, 90);
			Assert.False(Engine.QuitRequested); // a player plays
			player.Close();
			Assert.True(RunUntil(() => Engine.QuitRequested, 0.5f, 50));
		}
	}

	/// <summary>
	/// The three ways the server loses its lobby: told Unmanaged by RPC, a lobby that hangs up, or
	/// nothing listening at the port.
	/// </summary>
	public enum Loss { UnmanagedRpc, LobbyLost, NoLobby }

	[Theory]
	[InlineData(Loss.UnmanagedRpc)]
	[InlineData(Loss.LobbyLost)]
	[InlineData(Loss.NoLobby)]
	public void Unmanaged_QuitsOnceEmpty_AndFailingToConnectQuits(Loss loss)
	{
		using (GsLobby lobby = new GsLobby())
		{
			// LobbyLost: a bare lobby end point that hangs up once the game server is connected
			TcpListener bare = new TcpListener(IPAddress.Loopback, 0);
			bare.Start();
			// Only UnmanagedRpc uses the real lobby. The other two take the bare listener's port,
			// which NoLobby frees at once so nothing answers there.
			int port = loss == Loss.UnmanagedRpc ? Lobby.listenPort : ((IPEndPoint)bare.LocalEndpoint).Port;
			if (loss != Loss.LobbyLost)
				bare.Stop();
			Scenes.GameServer(new[] { "gameserver", "-remotepid=7", "-lobbyip=127.0.0.1", "-lobbyport=" + port }, new StringReader(""), Console.Out);
			if (loss == Loss.NoLobby)
			{
				Assert.True(RunUntil(() => Engine.QuitRequested));
				return;
			}
			TcpClient player = Join(3);
			Assert.True(RunUntil(() => lobby.Log.ToString().Contains("Connected to lobby at")));
			if (loss == Loss.UnmanagedRpc)
			{
				Assert.True(RunUntil(() => lobby.Server != null));
				Lobby.RPC("Unmanaged", lobby.Server);
			}
			else
			{
				// Accepts the game server's connection and closes it at once, then stops
				// listening.
				bare.AcceptTcpClient().Close();
				bare.Stop();
			}
			Assert.True(RunUntil(() => lobby.Log.ToString().Contains("going to unmanaged mode")));
			RunUntil(() => Engine.QuitRequested, 1f, 60);
			Assert.False(Engine.QuitRequested); // a player plays
			player.Close();
			Assert.True(RunUntil(() => Engine.QuitRequested, 1f, 30));
		}
	}

	[Fact]
	public void TypedGameTypeLine_SwitchesTheRunningHost()
	{
		string host = Path.Combine(AppContext.BaseDirectory, "Host.dll");
		// The host runs as its own dotnet process with input and output redirected, so the test
		// can type commands and read the answers.
		ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
		foreach (string a in new[] { host, "gameserver" })
			start.ArgumentList.Add(a);
		using (Process process = Process.Start(start))
		{
			try
			{
				process.StandardInput.WriteLine("gametype zc");
				// GameType with no mode gets the usage line, showing the command word matches in
				// any letter case.
				process.StandardInput.WriteLine("GameType");
				List<string> lines = new List<string>();
				// A background thread drains the output so the test can poll with a time limit;
				// the lock guards the list shared by both threads.
				Thread reader = new Thread(() => { string l; while ((l = process.StandardOutput.ReadLine()) != null) lock (lines) lines.Add(l); }) { IsBackground = true };
				reader.Start();
				Func<string, bool> seen = s => { lock (lines) return lines.Any(l => l.Contains(s)); };
				Stopwatch clock = Stopwatch.StartNew();
				while (!(seen("Switching ...") && seen("usage : gametype <mode>") && seen("loading level zc_level")) && clock.Elapsed.TotalSeconds < 30)
					Thread.Sleep(50);
				Assert.True(seen("Switching ..."), "no answer: " + string.Join("\n", lines));
				Assert.True(seen("usage : gametype <mode>"));
				Assert.True(seen("loading level zc_level"));
			}
			finally
			{
				// Killed in every case, so a host that never answers does not outlive the test.
				process.Kill();
			}
		}
	}

	[Fact]
	public void Console_MatchesFirstWordIgnoringCase()
	{
		Engine.Reset();
		StringWriter output = new StringWriter();
		// Four input lines: the command in capitals with a real mode, a mode in capitals, a blank
		// line and an unknown command.
		Scenes.GameServer(new[] { "gameserver" }, new StringReader("GAMETYPE dm\ngametype ZC\n\nkick 3\n"), TextWriter.Synchronized(output));
		// Waits until the first switch has taken effect and the unknown command has been answered.
		RunUntil(() => Server.Instance.GameInfo.GameType != E_MPGameType.None && output.ToString().Contains("kick"));
		string[] answers = output.ToString().Split('\n');
		Assert.Equal("Switching ...", answers[0]);
		Assert.Equal(" This command will change server gametype. ", answers[1]); // "ZC" is not a mode
		Assert.Contains("Unknown command 'kick'.\n" + new ConsoleCmdServerType().GetHelpString(), output.ToString());
		Assert.Equal(E_MPGameType.DeathMatch, Server.Instance.GameInfo.GameType);
		Engine.Reset();
	}

	[Fact]
	public void ServerMonitor_ShowsMachineNameAndRealReadings()
	{
		Engine.Reset();
		Scenes.GameServer(new[] { "gameserver" }, new StringReader(""), TextWriter.Null);
		RunUntil(() => false, 0.05f, 41); // 2 s of game time
		List<string> labels = GUILayout.Labels.ToList();
		int at = labels.IndexOf("Machine name is '" + Environment.MachineName + "'");
		Assert.True(at >= 0, string.Join("|", labels));
		// a check every 0.1 s and every 0.5 s (plus the first at Init)
		Assert.InRange(int.Parse(labels[at + 1].Replace("CPU Usage checks : ", "")), 14, 21);
		Assert.InRange(float.Parse(labels[at + 2]), 0, 100);
		// One check every 0.5 s over about 2 s, plus the one at Init, gives 4 or 5.
		Assert.InRange(int.Parse(labels[at + 3].Replace("Available memory checks : ", "")), 4, 5);
		// /proc/meminfo gives MemAvailable in kB, so dividing by 1024 gives MB; the label must be
		// within 10 % of it, which ties this test to Linux.
		float available = long.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemAvailable:\s+(\d+)").Groups[1].Value) / 1024f;
		Assert.InRange(float.Parse(labels[at + 4]), available * 0.9f, available * 1.1f);
		// 300 ms of busy work before the next check: the reading is above 0
		for (DateTime end = DateTime.Now.AddMilliseconds(300); DateTime.Now < end; ) {}
		RunUntil(() => false, 0.05f, 3);
		// The labels are read again because the three frames rewrote them.
		Assert.True(float.Parse(GUILayout.Labels[at + 2]) > 0, GUILayout.Labels[at + 2]);
		Engine.Reset();
	}
}
