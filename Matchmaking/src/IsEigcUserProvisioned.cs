/*
 * Cloud query asking whether the user already has an EIGC account, sent with name, product ID and
 * password hash. On success the raw response string is passed to the callback; a failure is logged
 * without calling it.
 */
using LitJson;

public class IsEigcUserProvisioned : DefaultCloudAction
{
    public delegate void OpDoneDelegate(string jsonstr);
    OpDoneDelegate m_OnDoneDelegate;

    public IsEigcUserProvisioned(UnigueUserID inUserID, OpDoneDelegate onDone, float inTimeOut = -1f)
        : base(inUserID, inTimeOut)
    {
        m_OnDoneDelegate = onDone;
    }

    protected override CloudServices.AsyncOpResult GetCloudAsyncOp()
    {
        return CloudServices.GetInstance().IsEigcUserProvisioned(userID.userName, userID.productID, userID.passwordHash, null);
    }

    protected override void OnSuccess()
    {
        EigcLog.Info("IsEigcUserProvisioned::OnSuccess()");
        m_OnDoneDelegate(result);
    }

     protected override void OnFailed()
     {
        EigcLog.Info("IsEigcUserProvisioned::OnFailed()");     
     }
}
