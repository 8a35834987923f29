// Stand-in for Prime31's Facebook plugin for Android (FacebookAndroid, FacebookManager, Facebook,
// HTTPVerb, FacebookSessionDefaultAudience). It plays the device's Facebook app and the Graph API:
// a login opens a session with the asked read permissions, a reauthorization adds permissions to
// the open session, refusing what Facebook refuses (a publish permission in a read request and
// the reverse; nothing without a session). Answers come on the next frame, as the plugin's do:
// login and reauthorization through the FacebookManager events, a dialog through its dialog
// events, a graph request through its completion handler with what the request carried.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Prime31
{
	public enum HTTPVerb { GET, POST }
}

public enum FacebookSessionDefaultAudience { EVERYONE }

public static class FacebookManager
{
	public static event Action sessionOpenedEvent;
	public static event Action<string> loginFailedEvent;
	public static event Action reauthorizationSucceededEvent;
	public static event Action<string> reauthorizationFailedEvent;
	public static event Action<string> dialogCompletedWithUrlEvent;
	public static event Action<string> dialogFailedEvent;

	internal static void Login(string error)
	{
		Engine.Post(() =>
		{
			if (error != null && loginFailedEvent != null)
				loginFailedEvent(error);
			else if (error == null && sessionOpenedEvent != null)
				sessionOpenedEvent();
		});
	}

	internal static void Reauthorization(string error)
	{
		Engine.Post(() =>
		{
			if (error != null && reauthorizationFailedEvent != null)
				reauthorizationFailedEvent(error);
			else if (error == null && reauthorizationSucceededEvent != null)
				reauthorizationSucceededEvent();
		});
	}

	internal static void Dialog(string error, string url)
	{
		Engine.Post(() =>
		{
			if (error != null && dialogFailedEvent != null)
				dialogFailedEvent(error);
			else if (error == null && dialogCompletedWithUrlEvent != null)
				dialogCompletedWithUrlEvent(url);
		});
	}
}

public static class FacebookAndroid
{
	static bool s_Initialized;
	static List<string> s_Permissions; // the open session's permissions; null when no session

	public static void init()
	{
		s_Initialized = true;
	}

	public static void loginWithReadPermissions(string[] permissions)
	{
		string error = !s_Initialized ? "plugin not initialized" : Refused(permissions, true);
		if (error == null)
			s_Permissions = new List<string>(permissions);
		FacebookManager.Login(error);
	}

	public static void reauthorizeWithReadPermissions(string[] permissions)
	{
		Reauthorize(permissions, true);
	}

	public static void reauthorizeWithPublishPermissions(string[] permissions, FacebookSessionDefaultAudience defaultAudience)
	{
		Reauthorize(permissions, false);
	}

	public static void logout()
	{
		s_Permissions = null;
	}

	public static bool isSessionValid()
	{
		return s_Permissions != null;
	}

	/// <summary>The permissions granted to the open session (empty without one).</summary>
	public static List<object> getSessionPermissions()
	{
		return s_Permissions == null ? new List<object>() : s_Permissions.Cast<object>().ToList();
	}

	/// <summary>Completes with fbconnect://success?PARAMS, or fails without a session.</summary>
	public static void showDialog(string dialogType, Dictionary<string, string> options)
	{
		string query = options == null ? "" : string.Join("&", options.Select(o => o.Key + "=" + Uri.EscapeDataString(o.Value ?? "")));
		FacebookManager.Dialog(s_Permissions == null ? "no open session" : null, "fbconnect://success?dialog=" + dialogType + (query.Length > 0 ? "&" + query : ""));
	}

	static void Reauthorize(string[] permissions, bool read)
	{
		string error = s_Permissions == null ? "no open session" : Refused(permissions, read);
		if (error == null)
			s_Permissions = s_Permissions.Union(permissions).ToList();
		FacebookManager.Reauthorization(error);
	}

	// Facebook's rule: publish_*, manage_* and a few named ones are publish permissions.
	static string Refused(string[] permissions, bool read)
	{
		foreach (string p in permissions)
		{
			bool publish = p.StartsWith("publish") || p.StartsWith("manage") || p == "ads_management" || p == "create_event" || p == "rsvp_event";
			if (publish == read)
				return "Cannot pass a " + (read ? "publish" : "read") + " permission (" + p + ") to a request for " + (read ? "read" : "publish") + " authorization";
		}
		return null;
	}
}

public class Facebook
{
	static readonly Facebook s_Instance = new Facebook();
	int m_LastId;

	public static Facebook instance { get { return s_Instance; } }

	/// <summary>
	/// Answers on the next frame: without a session an error; else a result holding the request's
	/// parameters, its "path" and "method", and for a POST the "id" of the new object.
	/// </summary>
	public void graphRequest(string graphPath, Prime31.HTTPVerb httpMethod, Dictionary<string, object> parameters, Action<string, object> completionHandler)
	{
		string error = FacebookAndroid.isSessionValid() ? null : "An active access token must be used to query information about the current user.";
		Dictionary<string, object> result = parameters == null ? new Dictionary<string, object>() : new Dictionary<string, object>(parameters);
		result["path"] = graphPath;
		result["method"] = httpMethod.ToString();
		if (error == null && httpMethod == Prime31.HTTPVerb.POST)
			result["id"] = (++m_LastId).ToString();
		Engine.Post(() =>
		{
			if (completionHandler != null)
				completionHandler(error, error == null ? result : null);
		});
	}
}
