using UnityEngine;

/// <summary>
/// Base of the components that serve over the WebServer on their own GameObject.
/// </summary>
public class WebServerComponent : MonoBehaviour
{
	protected WebServer WebServer
	{
		get { return GetComponent<WebServer>(); }
	}
}
