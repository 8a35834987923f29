// Stand-in for the game's player bookkeeping on the server: PPIManager (the connected players'
// persistent infos, filled by Server) and PlayerSlotReservation (team slots reserved for join
// requests the lobby is sending).
using System.Collections.Generic;

public class PlayerPersistantInfo
{
	public uLink.NetworkPlayer Player;
	public int JoinRequestId;
}

public class PPIManager
{
	/// <summary>Set while a Server runs.</summary>
	public static PPIManager Instance;

	readonly List<PlayerPersistantInfo> m_PPIList = new List<PlayerPersistantInfo>();

	public List<PlayerPersistantInfo> GetPPIList()
	{
		return m_PPIList;
	}
}

public class PlayerSlotReservation
{
	public class Reservation
	{
		public int JoinRequestId;
		public E_Team Team;
		/// <summary>Time.time until which the slot is held.</summary>
		public float ValidUntil;
	}

	public readonly List<Reservation> Reservations = new List<Reservation>();

	/// <summary>Reserves a slot in the team for the join request, for validTime seconds.</summary>
	public void MakeNew(int joinRequestId, E_Team team, float validTime)
	{
		Reservations.Add(new Reservation { JoinRequestId = joinRequestId, Team = team, ValidUntil = UnityEngine.Time.time + validTime });
	}
}
