using System.Collections.Generic;
using System.Linq;
using LitJson;
using Matchmaking;
using UnityEngine;
using Xunit;

public class LobbyTests
{
	static bool Accepted(params LobbyTestPeer[] players) { return players.All(p => p.Got("JoinRequestAccepted").Length > 0); }
	static JsonData Accept(LobbyTestPeer player) { return player.Got("JoinRequestAccepted")[0]; }
	static int RequestId(LobbyTestPeer player) { return (int)Accept(player)[3]; }

	// The README's try: `Host lobby` starts a real game server through uZone, it registers
	// and is prepared for dm, and two players asking for dm are told the same server.
	[Fact]
	public void LobbyPreparesARealGameServerAndSendsTwoPlayersToIt()
	{
		using (LobbyKit kit = new LobbyKit(edit: c => c["MaxProcessesPerNetworkNode"] = 2, realGameServer: true))
		{
			GameTypeContext dm = kit.Lobby.GameTypes[0];
			kit.Until(() => dm.PreparedServers.Count > 0, "a game server prepared for dm", 0.01f, 5000);
			GameServer server = dm.PreparedServers[0];
			Assert.Equal("dm", server.GameTypeShortcut);
			Assert.True(server.Process.IsRunning);
			Assert.Same(server, server.Process.GameServer);
			Assert.NotEqual(0, server.Port);

			LobbyTestPeer ann = kit.Player("ann", "dm");
			LobbyTestPeer bob = kit.Player("bob", "dm");
			kit.Until(() => Accepted(ann, bob), "both accepted", 0.5f, 40);
			Assert.Equal(new object[] { 1, "127.0.0.1", server.Port }, new object[] { (int)Accept(ann)[0], (string)Accept(ann)[1], (int)Accept(ann)[2] });
			Assert.Equal(server.Port, (int)Accept(bob)[2]);
			Assert.NotEqual(RequestId(ann), RequestId(bob));
			Assert.Contains(server, dm.RunningServers);
		}
	}

	// ServerLaunched may come before uZone reports the process started; one for an unknown process is not correlated.
	[Fact]
	public void ServerLaunchedBeforeTheStartReportIsCorrelatedWhenTheReportComes()
	{
		using (LobbyKit kit = new LobbyKit(edit: c => c["MaxProcessesPerNetworkNode"] = 1))
		{
			uZone.InstanceManager.Program = "/nonexistent/gameserver";
			int next = uZone.InstanceManager.StartGameInstance("probe", "local", new List<string>()) + 1;
			kit.Until(() => kit.Lobby.RemoteProcesses.Count == 1, "a requested process");
			RemoteProcess process = kit.Lobby.RemoteProcesses[0];
			Assert.False(process.IsRunning);

			LobbyTestPeer early = kit.Peer(true);
			early.Send("ServerLaunched", process.Id, 9100);
			LobbyTestPeer stranger = kit.Peer(true);
			stranger.Send("ServerLaunched", 999, 9101);
			kit.Until(() => kit.Lobby.GameServers.Values.Count(s => s.Port != 0) == 2, "both servers registered");
			for (int i = 0; i < 10; i++)
				Engine.Frame(0.02f);
			Assert.Empty(early.Got("LaunchGame"));

			kit.Lobby.gameObject.SendMessage("uZone_OnGameInstanceStarted", new uZone.GameInstance { id = "late", requestId = next, ip = "127.0.0.1" });
			kit.Until(() => early.Got("LaunchGame").Length > 0, "LaunchGame after the late start report");
			Assert.Equal("dm", (string)early.Got("LaunchGame")[0][0]);
			Assert.Equal("-dmdonetime=150", (string)early.Got("LaunchGame")[0][1]);
			Assert.Same(process, kit.Lobby.GameServers.Values.Single(s => s.Port == 9100).Process);
			Assert.Empty(stranger.Got("LaunchGame"));

			// a stranger's GameLaunched is not handed to a game type; the lobby keeps matching
			stranger.Send("GameLaunched", "dm");
			early.Send("GameLaunched", "dm");
			GameServer odd = kit.Lobby.GameServers.Values.Single(s => s.Port == 9101);
			kit.Until(() => kit.Lobby.GameTypes[0].PreparedServers.Count == 1, "the early server prepared");
			Assert.Null(odd.Context);
			LobbyTestPeer ann = kit.Player("ann", "dm");
			LobbyTestPeer bob = kit.Player("bob", "dm");
			kit.Until(() => Accepted(ann, bob), "both accepted", 0.5f, 30);
			Assert.Equal(9100, (int)Accept(ann)[2]);
		}
	}

