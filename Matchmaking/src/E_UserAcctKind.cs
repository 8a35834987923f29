/// <summary>
/// How a user account was made: with a name and password, as a guest on one device, or through
/// Facebook.
/// </summary>
public enum E_UserAcctKind
{
	Normal,
	Guest,
	Facebook,
}
