/// <summary>
/// A failed conference request: which conference, its request id and key, and the engine's code.
/// </summary>
public class ConferenceError
{
	public ConferenceError(uint id, uint requestID, ConferenceKey key, MiveVan.ResponseCode errorCode)
	{
		ID = id;
		RequestID = requestID;
		Key = key;
		ErrorCode = errorCode;
	}

	public uint ID { get; private set; }

	public uint RequestID { get; private set; }

	public ConferenceKey Key { get; private set; }

	public MiveVan.ResponseCode ErrorCode { get; private set; }

	public override string ToString()
	{
		return "Conference " + ID + " (request " + RequestID + "): " + ErrorCode;
	}
}