	// Prelaunching fills a node up to its target, within its scaled cap (4 x 0.5); boots that do not finish in 60 s are stopped and replaced.
	[Theory]
	[InlineData(3, 2)] // the cap limits
	[InlineData(1, 1)] // the target limits
	public void PrelaunchingKeepsServersStartingWithinTheScaledCapAndDropsStaleBoots(int optimal, int expected)
	{
		string[] args = { "lobby", "-nodename=half", "-performancefactor=0.5" };
		using (LobbyKit kit = new LobbyKit(edit: c => { c["OptimalPrelaunchedServersPerNode"] = optimal; c["MaxProcessesPerNetworkNode"] = 4; }, args: args))
		{
			NetworkNodeMachine node = null;
			kit.Until(() => kit.Lobby.IdToNodeMap.TryGetValue("local", out node) && node.RunningProcesses.Count == expected, "running processes");
			Assert.Equal("half", node.NodeName);
			Assert.Equal(2, node.MaxProcessCount);
			for (int i = 0; i < 20; i++)
				Engine.Frame(0.02f);
			Assert.Equal(expected, kit.Lobby.RemoteProcesses.Count);

			List<RemoteProcess> first = kit.Lobby.RemoteProcesses.ToList();
			Engine.Frame(61);
			Assert.All(first, p => Assert.False(p.IsRunning));
			kit.Until(() => kit.Lobby.RemoteProcesses.Count == expected && !kit.Lobby.RemoteProcesses.Intersect(first).Any() && node.RunningProcesses.Count == expected, "stopped boots replaced");
		}
	}

	// A join request is assigned by the strategy; the player who never reaches the server is told it failed.
	[Fact]
	public void PlayersAreToldTheirServerAndAMissedConnectTimesOut()
	{
		using (LobbyKit kit = new LobbyKit(LobbyKit.GameType("DeathMatch", "dm", "ByRankSimple")))
		{
			GameServer server;
			LobbyTestPeer srv = kit.PrepareServer(9200, out server);
			LobbyTestPeer ann = kit.Player("ann", "dm");
			LobbyTestPeer bob = kit.Player("bob", "dm");
			kit.Until(() => Accepted(ann, bob), "both accepted", 0.5f, 30);
			Assert.Equal(9200, (int)Accept(ann)[2]);
			Assert.Equal(9200, (int)Accept(bob)[2]);

			srv.Send("PlayerConnected", RequestId(ann));
			kit.Until(() => server.JoinedPlayers.Count == 1, "ann joined");
			kit.Until(() => bob.Got("JoinRequestFailed").Length > 0, "bob's timeout", 1f, 40);
			Assert.Equal(new object[] { 1, "timeout" }, new object[] { (int)bob.Got("JoinRequestFailed")[0][0], (string)bob.Got("JoinRequestFailed")[0][1] });
			Assert.Empty(ann.Got("JoinRequestFailed"));
			Assert.Equal("ANN", server.JoinedPlayers[0].NickName);
			Assert.Empty(server.JoinRequests);
		}
	}

	// Requests go to the game type that accepts them (by shortcut and rank); one may be pending per player; it can be canceled.
	[Fact]
	public void JoinRequestsAreRoutedRefusedAndCanceled()
	{
		using (LobbyKit kit = new LobbyKit())
		{
			GameTypeContext dm = kit.Lobby.GameTypes[0], zc = kit.Lobby.GameTypes[1];
			LobbyTestPeer ann = kit.Player("ann", "zc");
			Assert.Single(zc.JoinRequests);
			Assert.Empty(dm.JoinRequests);

			ann.Send("JoinRequest", 2, "dm", "ann", "ANN", 5, false, false, new string[0], new string[0]);
			kit.Until(() => ann.Got("JoinRequestFailed").Length > 0, "refused second request");
			Assert.Equal(2, (int)ann.Got("JoinRequestFailed")[0][0]);

			ann.Send("CancelJoinRequest", 1);
			kit.Until(() => ann.Got("JoinRequestCanceled").Length > 0 && zc.JoinRequests.Count == 0, "canceled");
			Assert.Equal(1, (int)ann.Got("JoinRequestCanceled")[0][0]);

			LobbyTestPeer pro = kit.Player("pro", "dm", rank: 500);
			LobbyTestPeer ctf = kit.Player("ctf", "ctf");
			kit.Until(() => pro.Got("JoinRequestFailed").Length > 0 && ctf.Got("JoinRequestFailed").Length > 0, "no game type");
			Assert.Empty(dm.JoinRequests);
		}
	}

