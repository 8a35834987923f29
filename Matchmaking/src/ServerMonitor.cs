/*
 * Shows a live health readout for the host machine. On Awake it records the machine name, adds a
 * CPU counter and a memory counter to the same GameObject and starts each with its own check
 * interval. OnGUI then draws the name and each counter's output inside one vertical layout.
 */
using UnityEngine;

[AddComponentMenu("Cloud services/ServerMonitor")]
public class ServerMonitor : MonoBehaviour
{
	/// <summary>
	/// Seconds between checks, editable in the Inspector and passed to each counter's Init.
	/// </summary>
	[SerializeField]	private float m_CPUDelayBetweenChecks = 0.1f;
	[SerializeField]	private float m_MemDelayBetweenChecks = 0.5f;

	private PerfCounter m_CPU = null;
	private PerfCounter m_Mem = null;
	private string m_MachineName = string.Empty;

	private void Awake()
	{
		m_MachineName = System.Environment.MachineName;
		Log("ServerMonitor have started. " +
			"Machine name is : '" + m_MachineName + "'");

		m_CPU = gameObject.AddComponent<PerfCounterCPU>();
		m_Mem = gameObject.AddComponent<PerfCounterMem>();

		InitCounter(m_CPU, "CPU Usage", m_CPUDelayBetweenChecks);
		InitCounter(m_Mem, "Available memory", m_MemDelayBetweenChecks);
	}

	private void InitCounter(PerfCounter counter, string name, float timeBetweenChecks)
	{
		if (null != counter)
		{
			counter.Init(name, timeBetweenChecks);
		}
		else
		{
			Log("Cannot initialise counter '" + name + "'");
		}
	}

	void OnGUI()
	{
		GUILayout.BeginVertical();
		GUILayout.Label("Machine name is '" + m_MachineName + "'");

		if (null != m_CPU)
		{
			m_CPU.GUIRender();
		}

		if (null != m_Mem)
		{
			m_Mem.GUIRender();
		}
		
		GUILayout.EndVertical();
	}

	private void Log(string str)
	{
		Debug.Log(str);
	}
}
