using System;
using System.Collections.Generic;

/// <summary>
/// Hands out ids from startID to endID (both included), lowest free first; deallocated ids can
/// be handed out again.
/// </summary>
public class IDAllocator
{
	readonly uint startID;
	readonly uint endID;
	uint nextID;
	readonly SortedSet<uint> freed = new SortedSet<uint>();
	readonly HashSet<uint> allocated = new HashSet<uint>();

	public IDAllocator(uint startID, uint endID)
	{
		this.startID = startID;
		this.endID = endID;
		nextID = startID;
	}

	public uint AllocateID()
	{
		uint id;
		if (freed.Count > 0)
		{
			id = freed.Min;
			freed.Remove(id);
		}
		else if (nextID <= endID && nextID >= startID)
		{
			id = nextID++;
		}
		else
		{
			throw new InvalidOperationException("No free id left in " + startID + ".." + endID);
		}
		allocated.Add(id);
		return id;
	}

	/// <summary>
	/// Gives an allocated id back; an id that is not allocated is ignored.
	/// </summary>
	public void DeallocateID(uint id)
	{
		if (allocated.Remove(id))
		{
			freed.Add(id);
		}
	}
}
