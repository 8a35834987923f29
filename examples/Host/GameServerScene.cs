using UnityEngine;

public static partial class Scenes
{
	/// <summary>The gameserver scene.</summary>
	public static void GameServer(string[] args)
	{
		Debug.LogError("the gameserver scene is not built yet");
		Application.Quit();
	}
}
