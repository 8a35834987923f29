/// <summary>
/// Handles every request of the route WebServerRouteMapper.MapSimple gives it.
/// </summary>
public interface WebServerSimpleController
{
	void ProcessRequest(WebServerContext context);
}
