using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using LitJson;
using Matchmaking;
using Xunit;

/// <summary>
/// The lobby scene as `Host lobby -httpport=N` builds it, asked for its statistics over HTTP.
/// </summary>
public class WebLobbyStatisticsTests
{
	static LobbyKit Lobby(out string url)
	{
		int port = WebServerTests.FreePort();
		url = "http://localhost:" + port + "/lobbylobby";
		LobbyKit kit = new LobbyKit(args: new[] { "lobby", "-httpport=" + port });
		UnityEngine.Engine.Frame(0.02f); // Start: listening
		return kit;
	}

	static JsonData Get(string url)
	{
		HttpResponseMessage res = WebServerTests.Send("GET", url);
		Assert.Equal(HttpStatusCode.OK, res.StatusCode);
		Assert.Equal("application/json", res.Content.Headers.ContentType.MediaType);
		return JsonMapper.ToObject(WebServerTests.Body(res));
	}

	[Fact]
	public void CollectionHasEveryFigureOfTheRunningLobby()
	{
		using (LobbyKit kit = Lobby(out string url))
		{
			GameServer server;
			kit.PrepareServer(9300, out server);
			kit.Player("ann", "zc");

			JsonData d = Get(url);

			Assert.Equal(new[] { "lobby-address", "zone-address", "timestamp", "uptime-s", "reg-nodes", "reg-processes", "reg-servers",
				"reg-players", "servers-prelaunch", "servers-starting", "node0", "game-context0", "game-context1" }, d.Keys.ToArray());
			Assert.Equal(kit.Lobby.GetListeningLobbyAddress(), (string)d["lobby-address"]);
			Assert.Equal(kit.Lobby.ZoneAddress, (string)d["zone-address"]);
			Assert.True((double)d["uptime-s"] > 0);
			Assert.Equal(1, (int)d["reg-nodes"]);
			Assert.Equal(kit.Lobby.RemoteProcesses.Count, (int)d["reg-processes"]);
			Assert.Equal(kit.Lobby.GameServers.Count, (int)d["reg-servers"]);
			Assert.Equal(1, (int)d["reg-players"]);
			Assert.Equal("local", (string)d["node0"]["id"]);
			int i = kit.Lobby.GameTypes.IndexOf(server.Context);
			JsonData ctx = d["game-context" + i];
			Assert.Equal(server.Context.DisplayName, (string)ctx["name"]);
			Assert.Equal(1, (int)ctx["servers-ready"]);
			Assert.Equal(1, (int)d["game-context" + (1 - i)]["players-req"]);
		}
	}

	[Fact]
	public void EachPartByIdAndUnknownPartsAre404()
	{
		using (LobbyKit kit = Lobby(out string url))
		{
			kit.Until(() => kit.Lobby.IdToNodeMap.ContainsKey("local"), "the local node");
			string[][] parts = {
				new[] { "lobby-address", "lobby-address" }, new[] { "zone-address", "zone-address" }, new[] { "time", "timestamp", "uptime-s" },
				new[] { "registry", "reg-nodes", "reg-processes", "reg-servers", "reg-players" },
				new[] { "servers", "servers-prelaunch", "servers-starting" }, new[] { "node-infos", "node0" },
				new[] { "game-contexts", "game-context0", "game-context1" }, new[] { "node-infolocal", "id", "running-proc", "starting-proc" },
				new[] { "game-context1", "name", "servers-run", "servers-ready", "servers-prep", "players-ready", "players-req", "players-conn", "slots-free", "slots-tot" },
			};
			foreach (string[] part in parts)
				Assert.Equal(part.Skip(1).ToArray(), Get(url + "/" + part[0]).Keys.ToArray());
			Assert.Equal(kit.Lobby.GameTypes[1].DisplayName, (string)Get(url + "/game-context1")["name"]);

			kit.Lobby.GetComponent<WebServerLobbyStatistics>().m_LogRegistry = false; // a group switched off is not there
			foreach (string id in new[] { "nope", "game-context2", "game-contextx", "node-infonope", "node-info", "registry" })
				Assert.Equal(HttpStatusCode.NotFound, WebServerTests.Send("GET", url + "/" + id).StatusCode);
			// the resource's name must be the whole segment
			Assert.Equal(HttpStatusCode.NotFound, WebServerTests.Send("GET", url + "x/time").StatusCode);
		}
	}

	[Fact]
	public void WritesAreNotAllowedOnlyGetIs()
	{
		using (LobbyKit kit = Lobby(out string url))
		{
			foreach (string[] req in new[] { new[] { "PUT", "" }, new[] { "POST", "" }, new[] { "DELETE", "" }, new[] { "PUT", "/registry" }, new[] { "DELETE", "/registry" } })
			{
				HttpResponseMessage res = WebServerTests.Send(req[0], url + req[1]);
				Assert.Equal(HttpStatusCode.MethodNotAllowed, res.StatusCode);
				Assert.Equal(new[] { "GET" }, res.Content.Headers.Allow.ToArray());
			}
			// a POST creates in the collection only: there is no POST route for an item
			Assert.Equal(HttpStatusCode.NotFound, WebServerTests.Send("POST", url + "/registry").StatusCode);

			// a POST without a body (no Content-Length) gets its answer from the listener; the statistics go on answering
			Uri uri = new Uri(url);
			using (TcpClient raw = new TcpClient(uri.Host, uri.Port))
			{
				byte[] head = Encoding.ASCII.GetBytes("POST " + uri.AbsolutePath + " HTTP/1.1\r\nHost: localhost\r\n\r\n");
				raw.GetStream().Write(head, 0, head.Length);
				Assert.StartsWith("HTTP/1.1 4", new StreamReader(raw.GetStream()).ReadLine());
			}
			Get(url + "/time");

			// mapping the resource again is refused, and said so
			WebServer web = kit.Lobby.GetComponent<WebServer>();
			Assert.False(WebServerRouteMapper.MapRest("/lobbylobby", kit.Lobby.GetComponent<WebServerLobbyStatistics>(), web));
		}
	}
}
