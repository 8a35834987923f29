/*
 * Cloud lookup of the user name linked to a Facebook ID or a guest device ID. The account kind's
 * enum name is sent as the account type, and the user name is read from the response's "userid"
 * field.
 */
using LitJson;

public class GetUserLinkedWithID : DefaultCloudAction
{
    public GetUserLinkedWithID(UnigueUserID inUserID, E_UserAcctKind inAcctKind, string inID, float inTimeOut = -1f)
        : base (inUserID, inTimeOut)
    {
        acctKind = inAcctKind;
        id = inID;
        username = null;
    }

    public E_UserAcctKind acctKind { get; private set; }
    public string id { get; private set; }
    /// <summary>
    /// Stays null until a successful response has been parsed.
    /// </summary>
    public string username { get; private set; }

    protected override CloudServices.AsyncOpResult GetCloudAsyncOp()
    {
		string accountType = acctKind.ToString ();
		string idType = null;
		// Only Facebook and Guest map to an ID field name. Any other kind leaves idType null,
		// and no request is made.
		switch (acctKind) {
			case E_UserAcctKind.Facebook:
				idType = "FacebookID";
				break;
			case E_UserAcctKind.Guest:
				idType = "DeviceID";
				break;
		}
		if (!string.IsNullOrEmpty (accountType) && !string.IsNullOrEmpty (idType)) {
			return CloudServices.GetInstance ().GetUserLinkedWithID (id, idType, accountType, null);
		}
		return null;
    }

    /// <summary>
    /// A response without "userid", or one that is not valid JSON, marks the action Failed with a
    /// reason and leaves username null.
    /// </summary>
    protected override void OnSuccess()
    {
        try
        {
            JsonData data = JsonMapper.ToObject(result);
            if (data.ContainsKey("userid"))
            {
                username = data["userid"].ToString();
            }
            else
            {
                SetStatus(E_Status.Failed);
                failInfo = "no username received";
            }
        }
        catch
        {
            SetStatus(E_Status.Failed);
            failInfo = "invalid data format";
        }
    }
}
