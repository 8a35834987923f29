using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Base PerfCounter class that only display information about process.
/// Process can start only if its GameObject is active.
/// </summary>
public abstract class PerfCounter : MonoBehaviour
{
	private string	m_Name				= null;
	/// <summary>
	/// Counts completed checks. It is raised after each OnCheck and shown by GUIRender.
	/// </summary>
	private long	m_CheckCounter		= 0;

	/// <summary>
	/// Does the initialisation of the counter. Called at the end of Init(),
	/// after the check coroutine has been started.
	/// </summary>
	protected abstract void OnInit();

	/// <summary>
	/// Called on every check.
	/// Called by CheckCoroutine once between two WaitForSeconds.
	/// </summary>
	protected abstract void OnCheck();

	/// <summary>
	/// Called in MonoBehaviour.OnGUI() after the display of the standard
	/// information for the counter.
	/// </summary>
	protected abstract void OnGUIRender();

	/// <summary>
	/// Initializes the counter with a name and do a first check.
	/// </summary>
	/// <param name='name'>
	/// Name of the counter to be displayed in OnGUI().
	/// </param>
	/// <param name='timeBetweenChecks'>
	/// Time between checks.
	/// This parameter will be used in the formula <c>WaitForSeconds(timeBetweenChecks)</c>.
	/// </param>
	public void Init(string name, float timeBetweenChecks)
	{
		m_Name = name;

		// StartCoroutine runs the coroutine up to its first yield, so the log and the first
		// OnCheck happen before OnInit.
		StartCoroutine(CheckCoroutine(timeBetweenChecks));
		
		OnInit();
	}

	/// <summary>
	/// Display the result of the process in a vertical layout. This method should be called within OnGUI()
	/// of a MonoBehaviour.
	/// </summary>
	public void GUIRender()
	{
		GUILayout.Label(m_Name + " checks : " + m_CheckCounter);
		OnGUIRender();
	}

	/// <summary>
	/// Check coroutine that will do a check every timeBetweenChecks seconds.
	/// </summary>
	/// <returns>
	/// <c>IEnumerator</c> object to use with StartCoroutine()
	/// </returns>
	/// <param name='timeBetweenChecks'>
	/// Time between checks.
	/// This parameter will be used in the formula <c>WaitForSeconds(timeBetweenChecks)</c>.
	/// </param>
	IEnumerator CheckCoroutine(float timeBetweenChecks)
	{
		Log("Counter '" + m_Name + "' have been initialised, " +
			"time between checks is " +
			timeBetweenChecks + " seconds.");
		
		// Runs until the GameObject is deactivated or this component is destroyed. Unity does not
		// restart it afterwards.
		while (true)
		{
			OnCheck();
			++m_CheckCounter;
			// A zero or negative time gives about one check per frame.
			yield return new WaitForSeconds(timeBetweenChecks);
		}
	}

	private void Log(string str)
	{
		Debug.Log(str);
	}
}
