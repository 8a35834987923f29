/*
 * Cloud request that fetches EIGC data for a user, sent with their name, product ID and password
 * hash. On success the raw response string goes to the supplied callback; a failure is only logged
 * and the callback is not called.
 */
using LitJson;

public class GetEigcData : DefaultCloudAction
{
    public delegate void OpDoneDelegate(string jsonstr);
    OpDoneDelegate m_OnDoneDelegate;

    public GetEigcData(UnigueUserID inUserID, OpDoneDelegate onDone, float inTimeOut = -1f)
        : base(inUserID, inTimeOut)
    {
        m_OnDoneDelegate = onDone;
    }

    protected override CloudServices.AsyncOpResult GetCloudAsyncOp()
    {
        return CloudServices.GetInstance().GetEigcData(userID.userName, userID.productID, userID.passwordHash, null);
    }

    protected override void OnSuccess()
    {
        EigcLog.Info("GetEigcData::OnSuccess()");
        m_OnDoneDelegate(result);
    }

     protected override void OnFailed()
     {
        EigcLog.Info("GetEigcData::OnFailed()");     
     }
}
