// Stand-in for the game's localised text database: a placeholder text that names the id.
public class TextDatabase
{
	static TextDatabase s_Instance;

	public static TextDatabase instance
	{
		get { return s_Instance ?? (s_Instance = new TextDatabase()); }
	}

	public string this[int id]
	{
		get { return "<text " + id + ">"; }
	}
}
