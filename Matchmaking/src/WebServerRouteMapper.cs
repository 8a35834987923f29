/*
 * Registers controllers on a WebServer by wrapping their methods in handler delegates passed to
 * AddRoute. MapSimple sends every request matching the given methods to one controller method.
 * MapRest registers seven routes for a REST resource, on the collection path and on path +
 * "/{id}", and reports success only if every AddRoute call returned true.
 */
using System;
using UnityEngine;

public class WebServerRouteMapper
{
	public WebServerRouteMapper ()
	{

	}
	
	/// <summary>
	/// Returns false without registering when webServer is null; otherwise it returns AddRoute's
	/// result. handling defaults to SYNC.
	/// </summary>
	public static bool MapSimple(string path, WebServer.RequestMethods methods, WebServerSimpleController controller, WebServer webServer, WebServer.RequestHandling handling = WebServer.RequestHandling.SYNC)
	{
		if (webServer == null) {
			Debug.LogError ("WebServer can't be null.");
			return false;
		}

		return webServer.AddRoute (path, methods, handling, new Action<WebServerContext>((WebServerContext context) => {
			controller.ProcessRequest (context);
		}));
	}

	public static bool MapRest(string path, WebServerRestController controller, WebServer webServer, WebServer.RequestHandling handling = WebServer.RequestHandling.SYNC)
	{
		bool result = false;
		
		// Rejected because the item routes below append their own "/{id}" segment to path.
		if (path.Contains("{id}"))
		{
			Debug.LogError("Malformed URL for mapping rest controller, can't contain \"{id}\" variable: " + path);
		}
		else if (webServer == null)
		{
			Debug.LogError("WebServer can't be null.");
		}
		else
		{
			// The first result is assigned and the rest are combined with &=, which does not
			// short-circuit, so every route is still attempted but one failure makes the call
			// return false.
			result = webServer.AddRoute(path, WebServer.RequestMethods.GET, handling, delegate(WebServerContext context) {
				controller.ReadManyRes(context);
			});
			
			result &= webServer.AddRoute(path + "/{id}", WebServer.RequestMethods.GET, handling, delegate(WebServerContext context) {
				// Guards the lookup because the dictionary indexer throws on a missing key; when
				// the key is absent only an error is logged and the controller is not called.
				if (context.PathParams.ContainsKey("id"))
				{
					string id = context.PathParams["id"];
					controller.ReadRes(id, context);
				}
				else
				{
					Debug.LogError("Missing \"id\" key in path parameters for URL " + path);
				}
			});
			result &= webServer.AddRoute(path, WebServer.RequestMethods.PUT, handling, delegate(WebServerContext context) {
				controller.UpdateManyRes(context);
			});
			
			result &= webServer.AddRoute(path + "/{id}", WebServer.RequestMethods.PUT, handling, delegate(WebServerContext context) {
				if (context.PathParams.ContainsKey("id"))
				{
					string id = context.PathParams["id"];
					controller.UpdateRes(id, context);
				}
				else
				{
					Debug.LogError("Missing \"id\" key in path parameters for URL " + path);
				}
			});
			
			result &= webServer.AddRoute(path, WebServer.RequestMethods.DELETE, handling, delegate(WebServerContext context) {
				controller.DeleteManyRes(context);
			});
			
			result &= webServer.AddRoute(path + "/{id}", WebServer.RequestMethods.DELETE, handling, delegate(WebServerContext context) {
				if (context.PathParams.ContainsKey("id"))
				{
					string id = context.PathParams["id"];
					controller.DeleteRes(id, context);
				}
				else
				{
					Debug.LogError("Missing \"id\" key in path parameters for URL " + path);
				}
			});
			
			// POST is registered only on the collection path, so creation has no item-level route.
			result &= webServer.AddRoute(path, WebServer.RequestMethods.POST, handling, delegate(WebServerContext context) {
				controller.CreateRes(context);
			});
		}
		return result;
	}
}
