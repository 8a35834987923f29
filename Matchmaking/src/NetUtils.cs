/// <summary>
/// Network defaults shared by the lobby and the game server: the lobby's address on this machine
/// and its default matchmaking port.
/// </summary>
public static class NetUtils
{
	public static string LocalIP = "127.0.0.1";
	public static int DefaulMatchmakingServerPort = 7200;
}
