namespace MiveVan
{
	//Status code values used by the EIGC platform to notify Client.
	public enum StatusCode{
		/// <summary>
		/// Starts at 1, so a zero-initialised StatusCode names no member.
		/// </summary>
		VOICE_CLIENT_DOWN = 1,
		VOICE_CLIENT_UP = 2,
		CONFERENCE_SERVER_CONNECTED = 3,
		CONFERENCE_SERVER_DISCONNECTED = 4
	}
}
