/*
 * Represents a game process started on a network node, remembering the node and Time.time at
 * launch. It begins not running: Started records the uZone instance and marks it running, and
 * ServerLaunched links the game server that announced itself. Stopped and Terminate clear the
 * running flag, and Terminate also asks uZone to stop the instance.
 */
using System.Net.Sockets;
using UnityEngine;
using uZone;
using LitJson;

namespace Matchmaking
{
    public class RemoteProcess
    {
        public readonly int Id;
        public readonly NetworkNodeMachine NetworkNode;
        public readonly float TimeLaunched;

        public GameInstance Instance {get; private set; }
        public GameServer GameServer { get; private set; }

        public bool IsRunning { get; private set; }

        public RemoteProcess(int id, NetworkNodeMachine networkNode)
        {
            Id = id;
            NetworkNode = networkNode;
            // The prelauncher's boot timeout compares this launch time against the lobby's current
            // time.
            TimeLaunched = Time.time;

            Instance = null;
            IsRunning = false;
            GameServer = null;
        }
        public void Started(GameInstance instance)
        {
            IsRunning = true;
            Instance = instance;
        }

        public void Stopped()
        {
            IsRunning = false;
        }

        public void ServerLaunched(GameServer server)
        {
            GameServer = server;
        }

        public void Terminate()
        {
            LobbyLobby.Log("Requesting process to terminate: process.id=" + Id);
            // Needs Started to have run first, since Instance is null until then.
            InstanceManager.StopInstance(Instance.id);
            IsRunning = false;
        }
    }
}
