/// <summary>
/// Base of the cloud actions: sends its request (GetCloudAsyncOp) on the first Update, then, on a
/// later Update, takes the service's answer into result and calls OnSuccess, or sets failInfo and
/// calls OnFailed when the service refuses, no request could be made, or the answer takes longer
/// than timeout seconds of game time (a timeout of zero or less waits for ever). The owner calls
/// Update once a frame until isDone.
/// </summary>
public abstract class DefaultCloudAction
{
	public enum E_Status
	{
		Pending,
		InProgress,
		Success,
		Failed,
	}

	CloudServices.AsyncOpResult m_AsyncOp;
	float m_StartTime;

	protected DefaultCloudAction(UnigueUserID inUserID, float inTimeOut)
	{
		userID = inUserID;
		timeout = inTimeOut;
		status = E_Status.Pending;
	}

	public UnigueUserID userID { get; private set; }
	public float timeout { get; private set; }
	public E_Status status { get; private set; }
	public string result { get; private set; }
	public string failInfo { get; protected set; }
	public bool isDone { get { return status == E_Status.Success || status == E_Status.Failed; } }

	protected abstract CloudServices.AsyncOpResult GetCloudAsyncOp();

	protected virtual void OnSuccess() {}

	protected virtual void OnFailed() {}

	protected void SetStatus(E_Status inStatus)
	{
		status = inStatus;
	}

	public void Update()
	{
		switch (status)
		{
		case E_Status.Pending:
			m_AsyncOp = GetCloudAsyncOp();
			if (m_AsyncOp == null)
			{
				Fail("no request made");
				return;
			}
			m_StartTime = UnityEngine.Time.time;
			SetStatus(E_Status.InProgress);
			break;
		case E_Status.InProgress:
			if (m_AsyncOp.isDone)
			{
				if (!m_AsyncOp.isSucceeded)
				{
					Fail(m_AsyncOp.failInfo);
					return;
				}
				result = m_AsyncOp.result;
				SetStatus(E_Status.Success);
				OnSuccess();
			}
			else if (timeout > 0 && UnityEngine.Time.time - m_StartTime > timeout)
			{
				Fail("timeout");
			}
			break;
		}
	}

	void Fail(string info)
	{
		failInfo = info;
		SetStatus(E_Status.Failed);
		OnFailed();
	}
}
