using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LitJson;
using UnityEngine;
using Xunit;

/// <summary>
/// The WebServer itself on a real HttpListener on loopback; requests come from HttpClient while the
/// test runs frames (SYNC handlers run in Update).
/// </summary>
public class WebServerTests
{
	internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

	internal static int FreePort()
	{
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	/// <summary>Sends a request and runs frames until it is answered (at most ~10 s).</summary>
	internal static HttpResponseMessage Send(string method, string url, bool frames = true)
	{
		HttpRequestMessage req = new HttpRequestMessage(new HttpMethod(method), url);
		Task<HttpResponseMessage> task = Http.SendAsync(req);
		for (int i = 0; i < 1000 && !task.Wait(10); i++)
			if (frames)
				Engine.Frame(0.02f);
		Assert.True(task.IsCompleted, method + " " + url + " got no answer");
		return task.Result;
	}

	internal static string Body(HttpResponseMessage res)
	{
		return res.Content.ReadAsStringAsync().Result;
	}

	// a WebServer on 127.0.0.1 (HTTP) as a host would set it before Awake; routes are added before Start
	static WebServer NewServer(out string url)
	{
		GameObject go = new GameObject("Web");
		go.SetActive(false);
		WebServer server = go.AddComponent<WebServer>();
		server.m_Scheme = WebServer.Scheme.HTTP;
		server.m_Host = "127.0.0.1";
		server.m_Port = FreePort();
		go.SetActive(true);
		url = "http://127.0.0.1:" + server.m_Port;
		return server;
	}

	static void Answer(WebServerContext context, string key, string value)
	{
		JsonData d = new JsonData();
		d[key] = value;
		WebServerResponse.Write(context.Response, d);
	}

	class Echo : WebServerSimpleController
	{
		public int Thread;
		public void ProcessRequest(WebServerContext context)
		{
			Thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
			Answer(context, "id", context.PathParams["id"]);
		}
	}

	[Fact]
	public void MapSimpleHandsRouteWithParamsToController()
	{
		Engine.Reset();
		string url;
		WebServer server = NewServer(out url);
		Echo echo = new Echo();
		Assert.True(WebServerRouteMapper.MapSimple("/items/{id}", WebServer.RequestMethods.GET, echo, server));
		Engine.Frame(0.02f); // Start: listening

		HttpResponseMessage res = Send("GET", url + "/items/42?x=1");

		Assert.Equal(HttpStatusCode.OK, res.StatusCode);
		Assert.Equal("42", (string)JsonMapper.ToObject(Body(res))["id"]);
		Assert.Equal(Thread.CurrentThread.ManagedThreadId, echo.Thread);
		Engine.Reset();
	}

	[Fact]
	public void Routing_ExtensionsUnknownPathsAndUnknownMethods()
	{
		Engine.Reset();
		string url;
		WebServer server = NewServer(out url);
		server.AddRoute("/files/{name}.txt", WebServer.RequestMethods.GET, WebServer.RequestHandling.SYNC, c => Answer(c, "name", c.PathParams["name"]));
		server.AddRoute("/any/{name}", WebServer.RequestMethods.GET | WebServer.RequestMethods.PUT, WebServer.RequestHandling.SYNC, c => Answer(c, "name", c.PathParams["name"]));
		// the same path for a method it already has is refused
		Assert.False(server.AddRoute("/any/{other}", WebServer.RequestMethods.PUT, WebServer.RequestHandling.SYNC, c => Answer(c, "other", "")));
		Engine.Frame(0.02f);

		// a route's extension must be the request's; a route without one takes any or none
		Assert.Equal("{\"name\":\"readme\"}", Body(Send("GET", url + "/files/readme.txt")));
		Assert.Equal(HttpStatusCode.NotFound, Send("GET", url + "/files/readme.xml").StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, Send("GET", url + "/files/readme").StatusCode);
		Assert.Equal("{\"name\":\"a\"}", Body(Send("PUT", url + "/any/a.json")));
		Assert.Equal("{\"name\":\"a\"}", Body(Send("GET", url + "/any/a")));

		// wrong path length, a method the route lacks, a method the server doesn't know
		Assert.Equal(HttpStatusCode.NotFound, Send("GET", url + "/any/a/b").StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, Send("POST", url + "/any/a").StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, Send("PATCH", url + "/any/a").StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, Send("HEAD", url + "/any/a").StatusCode);
		Engine.Reset();
	}

	[Fact]
	public void DefaultRoutePerMethodAndAuthentication()
	{
		Engine.Reset();
		string url;
		WebServer server = NewServer(out url);
		int checks = 0;
		bool allow = true;
		server.OnAuthenticateUser = c => { checks++; return allow; };
		server.AddRoute("/secret/{key}", WebServer.RequestMethods.GET, WebServer.RequestHandling.SYNC, c => Answer(c, "key", c.PathParams["key"]));
		server.SetDefaultRoute(WebServer.RequestMethods.POST | WebServer.RequestMethods.DELETE, WebServer.RequestHandling.SYNC, c => Answer(c, "default", "yes"));
		Engine.Frame(0.02f);


		Assert.Equal("{\"key\":\"k\"}", Body(Send("GET", url + "/secret/k")));
		// no route for GET and no default GET route: 404 without asking the check
		Assert.Equal(HttpStatusCode.NotFound, Send("GET", url + "/elsewhere").StatusCode);
		Assert.Equal(1, checks);
		// POST and DELETE fall back to the default route, which goes through the check too
		Assert.Equal("{\"default\":\"yes\"}", Body(Send("POST", url + "/elsewhere/x")));
		Assert.Equal(2, checks);
		allow = false;
		Assert.Equal(HttpStatusCode.Unauthorized, Send("DELETE", url + "/elsewhere").StatusCode);
		Assert.Equal(HttpStatusCode.Unauthorized, Send("GET", url + "/secret/k").StatusCode);
		Assert.Equal(4, checks);

		// a SYNC default route alone is served too
		WebServer only = NewServer(out url);
		only.SetDefaultRoute(WebServer.RequestMethods.GET, WebServer.RequestHandling.SYNC, c => Answer(c, "default", "only"));
		Engine.Frame(0.02f);
		Assert.Equal("{\"default\":\"only\"}", Body(Send("GET", url + "/x")));
		Engine.Reset();
	}

	[Fact]
	public void SyncWaitsForUpdateAsyncRunsOnListenerThread()
	{
		Engine.Reset();
		string url;
		WebServer server = NewServer(out url);
		int asyncThread = 0;
		server.AddRoute("/main", WebServer.RequestMethods.GET, WebServer.RequestHandling.SYNC, c => Answer(c, "thread", "" + Thread.CurrentThread.ManagedThreadId));
		server.AddRoute("/fails", WebServer.RequestMethods.GET, WebServer.RequestHandling.SYNC, c => { throw new InvalidOperationException("handler fails"); });
		server.AddRoute("/pool", WebServer.RequestMethods.GET, WebServer.RequestHandling.ASYNC, c => {
			asyncThread = Thread.CurrentThread.ManagedThreadId;
			Answer(c, "async", "yes");
			c.Response.Close();
		});
		Engine.Frame(0.02f); // Start: listening

		// without frames a SYNC request stays queued; the next Update answers it on the main thread
		Task<HttpResponseMessage> sync = Http.GetAsync(url + "/main");
		Assert.False(sync.Wait(500));
		for (Stopwatch clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 10000 && !sync.Wait(10); )
			Engine.Frame(0.02f);
		Assert.Equal("{\"thread\":\"" + Thread.CurrentThread.ManagedThreadId + "\"}", Body(sync.Result));
		// a SYNC handler that throws still ends its request and frees its slot (one slot here)
		Send("GET", url + "/fails");
		Assert.Equal("{\"thread\":\"" + Thread.CurrentThread.ManagedThreadId + "\"}", Body(Send("GET", url + "/main")));

		// an ASYNC request is answered with no frame run, on another thread
		HttpResponseMessage res = Send("GET", url + "/pool", frames: false);
		Assert.Equal("{\"async\":\"yes\"}", Body(res));
		Assert.NotEqual(0, asyncThread);
		Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, asyncThread);
		Engine.Reset();
	}
}
