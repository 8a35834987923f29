/*
 * Tracks one uZone node that the lobby can start game processes on: how many processes it may
 * hold, and which of them are still starting or already running. StartNewProcess asks uZone for an
 * instance and files the new RemoteProcess as starting. ProcessStarted moves it to running, while
 * ProcessFailedToStart and ProcessStopped remove it. The cap comes from the lobby configuration,
 * scaled by a -performancefactor= node argument, and -nodename= sets the display name.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;
using uLobby;
using uZone;
using LitJson;



namespace Matchmaking
{
    public class NetworkNodeMachine
    {
        public uZone.Node Node { get; private set; }
        public string NodeName { get; private set; }

        int m_MaxProcessCount;
        public List<RemoteProcess> StartingProcesses = new List<RemoteProcess>(1);
        public List<RemoteProcess> RunningProcesses = new List<RemoteProcess>();

        /// <summary>
        /// Stays 1.0 unless the node supplies -performancefactor=.
        /// </summary>
        float m_PerformanceFactor = 1.0f;

        public NetworkNodeMachine(uZone.Node node)
        {
            Node = node;
            NodeName = "Unnamed node";
            m_MaxProcessCount = LobbyLobby.Conf.MaxProcessesPerNetworkNode;

            // Extract potential info from the node instance (i.e. node name, performance factor, etc.)
            ApplyNodeArguments(node.args);
        }

        public int TotalProcesses
        {
            get { return StartingProcesses.Count + RunningProcesses.Count; }
        }

        public int MaxProcessCount
        {
            get { return m_MaxProcessCount; }
        }

        public float PerformanceFactor
        {
            get { return m_PerformanceFactor; }
        }

        public bool IsConnected
        {
            // Disconnected clears Node, so a node without a uZone connection reads false; its
            // process lists are left unchanged.
            get { return Node != null; }
        }

        public void Disconnected()
        {
            Node = null;
        }

        //registers a new process as Starting. Only processes in starting state can receive
        //join requests
        public RemoteProcess StartNewProcess(int id, string type, List<string> args, ref int requestId)
        {
            // Starting and running processes count together, so a node at capacity returns null
            // without calling uZone.
            if( TotalProcesses >= MaxProcessCount )
                return null;

            RemoteProcess process = null;

            try
            {
              // requestId is written back through ref only when uZone accepts, and the caller
              // pairs it with the returned process to match the instance later. A ServerException
              // returns null and leaves requestId unchanged.
              requestId = uZone.InstanceManager.StartGameInstance(type, Node.id, args);
            }
            catch(uZone.Exceptions.ServerException )
            {
              LobbyLobby.Log("uZone.Exceptions.ServerException safely catched");
              return null;
            }

            process = new RemoteProcess(id, this);
            StartingProcesses.Add(process);
            return process;
        }


        public void ProcessStarted(RemoteProcess process)
        {
            StartingProcesses.Remove(process);
            RunningProcesses.Add(process);
        }

        public void ProcessFailedToStart(RemoteProcess process)
        {
            StartingProcesses.Remove(process);
        }

        public void ProcessStopped(RemoteProcess process)
        {
            RunningProcesses.Remove(process);
        }
        
        void ApplyNodeArguments(List<string> args)
        {
            foreach (var arg in args)
            {
                if (arg.StartsWith("-performancefactor="))
                {
                    String[] values = arg.Split('=');
                    m_PerformanceFactor = Convert.ToSingle(values[1], System.Globalization.CultureInfo.InvariantCulture);

                    // Example: a factor of 1.5 with 4 configured per node gives Math.Round(6.0) =
                    // 6, while 0.6 gives 2.4, rounded to 2. The factor is parsed with invariant
                    // culture, so it must use a dot as the decimal point.
                    m_MaxProcessCount = (int)Math.Round(m_PerformanceFactor * LobbyLobby.Conf.MaxProcessesPerNetworkNode);
                }
                if (arg.StartsWith("-nodename="))
                {
                    String[] values = arg.Split('=');
                    NodeName = values[1];
                }
            }
        }
    }
}
