using System;
using System.Collections.Generic;
using System.Net;
using UnityEngine;

/// <summary>
/// Embedded HTTP(S) server. Routes are matched in registration order, with a per-method default
/// route as fallback.
/// </summary>
public class WebServer : MonoBehaviour
{
    #region Public Members

    public enum Scheme { HTTP, HTTPS };

    // Whether the server should use the http or https scheme
    public Scheme m_Scheme = Scheme.HTTPS;

    // Whether the server should start be restricted to localhost
    // (use this to avoid the firewall asking for access at start
    //  when it is not needed)
    public string m_Host = "localhost";

    // The port on the which the server should be listening for requests
    public int m_Port = 8080;

    // How many simultaneously requests to limit the server (synchronous handling)
    public int m_MaxActiveContexts = 1;

    /// <summary>
    /// Returning false makes the server answer Unauthorized instead of running the route.
    /// </summary>
    public delegate bool AuthenticateUser(WebServerContext context);

    #endregion


    #region Data Members

    // List of prefixes (URLs) on which server will listen for requests
    private string[] m_Prefixes = { string.Empty };
    private HttpListener m_HttpListener = new HttpListener();
    private List<WebServerRoute> m_Routes = new List<WebServerRoute>();

    private Dictionary<RequestMethods, WebServerRoute> m_DefaultRoutes = new Dictionary<RequestMethods, WebServerRoute>();

    private Queue<KeyValuePair<WebServerContext, Action<WebServerContext>>> m_SyncRequests
        = new Queue<KeyValuePair<WebServerContext, Action<WebServerContext>>>();

    /// <summary>
    /// State handed to the static callback. It holds the same listener, list, dictionary and queue
    /// references as the WebServer, not copies.
    /// </summary>
    private class WebServerData
    {
        public HttpListener m_HttpListener;
        public List<WebServerRoute> m_Routes;
        public Dictionary<RequestMethods, WebServerRoute> m_DefaultRoutes;
        public Queue<KeyValuePair<WebServerContext, Action<WebServerContext>>> m_SyncRequests;
        public AuthenticateUser m_AuthenticateUser;

        public WebServerData(HttpListener httpListener,
                                AuthenticateUser authenticateUser,
                                List<WebServerRoute> routes,
                                Dictionary<RequestMethods, WebServerRoute> defaultRoutes,
                                Queue<KeyValuePair<WebServerContext, Action<WebServerContext>>> syncRequests)
        {
            m_HttpListener = httpListener;
            m_Routes = routes;
            m_SyncRequests = syncRequests;
            m_DefaultRoutes = defaultRoutes;
            m_AuthenticateUser = authenticateUser;
        }
    };

    /// <summary>
    /// The default check accepts every request.
    /// </summary>
    private AuthenticateUser m_AuthenticateUser = AuthenticateUserDefaultImpl;

    #endregion

    public AuthenticateUser OnAuthenticateUser
    {
        private get { return m_AuthenticateUser; }
        set
        {
            // Ignored once listening. Each pending BeginGetContext captures the check in its
            // WebServerData, and listener threads read it without locking.
            if (m_HttpListener == null || m_HttpListener.IsListening == false)
            {
                m_AuthenticateUser = value;
            }
        }
    }

    public AuthenticationSchemes AuthenticationSchemes
    {
        set { m_HttpListener.AuthenticationSchemes = value; }
        get { return m_HttpListener.AuthenticationSchemes; }
    }

    public AuthenticationSchemeSelector AuthenticationSchemeSelector
    {
        private get
        {
            return m_HttpListener != null ? m_HttpListener.AuthenticationSchemeSelectorDelegate : null;
        }
        set
        {
            if (m_HttpListener != null)
                m_HttpListener.AuthenticationSchemeSelectorDelegate = value;
        }
    }

    /// <summary>
    /// Accepts everyone until OnAuthenticateUser is set before listening starts.
    /// </summary>
    private static bool AuthenticateUserDefaultImpl(WebServerContext context)
    {
        return true;
    }

    // Inits the HttpListener with the URL/URI (host+port) and the prefixes that
    //  should be listened for requests made on that URL.
    // This method does not incorporate any actual listening as this is done by the
    //  HttpListener class
    void Awake()
    {
        if (!HttpListener.IsSupported)
        {
            Debug.LogError("HttpListener NOT supported!");
            return;
        }

        // ToLower turns the Scheme names into "http" or "https".
        string uri = m_Scheme.ToString().ToLower() + "://" + m_Host + ":" + m_Port + "/";
        foreach (string prefix in m_Prefixes)
        {
            string uri_prefixed = uri + prefix + (prefix.Length > 0 ? "/" : string.Empty);
            try
            {
                m_HttpListener.Prefixes.Add(uri_prefixed);
            }
            catch (Exception e)
            {
                Debug.LogError("HttpListener failed to add prefix: " + uri_prefixed + " Reason: " + e.ToString());
            }
        }
    }

