/*
 * Cloud request that removes the user's EIGC account, using name, product ID and password hash. On
 * success the raw response string reaches the callback; on failure the callback is skipped and
 * only a log line is written.
 */
using LitJson;

public class UnprovisionEigcUser : DefaultCloudAction
{
    public delegate void OpDoneDelegate(string jsonstr);
    OpDoneDelegate m_OnDoneDelegate;

    public UnprovisionEigcUser(UnigueUserID inUserID, OpDoneDelegate onDone, float inTimeOut = -1f)
        : base(inUserID, inTimeOut)
    {
        m_OnDoneDelegate = onDone;
    }

    protected override CloudServices.AsyncOpResult GetCloudAsyncOp()
    {
        return CloudServices.GetInstance().UnprovisionEigcUser(userID.userName, userID.productID, userID.passwordHash, null);
    }

    protected override void OnSuccess()
    {
        EigcLog.Info("UnprovisionEigcUser::OnSuccess()");
        m_OnDoneDelegate(result);
    }

     protected override void OnFailed()
     {
        EigcLog.Info("UnprovisionEigcUser::OnFailed()");     
     }
}
