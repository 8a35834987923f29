/// <summary>
/// A REST resource as WebServerRouteMapper.MapRest routes it: the collection path and path/{id}.
/// </summary>
public interface WebServerRestController
{
	void ReadRes(string id, WebServerContext context);
	void ReadManyRes(WebServerContext context);
	void UpdateRes(string id, WebServerContext context);
	void UpdateManyRes(WebServerContext context);
	void CreateRes(WebServerContext context);
	void DeleteRes(string id, WebServerContext context);
	void DeleteManyRes(WebServerContext context);
}
