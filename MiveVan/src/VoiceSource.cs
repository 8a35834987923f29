using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A speaker in the voice chat, on a player's GameObject. The owner source is the local player
/// (the listener); the others are heard from their positions. The conference manager reads
/// Position, Direction and Gain each frame and writes back SoundLevel.
/// </summary>
public class VoiceSource : MonoBehaviour
{
	public bool IsOwner;
	public float Gain = 1.0f;

	/// <summary>Every voice source in the scene, so voice chat can add them when it starts.</summary>
	public static readonly List<VoiceSource> All = new List<VoiceSource>();

	uint id;

	public uint ID
	{
		get { return id; }
		set { id = value; HasID = true; }
	}

	public bool HasID { get; private set; }

	public Vector3 Position { get; private set; }

	public Vector3 Direction { get; private set; }

	public int SoundLevel { get; set; }

	void Awake()
	{
		All.Add(this);
		UpdateParameters();
	}

	void OnDestroy()
	{
		All.Remove(this);
		VoiceChatManager voiceChat = VoiceChatManager.Instance;
		if (voiceChat != null && voiceChat.Conference != null)
		{
			voiceChat.Conference.RemoveVoiceSource(this);
		}
	}

	/// <summary>Position and facing from the transform (facing from its turn about the y axis).</summary>
	public void UpdateParameters()
	{
		Position = transform.position;
		double yaw = transform.localEulerAngles.y * Math.PI / 180.0;
		Direction = new Vector3((float)Math.Sin(yaw), 0, (float)Math.Cos(yaw));
	}

	public override string ToString()
	{
		return (HasID ? "#" + ID : "#-") + (IsOwner ? " (owner)" : "") + " at " + Position;
	}
}
