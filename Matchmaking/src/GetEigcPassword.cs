/*
 * Cloud request for the password of a user's EIGC account. It is sent with the password given to
 * the constructor rather than the user's stored hash. The authorization key, EIGC user name, realm
 * and network player are held unchanged and handed to the callback together with the raw response.
 * A failure is only logged.
 */
using LitJson;

public class GetEigcPassword : DefaultCloudAction
{
    public delegate void OpDoneDelegate(string jsonStr, string authorizationKey, string eigcUsr, string rlm, uLink.NetworkPlayer client);
    OpDoneDelegate m_OnDoneDelegate;

    UnigueUserID eigcUserID; // this is the user that has a EIGC account
    string password;
    string authorizationKey;
    string eigcUser;
    string realm;
    uLink.NetworkPlayer client;
    
    public GetEigcPassword(UnigueUserID inUserID, string pw, OpDoneDelegate onDone,
                        string authorize, string eigcUsr, string rlm, uLink.NetworkPlayer cl,
                        float inTimeOut = -1f)
        : base(inUserID, inTimeOut)
    {
        m_OnDoneDelegate = onDone;

        eigcUserID = inUserID;
        password = pw;

        authorizationKey = authorize;
        eigcUser = eigcUsr;
        realm = rlm;
        client = cl;
    }

    protected override CloudServices.AsyncOpResult GetCloudAsyncOp()
    {
        return CloudServices.GetInstance().GetEigcPassword(eigcUserID.userName, eigcUserID.productID, password, null);
    }

    protected override void OnSuccess()
    {
        EigcLog.Info("GetEigcPassword::OnSuccess()");
        m_OnDoneDelegate(result, authorizationKey, eigcUser, realm, client);
    }

     protected override void OnFailed()
     {
        EigcLog.Info("GetEigcPassword::OnFailed()");     
     }
}
