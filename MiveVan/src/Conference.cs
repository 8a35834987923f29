/// <summary>
/// A voice conference as the conference manager tracks it: the id the server gave it (1 is the
/// static proximity conference), the key that admits to it and the request id it was created with.
/// </summary>
public class Conference
{
	public Conference(uint id, uint requestID) : this(id, null, requestID)
	{
	}

	public Conference(uint id, ConferenceKey key, uint requestID)
	{
		ID = id;
		Key = key;
		RequestID = requestID;
	}

	public uint ID { get; private set; }

	public ConferenceKey Key { get; private set; }

	public uint RequestID { get; private set; }

	public override string ToString()
	{
		return "Conference " + ID + " (request " + RequestID + ")";
	}
}
