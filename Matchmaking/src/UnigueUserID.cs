/// <summary>
/// The user a cloud action runs for: the account name, the hash of its password and the product
/// (game) it plays.
/// </summary>
public class UnigueUserID
{
	public UnigueUserID(string inUserName, string inPasswordHash, string inProductID)
	{
		userName = inUserName;
		passwordHash = inPasswordHash;
		productID = inProductID;
	}

	public string userName { get; private set; }
	public string passwordHash { get; private set; }
	public string productID { get; private set; }
}
