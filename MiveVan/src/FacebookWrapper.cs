/*
 * Wraps a native Facebook plugin behind static calls backed by one persistent Unity component.
 * Init creates that component on a new GameObject and subscribes the plugin's session events, and
 * Done undoes both. LogIn and the reauthorization calls store callbacks in static multicast events
 * and start the native request. The event handlers later invoke every stored callback with an
 * error string, null on success, and clear the queue. Posting, dialogs and Graph API requests are
 * forwarded only after Init; before it they do nothing.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class FacebookWrapper : MonoBehaviour
{
    /// <summary>
    /// Longer posts are cut: a 500-character message is sent as its first 420 characters.
    /// </summary>
    private const int MsgLengthLimit = 420;

    /// <summary>
    /// Set only by the first Init; later Init calls leave it unchanged.
    /// </summary>
    public static string AppID { get; private set; }

    private static FacebookWrapper m_Instance = null;
    private static GameObject m_InstanceOwner = null;

    /// <summary>
    /// A null event means no request is outstanding, which LogIn and the reauthorization calls test
    /// before starting a native request.
    /// </summary>
    private static event System.Action<string, object> m_LoginRequests;
    private static event System.Action<string, object> m_ReauthorizationRequests;

    public static FacebookWrapper Instance { get { return m_Instance; } }

    public static void Init(string ApplicationID)
    {
        // A second Init while initialized does nothing, so the events are never subscribed twice.
        if (m_Instance == null)
        {
            // Create instance.
            m_InstanceOwner = new GameObject("_Facebook_");
            m_Instance = m_InstanceOwner.AddComponent<FacebookWrapper>();
            // Keeps the owning GameObject, and with it Instance, alive across scene loads.
            DontDestroyOnLoad(m_Instance);

            // Init Android.
            FacebookAndroid.init();

            // Save App ID.
            FacebookWrapper.AppID = ApplicationID;

            // Register FB events.
            FacebookManager.sessionOpenedEvent += OnLoginSuccess;
            FacebookManager.loginFailedEvent += OnLoginFailure;
            FacebookManager.reauthorizationSucceededEvent += OnReauthorizationSuccess;
            FacebookManager.reauthorizationFailedEvent += OnReauthorizationFailure;
        }
    }

    public static void Done()
    {
        if (m_Instance != null)
        {
            // Remove FB events.
            FacebookManager.sessionOpenedEvent -= OnLoginSuccess;
            FacebookManager.loginFailedEvent -= OnLoginFailure;
            FacebookManager.reauthorizationSucceededEvent -= OnReauthorizationSuccess;
            FacebookManager.reauthorizationFailedEvent -= OnReauthorizationFailure;

            FacebookAndroid.logout();

            // Destroy.
            GameObject.Destroy(m_InstanceOwner);
            m_InstanceOwner = null;
            m_Instance = null;
        }
    }
    
    public static void LogIn(string[] Permissions, System.Action<string, object> Callback)
    {
        if (m_Instance != null)
        {
            // Only the first caller starts the native login, and later callers just join the
            // queue. Two LogIn calls before a result give one native request, and both callbacks
            // fire once.
            bool Call = (m_LoginRequests == null);
            m_LoginRequests += Callback;

            if (Call)
            {
                FacebookAndroid.loginWithReadPermissions(Permissions);
            }
        }
    }

    public static void ReauthorizateToRead(string[] Permissions, System.Action<string, object> Callback)
    {
        // While a login or reauthorization is pending the request is refused, and the callback is
        // dropped without being called.
        if (m_Instance != null && m_LoginRequests == null && m_ReauthorizationRequests == null)
        {
            m_ReauthorizationRequests += Callback;
            FacebookAndroid.reauthorizeWithReadPermissions(Permissions);
        }
    }

    public static void ReauthorizateToWrite(string[] Permissions, System.Action<string, object> Callback)
    {
        if (m_Instance != null && m_LoginRequests == null && m_ReauthorizationRequests == null)
        {
            m_ReauthorizationRequests += Callback;
            FacebookAndroid.reauthorizeWithPublishPermissions(Permissions, FacebookSessionDefaultAudience.EVERYONE);
        }
    }

    public static void LogOut()
    {
        if (m_Instance != null)
        {
            // Pending login callbacks get an internal error first, so they do not stay queued
            // after logout.
            OnLoginFailure("Internal: Application called 'LogOut'!");
            FacebookAndroid.logout();
        }
    }

    public static bool IsLoggedIn()
    {
        if (m_Instance != null)
        {
            return FacebookAndroid.isSessionValid();
        }

        // Reports false before Init.
        return false;
    }

    public static void PostMessage(string Message, System.Action<string, object> Callback)
    {
        if (Message.Length > MsgLengthLimit)
        {
            Message = Message.Substring(0, MsgLengthLimit);
        }

        Dictionary<string, object> Params = new Dictionary<string, object>() { { "message", Message } };
        GraphRequest("me/feed", RequestType.Post, Params, Callback);
    }

    public static void PostImage(string Message, byte[] Image, System.Action<string, object> Callback)
    {
        if (Message.Length > MsgLengthLimit)
        {
            Message = Message.Substring(0, MsgLengthLimit);
        }

        // The raw image bytes go in the picture parameter next to the truncated text.
        Dictionary<string, object> Params = new Dictionary<string, object>() { { "message", Message }, { "picture", Image } };
        GraphRequest("me/photos", RequestType.Post, Params, Callback);
    }

    public static void ShowPostMessageDialog()
    {
        ShowDialog("stream.publish", null);
    }

    public static void ShowPostMessageDialog(string Link, string LinkText, string Caption, string ImageLink)
    {
        Dictionary<string, string> Params = new Dictionary<string, string>()
        {
            { "link", Link },
            { "name", LinkText },
            { "picture", ImageLink },
            { "caption", Caption }
        };
        ShowDialog("stream.publish", Params);
    }

    public static void ShowDialog(string Type, Dictionary<string, string> Params)
    {
        if (m_Instance != null)
        {
            FacebookAndroid.showDialog(Type, Params);
        }
    }

    public static void GraphRequest(string Name, System.Action<string, object> Callback)
    {
        GraphRequest(Name, RequestType.Get, null, Callback);
    }

    public static void GraphRequest(string Name, RequestType Type, System.Action<string, object> Callback)
    {
        GraphRequest(Name, Type, null, Callback);
    }

    public static void GraphRequest(string Name, RequestType Type, Dictionary<string, object> Params, System.Action<string, object> Callback)
    {
        if (Instance != null)
        {
            // Convert type to facebook type.
            Prime31.HTTPVerb HttpType = (Type == RequestType.Get ? Prime31.HTTPVerb.GET : Prime31.HTTPVerb.POST);

            // Call request.
            Facebook.instance.graphRequest(Name, HttpType, Params, Callback);
        }
    }

    /// <summary>
    /// Waits half a second, then routes an internal error through OnLoginFailure for each kind of
    /// request still queued.
    /// </summary>
    private static IEnumerator CheckCancelation()
    {
        yield return new WaitForSeconds(0.5f);
        if (m_LoginRequests != null)
        {
            OnLoginFailure("Internal: Login didn't finish properly!");
        }
        if (m_ReauthorizationRequests != null)
        {
            OnLoginFailure("Internal: Reauthorization didn't finish properly!");
        }
    }

    private static void OnLoginSuccess()
    {
        if (m_LoginRequests != null)
        {
            // Every queued callback runs with no error, then the queue is cleared so the next
            // LogIn starts a fresh native login.
            m_LoginRequests(null, null);
            m_LoginRequests = null;
        }
    }

    private static void OnLoginFailure(string Error)
    {
        if (m_LoginRequests != null)
        {
            m_LoginRequests(Error, null);
            m_LoginRequests = null;
        }
    }

    private static void OnReauthorizationSuccess()
    {
        if (m_ReauthorizationRequests != null)
        {
            // Clearing the queue lets ReauthorizateToRead and ReauthorizateToWrite accept a new
            // request.
            m_ReauthorizationRequests(null, null);
            m_ReauthorizationRequests = null;
        }
    }

    private static void OnReauthorizationFailure(string Error)
    {
        if (m_ReauthorizationRequests != null)
        {
            m_ReauthorizationRequests(Error, null);
            m_ReauthorizationRequests = null;
        }
    }
}
