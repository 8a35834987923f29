using UnityEngine;

/// <summary>
/// Monitoring information about the CPU usage.
/// All informations are displayed on the screen in OnGUI().
/// </summary>
public class PerfCounterCPU : PerfCounter
{
	/// <summary>
	/// -1 is shown until a check stores a reading.
	/// </summary>
	private float m_Value = -1;
	private double m_LastCPUSeconds, m_LastSeconds;
	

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
		// Percent of all cores used by this process since the previous check (the first: since start).
		System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
		double cpu = process.TotalProcessorTime.TotalSeconds, now = (System.DateTime.Now - process.StartTime).TotalSeconds;
		m_Value = (float)(100 * (cpu - m_LastCPUSeconds) / (now - m_LastSeconds) / System.Environment.ProcessorCount);
		m_LastCPUSeconds = cpu; m_LastSeconds = now;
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