	// Each strategy, chosen by config, starts a new game by its own timing rules, then adds a later player to it.
	[Theory]
	[InlineData("ByRankSimple", "", 5f, 6f)]
	[InlineData("LaResistance", "laresistance", 60f, 61f)]
	[InlineData("NewServersOnly", "newserversonly", 60f, 61f)]
	[InlineData("PremiumNodeRank", "", 10f, 11f)]
	[InlineData("PremiumNodeRelativeRank", "premiumnoderelativerank", 10f, 11f)]
	public void EachStrategyStartsAGameAndJoinsALaterPlayerIntoIt(string strategy, string config, float minWait, float maxWait)
	{
		using (LobbyKit kit = new LobbyKit(LobbyKit.GameType("DeathMatch", "dm", strategy, config)))
		{
			GameTypeContext dm = kit.Lobby.GameTypes[0];
			Assert.Equal("AssignStrategy_" + strategy, dm.CurrentAssignStrategy.GetType().Name);
			GameServer server;
			LobbyTestPeer srv = kit.PrepareServer(9300, out server);
			LobbyTestPeer ann = kit.Player("ann", "dm");
			LobbyTestPeer bob = kit.Player("bob", "dm");
			float asked = kit.Lobby.Players.Values.Max(p => p.ActiveJoinRequest.TimeReceived);
			kit.Until(() => Accepted(ann, bob), "a new game", 0.25f, 400);
			Assert.InRange(server.TimeWentToRunningState - asked, minWait, maxWait);
			Assert.Equal(9300, (int)Accept(bob)[2]);

			srv.Send("PlayerConnected", RequestId(ann));
			srv.Send("PlayerConnected", RequestId(bob));
			kit.Until(() => server.JoinedPlayers.Count == 2, "both joined");
			LobbyTestPeer cid = kit.Player("cid", "dm");
			kit.Until(() => Accepted(cid), "joined into the running game", 0.25f, 200);
			Assert.Equal(9300, (int)Accept(cid)[2]);
			Assert.Single(dm.RunningServers);
		}
	}

	// While they respect voice chat, these strategies join a running game by its voice majority: with one
	// player there who does not want voice chat, a request without voice goes in before a voice request.
	[Theory]
	[InlineData("NewServersOnly", "newserversonly")]
	[InlineData("PremiumNodeRelativeRank", "premiumnoderelativerank")]
	public void HotJoinFollowsTheVoiceMajority(string strategy, string config)
	{
		using (LobbyKit kit = new LobbyKit(LobbyKit.GameType("DeathMatch", "dm", strategy, config)))
		{
			GameServer server;
			LobbyTestPeer srv = kit.PrepareServer(9600, out server);
			LobbyTestPeer ann = kit.Player("ann", "dm");
			LobbyTestPeer bob = kit.Player("bob", "dm");
			kit.Until(() => Accepted(ann, bob), "a new game", 0.25f, 400);
			srv.Send("PlayerConnected", RequestId(ann));
			srv.Send("PlayerConnected", RequestId(bob));
			kit.Until(() => server.JoinedPlayers.Count == 2, "both joined");
			srv.Send("PlayerDisconnected", RequestId(bob));
			kit.Until(() => server.JoinedPlayers.Count == 1, "bob left");

			LobbyTestPeer cid = kit.Player("cid", "dm", voice: true);
			LobbyTestPeer dan = kit.Player("dan", "dm");
			kit.Until(() => Accepted(dan), "dan joined into the game", 0.25f, 200);
			Assert.Equal(9600, (int)Accept(dan)[2]);
			Assert.Empty(cid.Got("JoinRequestAccepted"));
		}
	}

