/*
 * Compiles a route template such as "/users/{id}" into per-segment regex patterns and matches
 * preprocessed request paths against it. PreprocessPath splits a path into segments and appends
 * one extra slot for the file extension. Create turns each "{name}" segment into a capture pattern
 * and remembers its position. Match then compares segment by segment, collecting parameter values
 * and the extension. Two routes count as equal when their patterns are identical and their method
 * flags overlap.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text.RegularExpressions;

public class WebServerRoute
{
	/// <summary>
	/// Outcome of Match: PathParams is null when the route did not match, and isValid tests exactly
	/// that.
	/// </summary>
	public struct MatchResult
	{
		public Dictionary<string, string> m_PathParams;
		public string m_Extension;
		
		public MatchResult(Dictionary<string, string> pathParams, string extension)
		{
			m_PathParams = pathParams;
			m_Extension = extension;
		}
		
		public Dictionary<string, string> PathParams {
			get {
				return m_PathParams;
			}
			private set {
			}
		}
		
		public string Extension {
			get {
				return m_Extension;
			}
			private set {
			}
		}
		
		public bool isValid()
		{
			return m_PathParams != null;
		}
	}
	
	/// <summary>
	/// Pattern stored for each "{name}" segment; Match also compares against this string to
	/// recognise parameter slots.
	/// </summary>
	private static string PARAM_REGEX = "(.*)";

	private WebServer.RequestMethods m_ReqMethods;
	private List<string> m_PathParts;
	/// <summary>
	/// Maps an index in m_PathParts to the parameter name taken from inside the braces.
	/// </summary>
	private Dictionary<int, string> m_PathParams;
	private Action<WebServerContext> m_RouteHandler;
	private WebServer.RequestHandling m_RequestHandling;

	private WebServerRoute(List<string> pathParts, Dictionary<int, string> pathParams, WebServer.RequestMethods reqMethods, WebServer.RequestHandling reqHandling, Action<WebServerContext> routeHandler)
	{
		m_PathParts = pathParts;
		m_PathParams = pathParams;
		m_ReqMethods = reqMethods;
		m_RouteHandler = routeHandler;
		m_RequestHandling = reqHandling;
	}

	/// <summary>
	/// Drops the query string, splits on '/' ignoring empty segments, then adds one final slot. If
	/// the last real segment has a dot, the text from its first dot moves into that slot as an
	/// escaped literal; otherwise the slot gets an optional-extension pattern. Example:
	/// "/a/b.json?x=1" gives ["a","b","\.json"], and "/a/b" gives ["a","b","(\..+)?"].
	/// </summary>
	public static string[] PreprocessPath(string path)
	{
		int queryIndex = path.IndexOf('?');
		if (queryIndex > -1){
			path = path.Substring(0, path.IndexOf('?'));
		}
		string[] pathParts = path.Trim().Split(new char[1]{ '/' }, System.StringSplitOptions.RemoveEmptyEntries);
		Array.Resize (ref pathParts, pathParts.Length + 1);
		// An empty path leaves only the added slot, so the length check skips the dot test.
		if(pathParts.Length > 1 && pathParts[pathParts.Length - 2].Contains ("."))
		{
			string pathLastBits = pathParts[pathParts.Length - 2];
			int indexofdot = pathLastBits.IndexOf ('.');
			pathParts[pathParts.Length - 2] = pathLastBits.Substring (0,indexofdot);
			pathParts[pathParts.Length - 1] = @"\" +  pathLastBits.Substring (indexofdot);
		}
		else
		{
			pathParts[pathParts.Length - 1] = @"(\..+)?";
		}
		return pathParts;
	}
	
	/// <summary>
	/// Strips the leading backslash, so "\.json" gives ".json"; the optional pattern slot yields an
	/// empty string.
	/// </summary>
	public static string Extension(string[] pathParts)
	{
		if (pathParts.Length > 0 && pathParts[pathParts.Length - 1].StartsWith(@"\."))
		{
			return pathParts[pathParts.Length - 1].Substring(1);
		}
		return string.Empty;
	}

	/// <summary>
	/// Returns null when path or handler is null, or when a segment has only one of its braces,
	/// such as "{id". The extension slot is kept as an ordinary part, so a template with an
	/// extension only matches requests ending in that same extension.
	/// </summary>
	public static WebServerRoute Create(string path, WebServer.RequestMethods reqMethods, WebServer.RequestHandling requestHandling, Action<WebServerContext> routeHandler)
	{
		WebServerRoute route = null;
		
		if (path != null && routeHandler != null)
		{
			string[] pathParts = PreprocessPath(path);

			List<string> parts = new List<string>();
			Dictionary<int, string> pathParams = new Dictionary<int, string>();
			char[] trimSymbols = {'{', '}'};
			
			bool ok = true;
			foreach (string part in pathParts)
			{
				bool startsWithBracket = part.StartsWith("{");
				bool endsWithBracket = part.EndsWith("}");
				
				if (startsWithBracket && endsWithBracket)
				{
					// The key is the index within parts, which lines up with the request segment
					// index used in Match.
					pathParams.Add(parts.Count, part.Trim(trimSymbols));
					parts.Add(PARAM_REGEX);
				}
				else if (!startsWithBracket && !endsWithBracket)
				{
					parts.Add(part);
				}
				else
				{
					ok = false;
					break;
				}
			}
			if (ok){
				route = new WebServerRoute(parts, pathParams, reqMethods, requestHandling, routeHandler);
			}
			else
			{
				route = null;
			}
		}
		
		return route;
	}

	public Action<WebServerContext> Handler
	{
		get
		{
			return m_RouteHandler;
		}
		private set
		{
		}
	}

	public WebServer.RequestMethods ReqMethods
	{
		get
		{
			return m_ReqMethods;
		}
		private set
		{
		}
	}

	public WebServer.RequestHandling RequestHandling
	{
		get
		{
			return m_RequestHandling;
		}
		private set
		{
		}
	}
	
	/// <summary>
	/// Requires a method value declared in the enum that is contained in this route's flags, plus
	/// an equal segment count, extension slot included. If either check fails, both fields stay
	/// null; a segment mismatch gives null params and an empty extension.
	/// </summary>
	public MatchResult Match(string[] pathParts, WebServer.RequestMethods httpMethod)
	{
		Dictionary<string, string> pathParams = null;
		string extension = null;
		
		if (Enum.IsDefined(httpMethod.GetType(), httpMethod) && (m_ReqMethods & httpMethod) == httpMethod && pathParts.Length == m_PathParts.Count)
		{
			pathParams = new Dictionary<string, string>();

			for (int i = 0; i < pathParts.Length; i++)
			{
				// A path segment must match whole; the last slot holds the extension patterns.
				Regex regex = new Regex(i < pathParts.Length - 1 ? "^" + m_PathParts[i] + "$" : m_PathParts[i]);

				if (regex.IsMatch(pathParts[i]))
				{
					if (m_PathParts[i].Equals(PARAM_REGEX))
					{
						pathParams[m_PathParams[i]] = pathParts[i];
					}
				}
				else
				{
					pathParams = null;
					break;
				}
			}
			extension = pathParams != null ? Extension(pathParts) : string.Empty;
		}

		return new MatchResult(pathParams, extension);
	}

	public bool HasCommonRoute(WebServerRoute r)
	{
		// Needs identical patterns and at least one shared method flag; for example, a GET|PUT
		// route and a PUT route on "/a" are common.
		return r.m_PathParts.SequenceEqual(m_PathParts) && (r.m_ReqMethods & m_ReqMethods) != 0;
	}

	public override bool Equals(object obj)
	{
		WebServerRoute other = obj as WebServerRoute;
		if (other != null && other.m_PathParts != null)
		{
			return HasCommonRoute(other);
		}
		return false;
	}

	public override int GetHashCode()
	{
		return m_PathParts != null ? m_PathParts.GetHashCode() : 0;
	}
}
