/*
 * Turns an object into indented text in Unity's console through Debug.Log, expanding ArrayList,
 * Hashtable and other IList values recursively. Log writes a header line for a top-level container
 * into one shared StringBuilder. The private ToString overloads then walk the elements and recurse
 * into nested containers with a deeper prefix. After each element the buffer is printed once it
 * passes a third of its capacity, and a forced flush at the end prints the rest, so a large
 * structure can appear as several console entries.
 */
using System;
using System.Text;
using System.Collections;
using UnityEngine;

//! Class used to write data into console output. Generic container types are supported.
public static class DataLogger
{
    //! Single level indent.
    private static readonly string Indent = "    ";

    //! String builder used to construct output text.
    //! Since I'm a String.Concat lover this class doesn't get any crazy.
    private static StringBuilder m_StringBuilder = new StringBuilder(1024);



    public static void Log(object Data)
    {
        Log(Data, string.Empty);
    }

    public static void Log(object Data, string Prefix)
    {
        Debug.Log("\n");

        // Header of this shit.
        if (Data is ArrayList)
        {
            Log(Prefix, Data as ArrayList);
        }
        else if (Data is Hashtable)
        {
            Log(Prefix, Data as Hashtable);
        }
        else if (Data is IList)
        {
            Log(Prefix, Data as IList);
        }
        else
        {
            // A plain value goes straight to the console and leaves the buffer empty, so the
            // forced flush below then logs an empty string.
            Debug.Log(Prefix + Data.ToString());
        }

        Flush(true);

        Debug.Log("\n");
    }

    static void Log(string Prefix, ArrayList Data)
    {
        // The header reports the element count, and children get one extra space: with prefix ""
        // the items read " - 0 ... x".
        m_StringBuilder.AppendFormat(Prefix + "array-list [{0}] \n", Data.Count);
        ToString(Data, Prefix + " ");
    }

    static void Log(string Prefix, Hashtable Data)
    {
        m_StringBuilder.AppendFormat(Prefix + "hash-table [{0}] \n", Data.Count);
        ToString(Data, Prefix + " ");
    }

    static void Log(string Prefix, IList Data)
    {
        m_StringBuilder.AppendFormat(Prefix + "list-iface [{0}] \n", Data.Count);
        ToString(Data, Prefix + " ");
    }

    /// <summary>
    /// Key is a running index because foreach over an IList gives none. After each element Flush
    /// prints only past the threshold, so small lists collect into one entry.
    /// </summary>
    private static void ToString(IList Data, string Prefix)
    {
        int Key = 0;
        string NewPrefix = Prefix + Indent;

        foreach (object Value in Data)
        {
            // Check type.
            if (Value is ArrayList)
            {
                ArrayList ArrayListValue = Value as ArrayList;
                m_StringBuilder.AppendFormat(Prefix + "- {0} ... array-list [{1}] \n", Key, ArrayListValue.Count);
                ToString(ArrayListValue, NewPrefix);
            }
            else if (Value is Hashtable)
            {
                Hashtable HashtableValue = Value as Hashtable;
                m_StringBuilder.AppendFormat(Prefix + "- {0} ... hash-table [{1}] \n", Key, HashtableValue.Count);
                ToString(HashtableValue, NewPrefix);
            }
            else if (Value is IList)
            {
                IList IListValue = Value as IList;
                m_StringBuilder.AppendFormat(Prefix + "- {0} ... list-iface [{1}] \n", Key, IListValue.Count);
                ToString(IListValue, NewPrefix);
            }
            else
            {
                m_StringBuilder.AppendFormat(Prefix + "- {0} ... {1} \n", Key, Value);
            }

            // Flush as often as needed.
            Flush();

            // Increment.
            ++Key;
        }
    }

    /// <summary>
    /// Walks key/value pairs the same way; the key labels each line, and plain values use " : "
    /// instead of " ... ".
    /// </summary>
    private static void ToString(Hashtable Data, string Prefix)
    {
        string NewPrefix = Prefix + Indent;

        foreach (DictionaryEntry Entry in Data)
        {
            // Check type.
            if (Entry.Value is Hashtable)
            {
                Hashtable HashtableValue = Entry.Value as Hashtable;
                m_StringBuilder.AppendFormat(Prefix + "- {0} ... hash-table [{1}] \n", Entry.Key, HashtableValue.Count);
                ToString(HashtableValue, NewPrefix);
            }
            else if (Entry.Value is ArrayList)
            {
                ArrayList ArrayListValue = Entry.Value as ArrayList;
                m_StringBuilder.AppendFormat(Prefix + "- {0} ... array-list [{1}] \n", Entry.Key, ArrayListValue.Count);
                ToString(ArrayListValue, NewPrefix);
            }
            else if (Entry.Value is IList)
            {
                IList IListValue = Entry.Value as IList;
                m_StringBuilder.AppendFormat(Prefix + "- {0} ... list-iface [{1}] \n", Entry.Key, IListValue.Count);
                ToString(IListValue, NewPrefix);
            }
            else
            {
                m_StringBuilder.AppendFormat(Prefix + "- {0} : {1} \n", Entry.Key, Entry.Value);
            }

            // Flush as often as needed.
            Flush();
        }
    }

    private static void Flush(bool Forced = false)
    {
        // With capacity 1024, text prints once Length exceeds 341; if appends grow the builder,
        // the threshold grows with it.
        if (Forced || m_StringBuilder.Length > (m_StringBuilder.Capacity / 3))
        {
            Debug.Log(m_StringBuilder.ToString());
            m_StringBuilder.Length = 0;
        }
    }
}
