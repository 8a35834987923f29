// Stand-in for uLink (the game's client/server network library), server side: MonoBehaviour,
// NetworkPlayer, NetworkMessageInfo and Network (isServer, listenPort, InitializeServer, Disconnect).
// Players connect over TCP and send their join request id as the first line, and get their player
// id back as a line; a connect and the closing of that socket are raised on the main thread
// (Engine.Post) as PlayerConnected and PlayerDisconnected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace uLink
{
	public class MonoBehaviour : UnityEngine.MonoBehaviour {}

	public struct NetworkPlayer
	{
		public readonly int id;
		public NetworkPlayer(int id) { this.id = id; }
		public override string ToString() { return "Player " + id; }
	}

	public struct NetworkMessageInfo
	{
		public NetworkPlayer sender;
	}

	public static class Network
	{
		static TcpListener s_Listener;
		static readonly List<TcpClient> s_Clients = new List<TcpClient>();
		static int s_LastPlayerId;
		static int s_Generation;

		public static bool isServer { get { return s_Listener != null; } }
		public static int listenPort { get; private set; }

		/// <summary>Raised on the main thread when a player has sent its join request id.</summary>
		public static event Action<NetworkPlayer, int> PlayerConnected;
		/// <summary>Raised on the main thread when a connected player's socket closes.</summary>
		public static event Action<NetworkPlayer> PlayerDisconnected;

		/// <summary>Starts serving players on the port (0: any free port); more than maxConnections are refused.</summary>
		public static void InitializeServer(int maxConnections, int port)
		{
			Disconnect();
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			s_Listener = listener;
			listenPort = ((IPEndPoint)listener.LocalEndpoint).Port;
			int generation = s_Generation;
			new Thread(() => Accept(listener, maxConnections, generation)) { IsBackground = true, Name = "uLink accept" }.Start();
		}

		/// <summary>Stops serving and drops every player; nothing more is raised from them.</summary>
		public static void Disconnect()
		{
			lock (s_Clients)
			{
				s_Generation++;
				if (s_Listener != null)
					s_Listener.Stop();
				s_Listener = null;
				listenPort = 0;
				foreach (TcpClient c in s_Clients)
					c.Close();
				s_Clients.Clear();
			}
		}

		static void Accept(TcpListener listener, int maxConnections, int generation)
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					lock (s_Clients)
					{
						if (generation != s_Generation || s_Clients.Count >= maxConnections)
						{
							client.Close();
							continue;
						}
						s_Clients.Add(client);
					}
					new Thread(() => Serve(client, generation)) { IsBackground = true, Name = "uLink player" }.Start();
				}
			}
			catch (SocketException) {}
			catch (ObjectDisposedException) {}
		}

		static void Serve(TcpClient client, int generation)
		{
			NetworkPlayer player = new NetworkPlayer(Interlocked.Increment(ref s_LastPlayerId));
			bool joined = false;
			try
			{
				StreamReader reader = new StreamReader(client.GetStream());
				int joinRequestId;
				if (int.TryParse(reader.ReadLine(), out joinRequestId))
				{
					joined = true;
					Raise(generation, () => { if (PlayerConnected != null) PlayerConnected(player, joinRequestId); });
					StreamWriter writer = new StreamWriter(client.GetStream());
					writer.WriteLine(player.id);
					writer.Flush();
					while (reader.ReadLine() != null) {}
				}
			}
			catch (IOException) {}
			catch (ObjectDisposedException) {}
			lock (s_Clients)
				s_Clients.Remove(client);
			client.Close();
			if (joined)
				Raise(generation, () => { if (PlayerDisconnected != null) PlayerDisconnected(player); });
		}

		static void Raise(int generation, Action action)
		{
			UnityEngine.Engine.Post(() => { if (generation == s_Generation) action(); });
		}
	}
}
