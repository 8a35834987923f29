using System.Net;
using System.Text;
using LitJson;

/// <summary>
/// Writes a body into a response; closing it stays with the caller.
/// </summary>
public static class WebServerResponse
{
	public static void Write(HttpListenerResponse response, JsonData data)
	{
		byte[] body = Encoding.UTF8.GetBytes(data.ToJson());
		response.ContentType = "application/json; charset=utf-8";
		response.ContentLength64 = body.Length;
		response.OutputStream.Write(body, 0, body.Length);
	}
}
