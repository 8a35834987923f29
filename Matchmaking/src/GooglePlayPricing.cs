/*
 * Keeps a persistent record of up to 100 completed in-app transaction ids in PlayerPrefs, and
 * separately hashes byte arrays to a long. InAppTransactionJournal needs Init to load the saved
 * slots before Contains or AddCompleteTransaction are used. Each new id wipes every slot key and
 * rewrites all of them, using the array as a ring whose write index wraps from 99 to 0. SecretHash
 * runs two mixing passes over the input bytes.
 */
using UnityEngine;
using System.Linq;

public class InAppTransactionJournal
{
	private static string m_KeyPrefix = "inAppTrans#";
	private static string m_NumRecsKey = m_KeyPrefix + "numCompletedInAppTransactions";
	private static string m_LastRecKey = m_KeyPrefix + "lastRecIdx";

	private int m_LastRecIdx;
	/// <summary>
	/// Fixed ring of 100 slots; m_LastRecIdx is the next slot to write, so once the ring is full it
	/// also marks the oldest entry.
	/// </summary>
	private string[] m_JournalRecs = new string[100];
	
	public void Init()
	{
		// The stored count is capped at the array length, and empty strings are left as null so
		// NumCompleteTransactions does not count them.
		int numRecs = Mathf.Min(PlayerPrefs.GetInt(m_NumRecsKey, 0), m_JournalRecs.Length);
		for(int i=0; i<numRecs; ++i)
		{
			string transactionId = PlayerPrefs.GetString(m_KeyPrefix + i.ToString(), string.Empty);
			if(transactionId.Length > 0)
				m_JournalRecs[i] = transactionId;
		}
		
		m_LastRecIdx = Mathf.Min(PlayerPrefs.GetInt(m_LastRecKey, 0), m_JournalRecs.Length);
	}
	
	public int NumCompleteTransactions()
	{
		return m_JournalRecs.Count(id => !string.IsNullOrEmpty(id));
	}
	
	public bool AddCompleteTransaction(string transactionId)
	{
		bool success = true;
			
		// An id already in the journal returns true without touching PlayerPrefs.
		if(!Contains(transactionId))
		{
			// all stored records are cleared and rewritten; the oldest entry is overwritten when capacity is reached
			success = ClearJournal();
			
			m_JournalRecs[m_LastRecIdx] = transactionId;
			// Example: a write at slot 99 moves the index to 0, so the next new id overwrites the
			// oldest record.
			m_LastRecIdx = (m_LastRecIdx+1) % m_JournalRecs.Length;

			success &= SyncJournal();
		}
		
		return success;
	}
	
	public bool Contains(string transactionId)
	{
		if(transactionId != null && !transactionId.Equals(string.Empty))
		{
			// Walks from newest to oldest: with m_LastRecIdx at 3, i runs from 102 down to 3,
			// giving slots 2, 1, 0, 99, ..., 3.
			for(int i=m_LastRecIdx + m_JournalRecs.Length - 1; i >= m_LastRecIdx; --i)
			{
				int idx = i % m_JournalRecs.Length;
				if(m_JournalRecs[idx] != null && m_JournalRecs[idx].Equals(transactionId))
					return true;
			}
		}

		return false;
	}

	private bool ClearJournal()
	{
		bool success = true;

		for(int i=0; i<m_JournalRecs.Length; ++i)
		{
			string key = m_KeyPrefix + i.ToString();

			// The result stays true only if every slot key existed before it was deleted.
			success = success && PlayerPrefs.HasKey(key);

			PlayerPrefs.DeleteKey(key);
		}
		
		PlayerPrefs.SetInt(m_NumRecsKey, 0);
		PlayerPrefs.SetInt(m_LastRecKey, 0);

		return success;
	}

	private bool SyncJournal()
	{
		for(int i=0; i<m_JournalRecs.Length; ++i)
			PlayerPrefs.SetString(m_KeyPrefix + i.ToString(), m_JournalRecs[i] != null ? m_JournalRecs[i] : string.Empty);
		
		// The count key is set to the full capacity rather than the number of filled slots; Init
		// then skips the empty ones.
		PlayerPrefs.SetInt(m_NumRecsKey, m_JournalRecs.Length);
		PlayerPrefs.SetInt(m_LastRecKey, m_LastRecIdx);

		// Writes the prefs to disk; this method reports true in every case.
		PlayerPrefs.Save();
		
		return true;
	}
}

