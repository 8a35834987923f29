/*
 * Holds a lobby peer's matchmaking state: account details, the game server it is in, the join
 * request in flight and the last one that succeeded, plus measured pings per host ip. JoinedToGame
 * moves the active request into LastSuccessfulJoinRequest and clears it. LeftGame clears only the
 * game, and Disconnected clears the peer that IsConnected reads.
 */
using System.Collections.Generic;

namespace Matchmaking
{
    public class Player
    {
        public readonly int Id;
        public uLobby.LobbyPeer Peer { get; private set; }

        public GameServer GameJoined;
        public JoinGameRequest ActiveJoinRequest;
        public JoinGameRequest LastSuccessfulJoinRequest;

        List<HostPing> m_HostPings;

        public string UserName;
        public ulong UserNameHash;
        public string NickName;
        public int Rank;
        public bool PremiumAccount;
        public bool PrefferVoiceChat;

        public Player(int id, uLobby.LobbyPeer peer)
        {
            this.Id = id;
            Peer = peer;
            GameJoined = null;
            ActiveJoinRequest = null;
            m_HostPings = new List<HostPing>();
            UserName = null;
        }

        public List<HostPing> HostPings
        {
            get { return m_HostPings; }
            set { m_HostPings = value; }
        }


        public bool IsConnected()
        {
            return Peer != null;
        }

        public void Disconnected()
        {
            Peer = null;
        }

        public void JoinedToGame(GameServer server, JoinGameRequest joinRequest)
        {
            // A join through any request other than the active one is logged, with -1 as the
            // expected id when none was active, but is still accepted.
            if( joinRequest != this.ActiveJoinRequest)
            {
                int expected = (this.ActiveJoinRequest == null ? -1 : this.ActiveJoinRequest.Id);
                LobbyLobby.LogWarning( "Player joined to a server using unexpected join request: request.id=" + joinRequest.Id
                + " expected request.id=" + (expected)
                + " process.id=" + server.Process.Id);
            }

            GameJoined = server;
            LastSuccessfulJoinRequest = joinRequest;
            ActiveJoinRequest = null;
        }

        public void LeftGame()
        {
            GameJoined = null;
        }

        public HostPing GetPingFor(string ip)
        {
            // Returns null when no ping was recorded for that ip; if the ip appears twice, the
            // first entry wins.
            return HostPings.Find(e => e.Ip == ip);
        }

        public class HostPing
        {
            public string Ip;
            public int Ping;
        }
    }
}
