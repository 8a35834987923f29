// Stand-in for the game's AgentHuman (a player character): only where its eyes are.
using UnityEngine;

public class AgentHuman : MonoBehaviour
{
	/// <summary>Height of the eyes above the character's position.</summary>
	public float EyeHeight = 1.7f;

	public Vector3 EyePosition
	{
		get { return transform.position + Vector3.up * EyeHeight; }
	}
}