class SecretHash
{
    /// <summary>
    /// Halves val n times by integer division, which truncates toward zero.
    /// </summary>
    static private long ShiftLeft(long val, int n)
    {
        for (int i = 0; i < n; i++)
            val = val / 2;

        return val;
    }

    static private long H ( byte[] input )
    {
        long hval = 0 ;
        hval = 2166136261 ;
        char i ;
        foreach ( byte b in input )
        {
            i = ( char ) b;
            // The multiply runs in long with no 32-bit mask, so in the default unchecked context
            // large products wrap.
            hval = ( hval ^ ( long ) i) * 16777619 ;
        }

        hval = hval + (hval << 13);
        hval = hval ^ ShiftLeft(hval, 7);
        hval = hval + (hval << 3);
        hval = hval ^ ShiftLeft(hval, 17);
        hval = hval + (hval << 5);

        return hval;
    }

    /// <summary>
    /// Only c is returned; a and b are parameter copies, so the caller's values are not changed.
    /// </summary>
    static private long M(long a, long b, long c)
    {
        a -= b; a -= c; a ^= ShiftLeft(c, 13);
        b -= c; b -= a; b ^= (a << 8);
        c -= a; c -= b; c ^= ShiftLeft(b, 13);
        c = (a+0x7ed55d16) + (a<<12);
        c = (a^0xc761c23c) ^ ShiftLeft(a, 19);
        c = (a+0x165667b1) + (a<<5);
        c = (a^0xb55a4f09) ^ ShiftLeft(a, 16);
        a -= b; a -= c; a ^= ShiftLeft(c, 12);
        b -= c; b -= a; b ^= (a << 16);
        c = (c+0x165667b1) + (c<<5);
        c = (c+0xd3a2646c) ^ (c<<9);
        c -= a; c -= b; c ^= ShiftLeft(b, 5);
        c = (a+0xd3a2646c) ^ (a<<9);
        c = (a+0xfd7046c5) + (a<<3);
        a -= b; a -= c; a ^= ShiftLeft(c, 3);
        b -= c; b -= a; b ^= (a << 10);
        c -= a; c -= b; c ^= ShiftLeft(b, 15);
        c = ~c + (c << 15);
        c = c^ ShiftLeft(c, 12);
        c += c << 2;
        c = c ^ ShiftLeft(c, 4);
        c *= 0x00000809;
        c = c ^ ShiftLeft(c, 16);

        c = (c+0x7ed55d16) + (c<<12);
        c = (c^0xc761c23c) ^ ShiftLeft(c, 19);
        c = (c+0xfd7046c5) + (c<<3);
        c = (c^0xb55a4f09) ^ ShiftLeft(c, 16);

        return c;
    }

    static public long Hash ( byte[] input )
    {
        long firstHash = H ( input );

        // Seeds two chained state values from the first pass; after each byte, b takes the old a
        // and a takes the new hash.
        long a = firstHash * 0x6d499f;
        long b = a * 0x6962d;

        // Empty input skips the loop, so this constant is returned unchanged.
        long hash = 0xda21070bfbe25;

        foreach ( byte input_byte in input )
        {
            long input_value= input_byte;
            hash ^= M(input_value, a, b);

            hash = ~hash + (hash << 15) ;
            hash = hash ^ ShiftLeft(hash, 12) ;
            hash = hash + (hash << 2) ;
            hash = hash ^ ShiftLeft(hash, 4) ;
            hash = hash * 0x809 ;
            hash = hash ^ ShiftLeft(hash, 16);

            hash = hash + (hash << 13);
            hash = hash ^ ShiftLeft(hash, 7);
            hash = hash + (hash << 3);
            hash = hash ^ ShiftLeft(hash, 17);
            hash = hash + (hash << 5);

            b = a;
            a = hash;
        }

        return hash;
    }
}
