/*
 * Receives request results per route as Hashtable or ArrayList, with begin and end notifications.
 */
using System.Collections;

public interface I_RequestResultOwner
{
	void OnRequestResultBegin();
	void OnRequestResult(string Route, Hashtable Data);
	void OnRequestResult(string Route, ArrayList Data);
	void OnRequestResultEnd();
}
