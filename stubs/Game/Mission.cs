// Stand-in for the game's mission (the loaded level's game zone) and zone-control flags.
using System.Collections.Generic;

public class Mission
{
	/// <summary>The mission of the loaded level, set by Server when a level loads.</summary>
	public static Mission Instance;
	public GameZone GameZone;
}

public class GameZone {}

public class GameZoneZoneControl : GameZone
{
	public List<ZoneControlFlag> Zones = new List<ZoneControlFlag>();

	public GameZoneZoneControl(int zoneCount)
	{
		for (int i = 0; i < zoneCount; i++)
			Zones.Add(new ZoneControlFlag());
	}
}

/// <summary>A zone: the team owning its flag and how far that team controls it (0 to 1).</summary>
public class ZoneControlFlag
{
	public E_Team FlagOwner = E_Team.None;
	public float Control;

	public bool IsFullyControlledBy(E_Team team)
	{
		return FlagOwner == team && Control >= 1;
	}
}