	// PremiumNodeRank starts an empty server with the larger group; a newbie who asked first stays out of the veterans' game.
	[Fact]
	public void PremiumNodeRank_VeteransStartTheirGameWithoutAnEarlierNewbie()
	{
		using (LobbyKit kit = new LobbyKit(LobbyKit.GameType("DeathMatch", "dm", "PremiumNodeRank")))
		{
			GameServer server;
			kit.PrepareServer(9700, out server);
			LobbyTestPeer ned = kit.Player("ned", "dm", rank: 1, premium: true);
			LobbyTestPeer vic = kit.Player("vic", "dm", rank: 10, premium: true);
			LobbyTestPeer val = kit.Player("val", "dm", rank: 10, premium: true);
			kit.Until(() => Accepted(vic, val), "the veterans' game", 0.25f, 100);
			Assert.Empty(ned.Got("JoinRequestAccepted"));
		}
	}

	// A ZoneControl game keeps a group on one team and sends the teams to the game server.
	[Fact]
	public void ZoneControlSendsTeamsKeepingGroupsTogether()
	{
		using (LobbyKit kit = new LobbyKit(LobbyKit.GameType("ZoneControl", "zc", "ByRankSimple")))
		{
			GameServer server;
			LobbyTestPeer srv = kit.PrepareServer(9400, out server);
			LobbyTestPeer mia = kit.Player("mia", "zc", 9);
			LobbyTestPeer leo = kit.Player("leo", "zc", 8, new[] { "mia" });
			LobbyTestPeer sam = kit.Player("sam", "zc", 7);
			LobbyTestPeer sue = kit.Player("sue", "zc", 6);
			kit.Until(() => Accepted(mia, leo, sam, sue), "all accepted", 0.5f, 30);
			Assert.Single(srv.Got("TeamAllocation"));

			LobbyServer.TeamAllocationData teams = JsonMapper.ToObject<LobbyServer.TeamAllocationData>((string)srv.Got("TeamAllocation")[0][0]);
			Assert.Equal(new[] { RequestId(leo), RequestId(mia) }.OrderBy(i => i), teams.GoodRequestIds.OrderBy(i => i));
			Assert.Equal(new[] { RequestId(sam), RequestId(sue) }.OrderBy(i => i), teams.BadRequestIds.OrderBy(i => i));
			Assert.Equal(LobbyLobby.Conf.JoinToGameTimeout, teams.ValidTime);
		}
	}

	// Game server reports update the lobby; running servers hide after the
	// configured interval (never in develop mode); empty ones are sent Unmanaged; leavers are dropped.
	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void GameServerReportsVisibilityAndLeaving(bool develop)
	{
		using (LobbyKit kit = new LobbyKit(LobbyKit.GameType("DeathMatch", "dm", "ByRankSimple"), c => c["Develop"] = develop))
		{
			GameTypeContext dm = kit.Lobby.GameTypes[0];
			GameServer server;
			LobbyTestPeer srv = kit.PrepareServer(9500, out server);
			LobbyTestPeer ann = kit.Player("ann", "dm");
			LobbyTestPeer bob = kit.Player("bob", "dm");
			kit.Until(() => Accepted(ann, bob), "both accepted", 0.5f, 30);
			srv.Send("PlayerConnected", RequestId(ann));
			srv.Send("PlayerConnected", RequestId(bob));
			srv.Send("GameVisible", false);
			kit.Until(() => server.JoinedPlayers.Count == 2 && !server.IsGameVisible, "joined, game hidden");
			Assert.Empty(dm.FreeSlotServers());

			srv.Send("GameVisible", true);
			srv.Send("PlayerDisconnected", RequestId(ann));
			kit.Until(() => server.JoinedPlayers.Count == 1 && server.IsVisible, "ann left, game shown");
			Engine.Frame(601);
			Assert.Equal(develop, server.IsServerVisible);

			srv.Send("PlayerDisconnected", RequestId(bob));
			kit.Until(() => srv.Got("Unmanaged").Length > 0, "Unmanaged");
			Assert.Equal(develop ? 0 : 1, srv.Got("ServerInvisible").Length);
			Assert.DoesNotContain(server, dm.RunningServers);

			ann.Dispose();
			srv.Dispose();
			kit.Until(() => kit.Lobby.Players.Count == 1 && !kit.Lobby.GameServers.ContainsValue(server), "leavers dropped");
			Assert.False(server.IsConnected);
		}
	}
}
