using UnityEngine;

/// <summary>
/// Monitoring information about memory size and usage.
/// All informations are displayed on the screen in OnGUI().
/// </summary>
public class PerfCounterMem : PerfCounter
{
	/// <summary>
	/// -1 is shown until a check stores a reading.
	/// </summary>
	private float m_Value = -1;

	/// <summary>
	/// See parent class documentation.
	/// </summary>
	protected override void OnInit()
	{
	}
	/// <summary>
	/// See parent class documentation.
	/// </summary>
	protected override void OnCheck()
	{
		// Memory still available on the machine (MemAvailable, kB), in MB.
		m_Value = long.Parse(System.Text.RegularExpressions.Regex.Match(System.IO.File.ReadAllText("/proc/meminfo"), @"MemAvailable:\s+(\d+)").Groups[1].Value) / 1024f;
	}
	/// <summary>
	/// See parent class documentation.
	/// </summary>
	protected override void OnGUIRender()
	{
		// Drawn under the base label, inside ServerMonitor's vertical group.
		GUILayout.Label(m_Value.ToString());
	}
}
