/*
 * Serves read-only lobby statistics over a REST route by building LitJson objects from the lobby's
 * registry, servers, nodes and game type contexts. Awake registers the component under
 * m_ResourceURI. ReadRes answers one named entry, and ReadManyRes merges the output of every Stat
 * helper into one object. Each Stat helper adds keys only when its m_Log flag is set, so an object
 * left with no keys is answered as not found. Create, update and delete requests get a
 * method-not-allowed reply that passes GET.
 */
using System;
using System.Collections.Generic;
using Matchmaking;
using LitJson;
using UnityEngine;

// Enable server stat via web queries
[RequireComponent (typeof (WebServer))]
public class WebServerLobbyStatistics : WebServerComponent, WebServerRestController 
{
	// ##############################################################
	// Server variables

	// REST protocol relative URI prefix
	public string m_ResourceURI = "/lobbylobby";

	/// <summary>
	/// Cached lobby component; it stays null until a lookup in the scene succeeds.
	/// </summary>
	private LobbyLobby m_Lobby;
	private LobbyLobby Lobby
	{
		get
		{
			// The scene is searched for an object named "Lobby" only while nothing is cached. A
			// failed search is therefore repeated on every access. Unity's null check also treats
			// a destroyed component as null, which triggers a fresh search.
			if (m_Lobby == null)
			{
				GameObject lobby_obj = GameObject.Find("Lobby");
				if (lobby_obj != null)
					m_Lobby = lobby_obj.GetComponent<LobbyLobby>();
			}
			return m_Lobby;
		}
		// Assignments through the property are ignored; only the getter fills m_Lobby.
		set { }
	}

	// Log various facts about the lobby

	// The address the lobby is listening on
	public bool m_LogLobbyAddress = true;
	// The address associated with the zone that the lobby is listening to
	public bool m_LogZoneAddress = true;
	// The local machine time, and app uptime
	public bool m_LogTime = true;
	// Number of nodes, servers, processes and players in registry
	public bool m_LogRegistry = true;
	// What happens to servers
	public bool m_LogServers = true;
	// Statistics for each node
	public bool m_LogNodeInfo = true;
	// Statistics for each game context
	public bool m_LogGameContexts = true;

	// ##############################################################
	// Unity callbacks

	void Awake()
	{
		// Registers this controller for m_ResourceURI on the required WebServer component, using
		// SYNC request handling.
		WebServerRouteMapper.MapRest (m_ResourceURI, this, WebServer, WebServer.RequestHandling.SYNC);
	}



	// ##############################################################	
	// Read requests

	// Read entity with given id
	public void ReadRes(string id, WebServerContext context)
	{
		Debug.Log ("ReadRes: "+id);
		if (Lobby != null)
		{
			JsonData hash = new JsonData();

			switch (id)
			{
			case "lobby-address":
				StatLobbyAddress(hash);
				break;
			case "zone-address":
				StatZoneAddress(hash);
				break;
			case "time":
				StatTime(hash);
				break;
			case "registry":
				StatRegistry(hash);
				break;
			case "servers":
				StatServers(hash);
				break;
			case "node-infos":
				StatAllNodesInfo(hash);
				break;
			case "game-contexts":
				StatAllGameContexts(hash);
				break;
			default:
				// An id not matched above may carry a suffix after a prefix. For example,
				// "game-context2" gives index 2 and "node-infoA" gives node key "A". If the suffix
				// is not a number, the exception is swallowed and hash stays empty.
				string gameContextPrefix = "game-context";
				string nodeInfoPrefix = "node-info";
				if (id.StartsWith (gameContextPrefix))
				{
					try
					{
						int i = Convert.ToInt32(id.Substring(gameContextPrefix.Length));
						StatGameContext(i, hash);
					}
					catch
					{}
				}
				else if (id.StartsWith (nodeInfoPrefix))
				{
					StatNodeInfo(id.Substring(nodeInfoPrefix.Length), hash);
				}
				break;
			}

			// A JsonData that never received a key has type None. This happens for unknown ids,
			// disabled flags and indexes that do not exist, and the client then gets a not-found
			// reply.
			if (hash.GetJsonType () == JsonType.None)
			{
				WebServerRespondWith.NotFound(context.Response);
			}
			else
			{
				WebServerResponse.Write(context.Response, hash);
			}
		}

		// The response is closed on every path. When no lobby is found, it is closed without
		// anything being written.
		context.Response.Close ();
	}
	
	// Read entity collection
	public void ReadManyRes(WebServerContext context)
	{
		if (Lobby != null)
		{
			JsonData hash = new JsonData();

			StatLobbyAddress(hash);
			StatZoneAddress(hash);
			StatTime(hash);
			StatRegistry(hash);
			StatServers(hash);
			StatAllNodesInfo(hash);
			StatAllGameContexts(hash);

			if (hash.GetJsonType () == JsonType.None)
			{
				WebServerRespondWith.NotFound(context.Response);
			}
			else
			{
				WebServerResponse.Write(context.Response, hash);
			}
		}

		context.Response.Close ();
	}
	
