// Stand-in for uZone (the server that commands machines and starts game instances on them).
// Lobby side: the host declares nodes (AddNode: id and args such as -nodename=/-performancefactor=),
// listeners hear uZone_OnNodeConnected(Node); StartGameInstance starts the instance as a local process
// of this program (Program [ProgramArgs] type args...) and reports uZone_OnGameInstanceStarted /
// uZone_OnGameInstanceStopped(GameInstance); StopInstance asks it to end (SIGTERM). Game-server side:
// InstanceManager.Server reads the instance id and suggested port the lobby side put in its
// environment and sends uZone_OnConnected(id) to its listener.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace uZone
{
	public enum ErrorCode { NotLaunchedByZone }

	namespace Exceptions
	{
		public class ServerException : Exception
		{
			public ServerException(string message) : base(message) {}
		}
	}

	/// <summary>A machine that runs game instances.</summary>
	public class Node
	{
		public string id;
		public List<string> args;
	}

	/// <summary>A started game instance: its id, the id of the request that started it, its address.</summary>
	public class GameInstance
	{
		public string id;
		public int requestId;
		public string ip;
	}

	public static class InstanceManager
	{
		const string InstanceIdVariable = "UZONE_INSTANCE_ID";
		const string PortVariable = "UZONE_GAMESERVER_PORT";

		/// <summary>The program an instance runs (a .dll runs through dotnet); null: this program.</summary>
		public static string Program;
		/// <summary>Arguments put before the instance type and its arguments.</summary>
		public static string[] ProgramArgs = new string[0];

		static readonly List<GameObject> s_Listeners = new List<GameObject>();
		static readonly List<Node> s_Nodes = new List<Node>();
		static readonly Dictionary<string, Process> s_Processes = new Dictionary<string, Process>();
		static int s_LastRequestId;

		/// <summary>Where the zone runs: in this process.</summary>
		public static string address { get { return "local:" + Environment.ProcessId; } }

		/// <summary>Declares a node (replacing one with the same id) and reports it to the listeners.</summary>
		public static void AddNode(string id, List<string> args)
		{
			Node node = new Node { id = id, args = new List<string>(args) };
			s_Nodes.RemoveAll(n => n.id == id);
			s_Nodes.Add(node);
			foreach (GameObject listener in s_Listeners.ToArray())
				Send(listener, "uZone_OnNodeConnected", node);
		}

		/// <summary>Adds a GameObject that receives the uZone_* messages; it hears the nodes declared so far.</summary>
		public static void AddListener(GameObject listener)
		{
			s_Listeners.RemoveAll(l => !l);
			s_Listeners.Add(listener);
			foreach (Node node in s_Nodes.ToArray())
				Send(listener, "uZone_OnNodeConnected", node);
		}

		/// <summary>Starts an instance of <paramref name="type"/> on a node; returns the request id.</summary>
		public static int StartGameInstance(string type, string nodeId, List<string> args)
		{
			if (!s_Nodes.Any(n => n.id == nodeId))
				throw new Exceptions.ServerException("unknown node: " + nodeId);

			int requestId = ++s_LastRequestId;
			GameInstance instance = new GameInstance { id = "instance-" + requestId, requestId = requestId, ip = "127.0.0.1" };

			ProcessStartInfo info = StartInfo();
			info.ArgumentList.Add(type);
			foreach (string a in args)
				info.ArgumentList.Add(a);
			info.Environment[InstanceIdVariable] = instance.id;
			info.Environment[PortVariable] = FreePort().ToString();
			info.UseShellExecute = false;
			// the instance has a console of its own, not the lobby's terminal
			info.RedirectStandardInput = true;

			Process process = new Process { StartInfo = info, EnableRaisingEvents = true };
			process.Exited += (s, e) => Engine.Post(() =>
			{
				s_Processes.Remove(instance.id);
				Debug.Log("uZone: instance " + instance.id + " stopped");
				foreach (GameObject listener in s_Listeners.ToArray())
					Send(listener, "uZone_OnGameInstanceStopped", instance);
			});
			try
			{
				process.Start();
			}
			catch (Exception e)
			{
				Debug.LogError("uZone: unable to start " + info.FileName + ": " + e.Message);
				return requestId;
			}
			s_Processes[instance.id] = process;
			Debug.Log("uZone: instance " + instance.id + " (pid " + process.Id + ") started on node " + nodeId + ": " + info.FileName + " " + string.Join(" ", info.ArgumentList));
			Engine.Post(() =>
			{
				foreach (GameObject listener in s_Listeners.ToArray())
					Send(listener, "uZone_OnGameInstanceStarted", instance);
			});
			return requestId;
		}

		/// <summary>Asks an instance to end (SIGTERM); its end is reported as stopped.</summary>
		public static void StopInstance(string id)
		{
			Process process;
			if (!s_Processes.TryGetValue(id, out process))
				throw new Exceptions.ServerException("unknown instance: " + id);
			try
			{
				if (!process.HasExited && kill(process.Id, 15) != 0)
					process.Kill(true);
			}
			catch (InvalidOperationException)
			{
			}
		}

		[DllImport("libc", SetLastError = true)]
		static extern int kill(int pid, int sig);

		static ProcessStartInfo StartInfo()
		{
			string program = Program;
			List<string> leading = new List<string>();
			if (program == null)
			{
				program = Environment.ProcessPath;
				// run as "dotnet Host.dll": start the same dll again
				if (Path.GetFileNameWithoutExtension(program) == "dotnet")
					program = Assembly.GetEntryAssembly().Location;
			}
			if (program.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
			{
				leading.Add(program);
				program = "dotnet";
			}
			ProcessStartInfo info = new ProcessStartInfo(program);
			foreach (string a in leading.Concat(ProgramArgs))
				info.ArgumentList.Add(a);
			return info;
		}

		static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		static void Send(GameObject listener, string message, object arg)
		{
			Engine.Post(() =>
			{
				if (listener)
					listener.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
			});
		}

		/// <summary>The game-server side: the instance this process runs as.</summary>
		public static class Server
		{
			static readonly List<GameObject> s_ServerListeners = new List<GameObject>();
			static PosixSignalRegistration s_Terminate;

			public static string instanceId { get; private set; }
			/// <summary>The port uZone suggests for the game server (0: none).</summary>
			public static int gameServerPort { get; private set; }

			/// <summary>Reads what uZone gave this process; a stop request (SIGTERM) becomes uZone_OnTerminate.</summary>
			public static void Initialise()
			{
				instanceId = Environment.GetEnvironmentVariable(InstanceIdVariable);
				int port;
				gameServerPort = int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out port) ? port : 0;
				if (s_Terminate == null)
					s_Terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
					{
						ctx.Cancel = s_ServerListeners.Count > 0;
						foreach (GameObject listener in s_ServerListeners.ToArray())
							Send(listener, "uZone_OnTerminate", null);
					});
			}

			/// <summary>Adds a listener; it gets uZone_OnConnected(id), or uZone_OnError when not started by uZone.</summary>
			public static void AddListener(GameObject listener)
			{
				s_ServerListeners.RemoveAll(l => !l);
				s_ServerListeners.Add(listener);
				if (instanceId != null)
					Send(listener, "uZone_OnConnected", instanceId);
				else
					Send(listener, "uZone_OnError", ErrorCode.NotLaunchedByZone);
			}
		}
	}
}
