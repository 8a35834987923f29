using UnityEngine;

public static partial class Scenes
{
	/// <summary>The lobby scene.</summary>
	public static void Lobby(string[] args)
	{
		Debug.LogError("the lobby scene is not built yet");
		Application.Quit();
	}
}