    // Starts the HttpListener so that it listens for requests
    // Adds also a query listening for the incomming requests
    void Start()
    {
        bool needSyncHandling = false;
        foreach (WebServerRoute route in m_Routes)
        {
            if (route.RequestHandling.Equals(RequestHandling.SYNC))
            {
                needSyncHandling = true;
                break;
            }
        }
        foreach (WebServerRoute route in m_DefaultRoutes.Values)
        {
            if (route.RequestHandling.Equals(RequestHandling.SYNC))
                needSyncHandling = true;
        }

        // Update only dequeues SYNC requests. Without SYNC routes or default routes, or without
        // listening slots, it stays disabled.
        if (needSyncHandling == false || m_MaxActiveContexts <= 0)
            enabled = false;

        if (m_HttpListener != null && m_MaxActiveContexts > 0)
        {
            m_HttpListener.Start();
            // Each call keeps one pending BeginGetContext, so this many requests can be in flight
            // at once.
            for (int i = 0; i < m_MaxActiveContexts; ++i)
            {
                BeginGetContext(this);
            }
        }
    }

    // HttpListener.BeginGetContext() is async, and because we don't want to spam it
    //  in Update(), this method is used to handle continuation if that functions.
    //  This is done to avoid spaming the BeginGetContext and still work in
    //  a similar pattern with Update()
    // CAVEATS:
    //  This method uses the callback mechanism to initiate a request to give time to
    //  the HttpListener class to collect reply from client.
    //  Without this the GetContext() might block for too long and the client might
    //  force a request time out
    private static void HttpListenerCallback(IAsyncResult result) {
        // Both BeginGetContext overloads pass a WebServerData as the async state.
        WebServerData serverData = (WebServerData)result.AsyncState;
        
        if (serverData != null && serverData.m_HttpListener != null)
        {
            HttpListener listener = serverData.m_HttpListener;

            // when this returns we have something to use
            HttpListenerContext context = listener.EndGetContext(result);

            bool rearmListener = true;
            if (context != null)
            {
                string[] path_parts = WebServerRoute.PreprocessPath(context.Request.RawUrl);
                HttpListenerRequest req = context.Request;
                RequestMethods req_method;
                try
                {
                    // Enum.Parse is case-sensitive and only knows GET, POST, PUT and DELETE, so
                    // any other verb (HEAD, OPTIONS, lowercase names) gets NotFound, and the slot
                    // goes straight back to listening.
                    req_method = (RequestMethods)Enum.Parse(typeof(RequestMethods), req.HttpMethod);
                }
                catch (ArgumentException)
                {
                    WebServerRespondWith.NotFound(context.Response, true);
                    BeginGetContext(serverData);
                    return;
                }
                
                WebServerRoute selectedRoute = null;

                Debug.Log("Res: " + req_method.ToString());
                Debug.Log("RawUrl: " + req.RawUrl);

                WebServerContext webContext = null;
                foreach (WebServerRoute route in serverData.m_Routes)
                {
                    WebServerRoute.MatchResult match = route.Match(path_parts, req_method);
                    if (match.isValid())
                    {
                        webContext = new WebServerContext(context, match.PathParams, match.Extension, req_method);
                        selectedRoute = route;
                        break;
                    }
                }

                if (selectedRoute == null) // could not find the request, fallback to default route
                {
                    // The indexer throws KeyNotFoundException when no default route exists for
                    // this method. That is treated as no route.
                    try
                    {
                        selectedRoute = serverData.m_DefaultRoutes[req_method];
                    }
                    catch
                    {
                        selectedRoute = null;
                    }

                    if (selectedRoute != null)
                    {
                        webContext = new WebServerContext(
                            context,
                            new Dictionary<string, string>(),
                            WebServerRoute.Extension(path_parts),
                            req_method);
                    }
                }

                // Authentication runs only when a route or default route matched. Unmatched
                // requests get NotFound without calling the check.
                if (webContext != null &&
                    serverData.m_AuthenticateUser(webContext) == false)
                {
                    WebServerRespondWith.Unauthorized(context.Response, true);
                }
                else if (selectedRoute == null) // could not find the request and no defautl route present
                {
                    WebServerRespondWith.NotFound(context.Response, true);
                }
                else if (selectedRoute.RequestHandling.Equals(RequestHandling.ASYNC))
                {
                    // ASYNC handlers run on the listener's thread pool thread. Unlike the SYNC
                    // path, nothing here closes the response afterwards.
                    selectedRoute.Handler.Invoke(webContext);
                }
                else
                {
                    // A SYNC request does not re-arm the listener here. Update calls
                    // BeginGetContext after the handler runs, so queued requests still count
                    // against m_MaxActiveContexts.
                    rearmListener = false;
                    KeyValuePair<WebServerContext, Action<WebServerContext>> toEnqueue
                        = new KeyValuePair<WebServerContext, Action<WebServerContext>>(
                            webContext, selectedRoute.Handler);
                    
                    // Listener threads enqueue and Update dequeues on the main thread, so both
                    // sides lock the queue itself.
                    lock (serverData.m_SyncRequests)
                    {
                        serverData.m_SyncRequests.Enqueue(toEnqueue);
                    }
                }
            }

            if (rearmListener)
            {
                BeginGetContext(serverData);
            }
        }

    }

