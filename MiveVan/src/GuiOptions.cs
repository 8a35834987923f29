using UnityEngine;

/// <summary>
/// The player's options (voice chat part), kept in PlayerPrefs under "GuiOptions.<name>".
/// Voice chat starts switched off and unmuted, with both volumes at the middle of their sliders.
/// </summary>
public static class GuiOptions
{
	public static bool eigcEnable
	{
		get { return PlayerPrefs.GetInt("GuiOptions.eigcEnable", 0) != 0; }
		set { PlayerPrefs.SetInt("GuiOptions.eigcEnable", value ? 1 : 0); }
	}

	public static bool eigcMicrophoneMute
	{
		get { return PlayerPrefs.GetInt("GuiOptions.eigcMicrophoneMute", 0) != 0; }
		set { PlayerPrefs.SetInt("GuiOptions.eigcMicrophoneMute", value ? 1 : 0); }
	}

	/// <summary>Input volume slider, 0..1.</summary>
	public static float eigcInputVolume
	{
		get { return PlayerPrefs.GetFloat("GuiOptions.eigcInputVolume", 0.5f); }
		set { PlayerPrefs.SetFloat("GuiOptions.eigcInputVolume", value); }
	}

	/// <summary>Output volume slider, 0..1.</summary>
	public static float eigcOutputVolume
	{
		get { return PlayerPrefs.GetFloat("GuiOptions.eigcOutputVolume", 0.5f); }
		set { PlayerPrefs.SetFloat("GuiOptions.eigcOutputVolume", value); }
	}
}
