using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using LitJson;
using Matchmaking;
using UnityEngine;
using Xunit;

/// <summary>A raw peer of the lobby speaking the uLobby wire format: a player, or a game server with {"peer":"Server"}.</summary>
public sealed class LobbyTestPeer : IDisposable
{
	readonly TcpClient m_Client = new TcpClient();
	readonly StreamWriter m_Writer;
	readonly List<JsonData> m_Received = new List<JsonData>();

	public LobbyTestPeer(int port, bool gameServer)
	{
		m_Client.Connect("127.0.0.1", port);
		m_Writer = new StreamWriter(m_Client.GetStream()) { AutoFlush = true, NewLine = "\n" };
		if (gameServer)
			m_Writer.WriteLine("{\"peer\":\"Server\"}");
		StreamReader reader = new StreamReader(m_Client.GetStream());
		new Thread(() =>
		{
			try
			{
				string line;
				while ((line = reader.ReadLine()) != null)
					lock (m_Received)
						m_Received.Add(JsonMapper.ToObject(line));
			}
			catch (Exception) {}
		}) { IsBackground = true }.Start();
	}

	public void Send(string rpc, params object[] args)
	{
		JsonData a = new JsonData();
		a.SetJsonType(JsonType.Array);
		foreach (object o in args)
		{
			if (o is string[])
			{
				JsonData list = new JsonData();
				list.SetJsonType(JsonType.Array);
				foreach (string s in (string[])o)
					list.Add(s);
				a.Add(list);
			}
			else
				a.Add(new JsonData(o));
		}
		JsonData m = new JsonData();
		m["rpc"] = rpc;
		m["args"] = a;
		m_Writer.WriteLine(m.ToJson());
	}

	/// <summary>The arguments of every call of <paramref name="rpc"/> received so far.</summary>
	public JsonData[] Got(string rpc)
	{
		lock (m_Received)
			return m_Received.Where(m => (string)m["rpc"] == rpc).Select(m => m["args"]).ToArray();
	}

	public void Dispose() { m_Client.Close(); }
}

/// <summary>
/// Builds the lobby scene like `Host lobby` does, from a copy of the shipped config with lobby.json
/// edited (port 0 = a free one). Game processes are `sh -c "exec sleep 30"` unless the real Host
/// game server is asked for; Dispose stops them.
/// </summary>
public sealed class LobbyKit : IDisposable
{
	public LobbyLobby Lobby;
	readonly string m_Dir = Path.Combine(Path.GetTempPath(), "lobbytest-" + Guid.NewGuid().ToString("N"));
	readonly List<LobbyTestPeer> m_Peers = new List<LobbyTestPeer>();

	public LobbyKit(string gameTypes = null, Action<JsonData> edit = null, string[] args = null, bool realGameServer = false)
	{
		Engine.Reset();
		Directory.CreateDirectory(m_Dir);
		string source = Path.Combine(AppContext.BaseDirectory, "config");
		foreach (string f in Directory.GetFiles(source))
			File.Copy(f, Path.Combine(m_Dir, Path.GetFileName(f)));
		JsonData conf = JsonMapper.ToObject(File.ReadAllText(Path.Combine(source, "lobby.json")));
		conf["Port"] = 0;
		if (gameTypes != null)
			conf["GameTypes"] = JsonMapper.ToObject(gameTypes);
		if (edit != null)
			edit(conf);
		File.WriteAllText(Path.Combine(m_Dir, "lobby.json"), conf.ToJson());
		LobbyLobby.ConfigFolder = m_Dir;

		if (realGameServer)
		{
			uZone.InstanceManager.Program = Path.Combine(AppContext.BaseDirectory, "Host.dll");
			uZone.InstanceManager.ProgramArgs = new string[0];
		}
		else
		{
			uZone.InstanceManager.Program = "/bin/sh";
			uZone.InstanceManager.ProgramArgs = new[] { "-c", "exec sleep 30" };
		}
		// a free statistics port first, so a test's own -httpport= (the last one) wins
		Scenes.Lobby(new[] { "lobby", "-httpport=" + WebServerTests.FreePort() }.Concat((args ?? new string[0]).Skip(1)).ToArray());
		Lobby = GameObject.Find("Lobby").GetComponent<LobbyLobby>();
	}

	public static string GameType(string type, string config, string strategy, string strategyConfig = "")
	{
		return "[{\"Type\":\"" + type + "\",\"Config\":\"" + config + "\",\"Strategy\":\"" + strategy + "\",\"StrategyConfig\":\"" + strategyConfig + "\"}]";
	}

	public int Port { get { return uLobby.Lobby.listenPort; } }

	/// <summary>
	/// Runs frames of dt game seconds (a little real time each for the sockets) until cond holds; after
	/// maxFrames, frames of no game time while a reply may still be on its way (10 s of real time).
	/// </summary>
	public void Until(Func<bool> cond, string what, float dt = 0.02f, int maxFrames = 1500)
	{
		Stopwatch clock = Stopwatch.StartNew();
		for (int i = 0; i < maxFrames || clock.ElapsedMilliseconds < 10000; i++)
		{
			Engine.Frame(i < maxFrames ? dt : 0f);
			if (cond())
				return;
			Thread.Sleep(3);
		}
		Assert.Fail("timed out waiting for: " + what);
	}

	public LobbyTestPeer Peer(bool gameServer)
	{
		LobbyTestPeer p = new LobbyTestPeer(Port, gameServer);
		m_Peers.Add(p);
		return p;
	}

	/// <summary>A player that connects and asks to play <paramref name="game"/> (ping 20 ms to 127.0.0.1).</summary>
	public LobbyTestPeer Player(string name, string game, int rank = 5, string[] group = null, bool premium = false, bool voice = false)
	{
		LobbyTestPeer p = Peer(false);
		p.Send("JoinRequest", 1, game, name, name.ToUpper(), rank, premium, voice, new[] { "127.0.0.1=20" }, group ?? new string[0]);
		// frames of no game time, so no strategy deadline passes while the request is on its way
		Until(() => Lobby.Players.Values.Any(e => e.UserName == name), "join request of " + name, 0f);
		return p;
	}

	/// <summary>A fake game server for a process the lobby started: registers, launches the game asked for, is prepared.</summary>
	public LobbyTestPeer PrepareServer(int port, out GameServer server)
	{
		RemoteProcess process = null;
		Until(() => (process = Lobby.RemoteProcesses.FirstOrDefault(e => e.IsRunning && e.GameServer == null)) != null, "a started process");
		LobbyTestPeer peer = Peer(true);
		peer.Send("ServerLaunched", process.Id, port);
		Until(() => peer.Got("LaunchGame").Length > 0, "LaunchGame");
		peer.Send("GameLaunched", (string)peer.Got("LaunchGame")[0][0]);
		GameServer found = null;
		Until(() => (found = Lobby.GameServers.Values.FirstOrDefault(e => e.Port == port && e.Context != null && e.Context.PreparedServers.Contains(e))) != null, "prepared server");
		server = found;
		return peer;
	}

	public void Dispose()
	{
		foreach (RemoteProcess p in Lobby.RemoteProcesses)
			if (p.IsRunning)
				try { uZone.InstanceManager.StopInstance(p.Instance.id); } catch (Exception) {}
		foreach (LobbyTestPeer p in m_Peers)
			p.Dispose();
		Engine.Reset();
		try { Directory.Delete(m_Dir, true); } catch (Exception) {}
	}
}
