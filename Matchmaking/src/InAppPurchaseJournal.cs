using UnityEngine;
using System.Collections.Generic;
using System;

//
// Represents a journal of on-going in-app purchases
// Each pending in-app purchase is stored using the method PlayerPrefs.SetString()
//
// To read the PlayerPrefs DB of you browser do the following
//   a) Install sqlitebrowser (www.sqlitebrowser.org)
//   b) Close your browser
//   c) Open the the PlayerPrefs DB using sqlitebrowser
//     File/Open Database/FILE:Preferences at APPDATA%/../LocalLow/Unity/WebPlayer/Preferences
//   d) Read the PlayerPrefs from the "Browser data:" text box
//   e) Close the DB in the sqlitebrowser
//
// (http://answers.unity3d.com/questions/16357/how-to-clear-the-contents-of-player-prefs.html
// explains how to view the PlayerPrefs as text in a Windows registry editor)
//
public class InAppPurchaseJournal
{

	// key for querying number of recs in the journal
	string m_NumRecsKey;
	// recs of pending in-app purchases
	List<string> m_JournalRecs = new List<string> ();
	// key used for in-app purchases
	string m_KeyPrefix = "inAppPurch#";

	/// <summary>
	/// Each record is stored under the prefix plus its index (0, 1, 2...), and the record count
	/// under the prefix plus "numPendingInAppPurchases".
	/// </summary>
	public InAppPurchaseJournal (string keyPrefix)
	{
		m_KeyPrefix = keyPrefix;
		m_NumRecsKey = m_KeyPrefix + "numPendingInAppPurchases";
	}

	public void Init ()
	{
		// Records are appended to the list without clearing it first. Empty stored strings are
		// logged and skipped, so the list can hold fewer records than the stored count.
		int numRecs = PlayerPrefs.GetInt (m_NumRecsKey, 0);
		for (int i = 0; i < numRecs; ++i) {
			string str = PlayerPrefs.GetString (m_KeyPrefix + i.ToString (), string.Empty);
			if (str.Length > 0)
				m_JournalRecs.Add (str);
			else
				Debug.LogError ("Error parsing pending in-app purchases journal");
		}
	}

	public int NumPendingPurchases ()
	{
		return m_JournalRecs.Count;
	}

	public bool DeletePendingPurchase (int idx)
	{
		// Clearing must run while the list still has its old length, because ClearJournal deletes
		// keys by the current Count. Otherwise the last index key would outlive the removal.
		bool ok = ClearJournal ();
		m_JournalRecs.RemoveAt (idx);
		ok &= SyncJournal ();
		return ok;
	}

	public bool AddPendingPurchase (string data)
	{
		bool ok = ClearJournal ();
		// Inserting at 0 shifts every index, which is why the whole journal is rewritten.
		m_JournalRecs.Insert (0, data);
		ok &= SyncJournal ();
		return ok;
	}
	
	public bool AddRecoverdPendingPurchase (string data)
	{
		bool ok = ClearJournal ();
		m_JournalRecs.Add (data);
		ok &= SyncJournal ();
		return ok;
	}

	public string GetPendingPurchaseInfo (int index)
	{
		return m_JournalRecs [index];
	}
	bool ClearJournal ()
	{
		bool ok = true;
		// ok turns false if any expected index key was missing.
		for (int i = 0; i < m_JournalRecs.Count; ++i) {
			string key =  m_KeyPrefix + i.ToString ();
			ok &= PlayerPrefs.HasKey (key);
			PlayerPrefs.DeleteKey (key);
		}

		PlayerPrefs.SetInt (m_NumRecsKey, 0);
		return ok;
	}

	bool SyncJournal ()
	{
		for (int i = 0; i < m_JournalRecs.Count; ++i)
			PlayerPrefs.SetString (m_KeyPrefix + i.ToString (), m_JournalRecs [i]);

		PlayerPrefs.SetInt (m_NumRecsKey, m_JournalRecs.Count);

		PlayerPrefs.Save ();

		// This always returns true, so callers' results only reflect ClearJournal.
		return true;
	}
}
