/*
 * Zone-control game type that splits the first requests of a new game into two teams and sends
 * that split to the game server before any request is accepted. RunNewGameInternal picks one of
 * two strategies: when any request is a group, whole groups are placed first and singles fill in
 * after; otherwise players are sorted by rank and dealt out in a repeating pattern. The chosen
 * team lists are turned into request ids and sent as JSON through the TeamAllocation RPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using uLink;
using uLobby;

using LitJson;

namespace Matchmaking
{
    public class GameTypeContext_ZoneControl_Creator : GameContextFactory.Creator
    {
        public override GameTypeContext Create(string configName)
        {
            GameTypeContext_ZoneControl.Configuration cfg = LobbyLobby.ReadConfig<GameTypeContext_ZoneControl.Configuration>(configName);

            return new GameTypeContext_ZoneControl(cfg);
        }
    }


    class GameTypeContext_ZoneControl : GameTypeContext
    {
        public class Configuration : GameTypeContext.Configuration
        { }


        public GameTypeContext_ZoneControl(Configuration cfg) : base(cfg)
        { }


        protected override void RunNewGameInternal(GameServer server, List<JoinGameRequest> requests)
        {
            List<JoinGameRequest> goods = new List<JoinGameRequest>(6);
            List<JoinGameRequest> bads = new List<JoinGameRequest>(6);

            // A single request with more than one player is enough to switch to the group strategy
            // for all requests.
            if (IsThereAnyGroup(requests))
            {
                LobbyLobby.Log("ZoneControl: groups");
                AssembleTeamsWithGroups(requests, goods, bads);
            }
            else
            {
                LobbyLobby.Log("ZoneControl: singles");
                AssembleTeamsOfSingles(requests, goods, bads);
            }

            SendTeamsToGameServer(server, goods, bads);
        }


        private bool IsThereAnyGroup(List<JoinGameRequest> requests)
        {
            foreach (JoinGameRequest request in requests)
            {
                if (request.PlayerCount > 1)
                    return true;
            }

            return false;
        }


        private void AssembleTeamsWithGroups(List<JoinGameRequest> requests, List<JoinGameRequest> goods, List<JoinGameRequest> bads)
        { 
            BasicGroupSetup(requests, goods, bads);
            BalanceTeams(goods, bads);
        }


        private void AssembleTeamsOfSingles(List<JoinGameRequest> requests, List<JoinGameRequest> goods, List<JoinGameRequest> bads)
        {
            int counter = 0;
            // Players are ordered from highest to lowest rank before dealing, so the pattern below
            // balances strength.
            foreach (JoinGameRequest request in requests.OrderByDescending(e => e.Player.Rank))
            {
                
                // The counter runs 1, 2, 3, 4 (remainder 0), 5..., giving the teams Goods, Bads,
                // Bads, Goods, Goods and so on; with ranks 50, 40, 30 and 20 this puts 50 and 20
                // against 40 and 30, 70 each.
                if ((++counter % 4) < 2)
                {
                    LobbyLobby.Log(request.Player.NickName + " rank=" + request.Player.Rank + " team=Goods");
                    goods.Add(request);
                }
                else
                {
                    LobbyLobby.Log(request.Player.NickName + " rank=" + request.Player.Rank + " team=Bads");
                    bads.Add(request);
                }
            }
        }


        private void BasicGroupSetup(List<JoinGameRequest> requests, List<JoinGameRequest> goods, List<JoinGameRequest> bads)
        {
            // Groups are placed before singles, so the singles can make up the differences the
            // groups leave between the teams.
            foreach (JoinGameRequest request in requests)
            {
                if (request.PlayerCount > 1)
                {
                    // Each group goes to the team with fewer entries, with ties going to Goods,
                    // and the whole group, the request and every descendant, joins the same team.
                    List<JoinGameRequest> team = (bads.Count < goods.Count) ? bads : goods;

                    team.Add(request);
                    foreach (JoinGameRequest r in request.AllChildRequests())
                        team.Add(r);
                }
            }

            foreach (JoinGameRequest request in requests)
            {
                if (request.PlayerCount == 1)
                {
                    // Singles go to the smaller team one at a time; for example, if Goods has 3
                    // and Bads 1, the next two singles both go to Bads.
                    List<JoinGameRequest> team = (bads.Count < goods.Count) ? bads : goods;
                    
                    team.Add(request);
                }
            }
        }


        private void BalanceTeams(List<JoinGameRequest> goods, List<JoinGameRequest> bads)
        { 
        }


        private void SendTeamsToGameServer(GameServer server, List<JoinGameRequest> goods, List<JoinGameRequest> bads)
        {
            LobbyServer.TeamAllocationData data = new LobbyServer.TeamAllocationData();

            // The team split is valid for the same interval that accepted requests have to join
            // the game.
            data.ValidTime = server.JoinTimeoutInterval;

            data.GoodRequestIds = new int[goods.Count];
            for (int i = 0; i < goods.Count; i++)
            {
                data.GoodRequestIds[i] = goods[i].Id;
            }

            data.BadRequestIds = new int[bads.Count];
            for (int i = 0; i < bads.Count; i++)
            {
                data.BadRequestIds[i] = bads[i].Id;
            }

            string teamAllocationJson = JsonMapper.ToJson(data);

            Lobby.RPC("TeamAllocation", server.Peer, teamAllocationJson);
        }
    }
}
