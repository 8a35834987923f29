/*
 * Tracks one game server process as the lobby sees it: its peer, launch and running times, player
 * capacity, and the players moving from accepted join request to joined player. Join requests
 * enter JoinRequests through JoinRequestAccepted and leave either through PlayerJoinedToGame,
 * which records the player with the request it came in on, or through the timeout sweep that
 * Update runs each frame. Slot counts treat pending requests and joined players alike as used.
 * Visibility comes from two independent flags, one for matchmaking and one for game control, and a
 * free-form string metadata map is created only on first write.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using LitJson;
using uLobby;
using uZone;

using NetworkPlayer = uLink.NetworkPlayer;

namespace Matchmaking
{
    public class GameServer
    {
        /// <summary>
        /// Unity Time.time taken at construction, so it is in seconds since the application
        /// started.
        /// </summary>
        public readonly float TimeLaunched;

        /// <summary>
        /// Stays null until assigned; ProcessId and PublicIP both check for null before using it.
        /// </summary>
        public RemoteProcess Process;
        public int Port;
        public readonly LobbyPeer Peer;

        private bool m_IsConnected;

        /// <summary>
        /// Pairs each joined player with the request it arrived on, so
        /// FindJoinedPlayerByJoinRequest still works after PlayerJoinedToGame has removed that
        /// request from JoinRequests.
        /// </summary>
        private List<JoinedPlayerRecord> JoinedPlayerRecords;
        public List<JoinGameRequest> JoinRequests { get; private set; }
        public List<Player> JoinedPlayers { get; private set; }


        /// <summary>
        /// Stays 0 until GameTypeContext.GameLaunched sets it, and while it is 0 FreePlayerSlots is
        /// zero or negative, so the server never counts as having room.
        /// </summary>
        public int MaxPlayers;

        public string GameTypeShortcut;
        public GameTypeContext Context;

        // for MatchMaking, the server can be invisible from time to time
        private bool m_IsServerVisible;

        /// <summary>
        /// Set by GameTypeContext.RunNewGame; the context compares it with its visibility interval
        /// to decide when to hide the server.
        /// </summary>
        public float TimeWentToRunningState;

        private Dictionary<string, string> MetaData;

        // for GameControl, the server can be invisible until the game is started
        public bool IsGameVisible;
        


        public GameServer(LobbyPeer peer)
        {
            TimeLaunched = Time.time;

            Process = null;
            Port = 0;
            Peer = peer;
            m_IsConnected = true;

            JoinRequests = new List<JoinGameRequest>();
            JoinedPlayers = new List<Player>();
            JoinedPlayerRecords = new List<JoinedPlayerRecord>();
            MaxPlayers = 0;

            GameTypeShortcut = null;
            Context = null;

            m_IsServerVisible = true;
            IsGameVisible = true;

            TimeWentToRunningState = 0.0f;
        }




        /// <summary>
        /// Read from the lobby configuration on every access, so a configuration change affects
        /// requests that are already waiting.
        /// </summary>
        public float JoinTimeoutInterval { get { return LobbyLobby.Conf.JoinToGameTimeout; } }


        public int ProcessId
        {
            get
            {
                return Process == null ? 0 : Process.Id;
            }
        }

        public bool IsServerVisible
        {
            get 
            {
                return m_IsServerVisible; 
            }

            // The flag only moves from true to false here, and the ServerInvisible RPC goes out
            // once, on that change, and only while the peer is still connected.
            set
            {
                if (value == false && m_IsServerVisible != value)
                {
                    m_IsServerVisible = value;

                    if (m_IsConnected && Peer != null)
                    {
                        Lobby.RPC("ServerInvisible", Peer);
                    }
                }
            }
        }

        public bool IsVisible
        {
            get
            {
                return IsServerVisible && IsGameVisible;
            }
        }

        public void Disconnected()
        {
            m_IsConnected = false;
        }

        public bool IsConnected
        {
            get
            {
                return m_IsConnected;
            }
        }

        public string PublicIP
        {
            get
            {
                // Prefers the address reported by the launched process and falls back to the
                // address of the connected lobby peer.
                if (Process != null && Process.Instance != null)
                    return Process.Instance.ip;
                return Peer.endpoint.Address.ToString();
            }
        }


        public void GameLaunched(string description)
        {
            GameTypeShortcut = description;
        }


        public void JoinRequestAccepted(JoinGameRequest request)
        {
            JoinRequests.Add(request);
        }


        public JoinGameRequest FindJoinRequest(int joinRequestId)
        {
            return JoinRequests.Find(e => (e.Id == joinRequestId));
        }


        public Player FindJoinedPlayerByJoinRequest(int joinRequestId)
        {
            Player player = null;

            JoinedPlayerRecord record = JoinedPlayerRecords.Find(e => e.JoinRequest.Id == joinRequestId);
            if (record != null)
                player = record.JoinedPlayer;
            
            return player;
        }


        /// <summary>
        /// Throws when the request is not pending on this server; otherwise it moves the request
        /// from the pending list into the joined records.
        /// </summary>
        public void PlayerJoinedToGame(Player player, JoinGameRequest request)
        {
            int index = JoinRequests.FindIndex(e => (e == request));
            if (index == -1)
                throw new InvalidOperationException();
            JoinRequests.RemoveAt(index);

            JoinedPlayerRecords.Add(new JoinedPlayerRecord(player, request));
            JoinedPlayers.Add(player);
        }

        public void PlayerLeftGame(Player player)
        {
            // RemoveAll drops every entry for the player, including duplicates, and does nothing
            // if the player is absent.
            JoinedPlayers.RemoveAll(e => (e == player));
            JoinedPlayerRecords.RemoveAll(e => (e.JoinedPlayer == player));
        }


        public int PlayersInGame { get { return JoinedPlayers.Count; } }
        public int UsedPlayerSlots { get { return JoinedPlayers.Count + JoinRequests.Count; } }
        public int MaxPlayerSlots { get { return MaxPlayers; } }
        /// <summary>
        /// Pending requests reserve slots: with MaxPlayers 12, 9 joined players and 2 pending
        /// requests this gives 12 - 11 = 1.
        /// </summary>
        public int FreePlayerSlots { get { return MaxPlayers - (JoinedPlayers.Count + JoinRequests.Count); } }

        public bool HasFreePlayerSlots()
        {
            return FreePlayerSlots > 0;
        }


        private void UpdateJoinRequestTimeouts()
        {
            float timeNow = Time.time;
            // Expired requests are gathered first because removing items from JoinRequests inside
            // its own foreach would make the enumerator throw.
            List<JoinGameRequest> deletionList = new List<JoinGameRequest>();

            foreach (JoinGameRequest request in JoinRequests)
            {
                // A request accepted at 100 with a 30 second timeout expires once the time passes
                // 130; at exactly 130 it is kept.
                if (timeNow > request.TimeAccepted + JoinTimeoutInterval)
                    deletionList.Add(request);
            }

            if (deletionList.Count > 0)
            {
                foreach (JoinGameRequest request in deletionList)
                {
                    LobbyLobby.Log("Join request timeouted process.id=" + ProcessId + " request.id=" + request.Id);
                    // The lobby is told about each expired request before it is dropped from this
                    // server, which frees its slot.
                    LobbyLobby.JoinRequestConnectToGameTimeouted(request);
                    JoinRequests.Remove(request);
                }
            }
        }


        public void Update()
        {
            UpdateJoinRequestTimeouts();
        }



        public void SetMetadata(string key, string value)
        {
            // The dictionary is created only on the first write, so every reader has to handle it
            // being null.
            if (MetaData == null)
                MetaData = new Dictionary<string, string>();
            MetaData[key] = value;
        }

        public bool HasMetadata(string key)
        {
            if (MetaData == null)
                return false;
            return MetaData.ContainsKey(key);
        }

        public string GetMetadata(string key, string defaultValue = "")
        { 
            string result;
            // Returns defaultValue both before any metadata has been written and when the key is
            // missing.
            if (MetaData == null || !MetaData.TryGetValue(key, out result))
                result = defaultValue;
            return result;
        }

        public void DeleteMetadata(string key)
        {
            if (MetaData != null)
                MetaData.Remove(key);
        }


        private class JoinedPlayerRecord
        {
            public readonly Player JoinedPlayer;
            public readonly JoinGameRequest JoinRequest;
            public JoinedPlayerRecord(Player player, JoinGameRequest request)
            {
                JoinedPlayer = player;
                JoinRequest = request;
            }
        }
    }
}