	private void StatLobbyAddress(JsonData d)
	{
		if (m_LogLobbyAddress)
		{
			d ["lobby-address"] = new JsonData (Lobby.GetListeningLobbyAddress ());
		}
	}

	private void StatZoneAddress(JsonData d)
	{
		if (m_LogZoneAddress)
		{
			d ["zone-address"] = new JsonData (Lobby.ZoneAddress);
		}
	}

	private void StatTime(JsonData d)
	{
		if (m_LogTime)
		{
			d ["timestamp"] = new JsonData (DateTime.Now.ToString());
			d ["uptime-s"] = new JsonData (Time.time);
		}
	}

	private void StatRegistry(JsonData d)
	{
		if (m_LogRegistry)
		{
			d ["reg-nodes"] = new JsonData (Lobby.IdToNodeMap.Count);
			d ["reg-processes"] = new JsonData (Lobby.RemoteProcesses.Count);
			d ["reg-servers"] = new JsonData (Lobby.GameServers.Count);
			d ["reg-players"] = new JsonData (Lobby.Players.Count);
		}
	}

	private void StatServers(JsonData d)
	{
		if (m_LogServers)
		{
			d ["servers-prelaunch"] = new JsonData (Lobby.PrelaunchedServers.Count);
			// Reports 0 when there is no prelauncher.
			d ["servers-starting"] = new JsonData (Lobby.Prelauncher == null ? 0 : Lobby.Prelauncher.StartingCount);
		}
	}

	private void StatNodeInfo(string id, JsonData d)
	{
		if (m_LogNodeInfo)
		{
			// The dictionary indexer throws for an unknown id before any key is set, and the empty
			// catch then leaves d unchanged.
			try
			{
				NetworkNodeMachine node = Lobby.IdToNodeMap[id];
				
				d ["id"] = new JsonData(id);
				d ["running-proc"] = new JsonData (node.RunningProcesses.Count);
				d ["starting-proc"] = new JsonData (node.StartingProcesses.Count);
			}
			catch
			{}
		}
	}

	private void StatAllNodesInfo(JsonData d)
	{
		if (m_LogNodeInfo)
		{
			// Entries are keyed by position ("node0", "node1", and so on) in dictionary
			// enumeration order. The node's real id appears inside each entry.
			int i = 0;
			foreach (KeyValuePair<string, NetworkNodeMachine> kvp in Lobby.IdToNodeMap)
			{
				JsonData ni = new JsonData();
				StatNodeInfo(kvp.Key, ni);
				d ["node" + i++] = ni;
			}
		}
	}

	private void StatGameContext(int i, JsonData d)
	{
		if (m_LogGameContexts)
		{
			// GameTypes and GameTypeStatistics are matched by position, so index i must exist in
			// both lists or nothing is written.
			if (Lobby.GameTypes.Count > i && Lobby.GameTypeStatistics.Count > i)
			{
				GameTypeContext ctx = Lobby.GameTypes[i];
				GameTypeContext.Statistics s = Lobby.GameTypeStatistics[i];
				
				d ["name"] = new JsonData (ctx.DisplayName);
				d ["servers-run"] = new JsonData (s.RunningServers);
				d ["servers-ready"] = new JsonData (s.PreparedServers);
				d ["servers-prep"] = new JsonData (s.PreparingServers);
				d ["players-ready"] = new JsonData (s.ConnectedPlayers);
				d ["players-req"] = new JsonData (s.JoinRequests);
				d ["players-conn"] = new JsonData (s.ConnectingPlayers);
				d ["slots-free"] = new JsonData (s.FreeSlots);
				d ["slots-tot"] = new JsonData (s.TotalSlots);
			}
		}
	}

	private void StatAllGameContexts(JsonData d)
	{
		if (m_LogGameContexts)
		{
			// The loop runs over GameTypes only. A type that has no statistics entry still gets a
			// "game-context" key, but with an empty object.
			for (int i = 0; i < Lobby.GameTypes.Count; ++i)
			{
				JsonData cd = new JsonData();
				StatGameContext (i, cd);
				d ["game-context" + i] = cd;
			}
		}
	}

	// ##############################################################
	// Bogus methods required by REST protocol, but not requested here
	
	// Update entity with given id
	public void UpdateRes(string id, WebServerContext context)
	{
		// Every write-style verb gets the same method-not-allowed reply, which passes GET.
		WebServerRespondWith.MethodNotAllowed(WebServer.RequestMethods.GET, context.Response);
	}
	
	// Replace entity collection
	public void UpdateManyRes(WebServerContext context)
	{
		WebServerRespondWith.MethodNotAllowed(WebServer.RequestMethods.GET, context.Response);
	}
	
	// Write new entity and respond with uri
	public void CreateRes(WebServerContext context)
	{
		WebServerRespondWith.MethodNotAllowed(WebServer.RequestMethods.GET, context.Response);
	}
	
	// Delete entity with given id
	public void DeleteRes(string id, WebServerContext context)
	{
		WebServerRespondWith.MethodNotAllowed(WebServer.RequestMethods.GET, context.Response);
	}
	
	public void DeleteManyRes(WebServerContext context)
	{
		WebServerRespondWith.MethodNotAllowed(WebServer.RequestMethods.GET, context.Response);
	}
}
