/*
 * Cloud request that creates an EIGC account for the user, identified by name, product ID and
 * password hash. A successful call hands the raw response string to the callback; a failed one is
 * only logged.
 */
using LitJson;

public class ProvisionEigcUser : DefaultCloudAction
{
    public delegate void OpDoneDelegate(string jsonstr);
    OpDoneDelegate m_OnDoneDelegate;

    public ProvisionEigcUser(UnigueUserID inUserID, OpDoneDelegate onDone, float inTimeOut = -1f)
        : base(inUserID, inTimeOut)
    {
        m_OnDoneDelegate = onDone;
    }

    protected override CloudServices.AsyncOpResult GetCloudAsyncOp()
    {
        return CloudServices.GetInstance().ProvisionEigcUser(userID.userName, userID.productID, userID.passwordHash, null);
    }

    protected override void OnSuccess()
    {
        EigcLog.Info("ProvisionEigcUser::OnSuccess()");
        m_OnDoneDelegate(result);
    }

     protected override void OnFailed()
     {
        EigcLog.Info("ProvisionEigcUser::OnFailed()");     
     }
}