    // This method is used to do the continuation to initiate the listening for a request
    private static void BeginGetContext(WebServer webServer)
    {
        if (webServer.m_HttpListener != null)
        {
            // Takes a fresh snapshot of the authentication check each time. It stays stable
            // because the setter refuses changes while listening.
            WebServerData serverData = new WebServerData(webServer.m_HttpListener,
                                                          webServer.m_AuthenticateUser,
                                                          webServer.m_Routes, webServer.m_DefaultRoutes,
                                                          webServer.m_SyncRequests);

            webServer.m_HttpListener.BeginGetContext(HttpListenerCallback, serverData);
        }
    }

    /// <summary>
    /// Reuses the existing state object when re-arming from the callback thread.
    /// </summary>
    private static void BeginGetContext(WebServerData serverData) {
        if (serverData.m_HttpListener != null) {
            serverData.m_HttpListener.BeginGetContext(HttpListenerCallback, serverData);
        }
    }

    // Update is called once per frame
    void Update()
    {
        KeyValuePair<WebServerContext, Action<WebServerContext>> item;
        // Drains the whole queue each frame, so every request queued so far is served in this
        // frame.
        do
        {
            lock (m_SyncRequests)
            {
                if (m_SyncRequests.Count > 0)
                {
                    item = m_SyncRequests.Dequeue();
                }
                else
                {
                    item = new KeyValuePair<WebServerContext, Action<WebServerContext>>(null, null);
                }
            }

            if (item.Key != null)
            {
                // serving these in the main thread...
                try
                {
                    item.Value(item.Key);
                }
                finally
                {
                    // The response is closed after the handler returns or throws, and then a new
                    // context is requested to restore the slot this request held.
                    item.Key.Response.Close();
                    BeginGetContext(this);
                }
            }
        } while (item.Key != null);
    }

    // Called before the scripts are destroyed
    // Close the HttpListener to free up resources and cease listening for requests
    void OnDestroy()
    {
        if (m_HttpListener != null)
        {
            m_HttpListener.Close();
        }
    }

    public bool AddRoute(string path, RequestMethods reqMethods,
                            RequestHandling handling,
                            Action<WebServerContext> routeHandler)
    {
        // Routes are only accepted before listening starts, because listener threads iterate
        // m_Routes without a lock.
        if (m_HttpListener == null || m_HttpListener.IsListening == false)
        {
            WebServerRoute route = WebServerRoute.Create(path, reqMethods, handling, routeHandler);
            if (route != null && m_Routes.Contains(route) == false)
            {
                // Re-enables Update, which Start may have disabled, so that queued SYNC requests
                // get served.
                if (handling.Equals(RequestHandling.SYNC))
                    enabled = true;

                m_Routes.Add(route);
                return true;
            }
        }

        return false;
    }

    public bool SetDefaultRoute(RequestMethods reqMethods, RequestHandling handling, Action<WebServerContext> routeHandler) {
        if (m_HttpListener == null || m_HttpListener.IsListening == false) {
            WebServerRoute route = WebServerRoute.Create(string.Empty, reqMethods, handling, routeHandler);
            if (route != null) {
                Array methods = Enum.GetValues(typeof(RequestMethods));
                foreach (RequestMethods method in methods) {
                    // reqMethods may combine flags. For GET|POST (3), 3 & POST(2) == 2, so the
                    // same route object is stored under both GET and POST.
                    if ((reqMethods & method) == method) {
                        m_DefaultRoutes[method] = route;
                    }
                }

                if (handling.Equals(RequestHandling.SYNC))
                    enabled = true;

                return true;
            }
        }

        return false;
    }

    #region Enums

    public enum RequestHandling {
        SYNC, // (default) Synchronous handling request
        ASYNC, // Asynchronous handling request
    }

    /// <summary>
    /// Values are single bits, so routes can be registered for several methods at once with |.
    /// </summary>
    public enum RequestMethods {
        GET = 1 << 0,
        POST = 1 << 1,
        PUT = 1 << 2,
        DELETE = 1 << 3,
    }

    #endregion
}
