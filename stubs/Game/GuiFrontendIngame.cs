// Stand-in for the game's in-game frontend (the menu shown over a running match): only whether
// it is showing, which a host or test sets.
public class GuiFrontendIngame
{
	public static bool IsVisible { get; set; }
}
