using System;
using System.Collections.Generic;
using System.Net;

/// <summary>
/// Error answers without a body. Only the closing ones end the response; the others leave that to
/// the caller (the SYNC path closes after its handler).
/// </summary>
public static class WebServerRespondWith
{
	public static void NotFound(HttpListenerResponse response, bool close = false)
	{
		Status(response, HttpStatusCode.NotFound, close);
	}

	public static void Unauthorized(HttpListenerResponse response, bool close)
	{
		Status(response, HttpStatusCode.Unauthorized, close);
	}

	/// <summary>
	/// Names the allowed methods in the Allow header, e.g. "GET" or "GET, POST".
	/// </summary>
	public static void MethodNotAllowed(WebServer.RequestMethods allowed, HttpListenerResponse response)
	{
		List<string> names = new List<string>();
		foreach (WebServer.RequestMethods method in Enum.GetValues(typeof(WebServer.RequestMethods)))
		{
			if ((allowed & method) == method)
				names.Add(method.ToString());
		}
		response.AddHeader("Allow", string.Join(", ", names.ToArray()));
		Status(response, HttpStatusCode.MethodNotAllowed, false);
	}

	private static void Status(HttpListenerResponse response, HttpStatusCode code, bool close)
	{
		try
		{
			response.StatusCode = (int)code;
		}
		catch (ObjectDisposedException)
		{
			return; // the listener answered already, e.g. 411 for a POST or PUT without a body
		}
		if (close)
			response.Close();
	}
}
