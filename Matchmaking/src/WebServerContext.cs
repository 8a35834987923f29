using System.Collections.Generic;
using System.Net;

/// <summary>
/// One request as a route's handler sees it: the listener's response to answer on and the values
/// the route's {params} took from the path.
/// </summary>
public class WebServerContext
{
	private HttpListenerContext m_Context;
	private Dictionary<string, string> m_PathParams;

	// The extension and method are part of what matched; no handler reads them yet.
	public WebServerContext(HttpListenerContext context, Dictionary<string, string> pathParams, string extension, WebServer.RequestMethods method)
	{
		m_Context = context;
		m_PathParams = pathParams;
	}

	public HttpListenerResponse Response
	{
		get { return m_Context.Response; }
	}

	public Dictionary<string, string> PathParams
	{
		get { return m_PathParams; }
	}
}
