using UnityEngine;

/// <summary>
/// Log lines of the voice-chat code, tagged "EIGC" and sent to the engine's log.
/// </summary>
public static class EigcLog
{
	public static void Info(string message)
	{
		Debug.Log("EIGC: " + message);
	}

	public static void Warning(string message)
	{
		Debug.LogWarning("EIGC: " + message);
	}

	public static void Error(string message)
	{
		Debug.LogError("EIGC: " + message);
	}
}
