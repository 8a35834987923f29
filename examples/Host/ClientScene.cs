using UnityEngine;

public static partial class Scenes
{
	/// <summary>The client scene.</summary>
	public static void Client(string[] args)
	{
		Debug.LogError("the client scene is not built yet");
		Application.Quit();
	}
}
