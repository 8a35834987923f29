/// <summary>
/// Callbacks for session init, status changes, termination, registration and unregistration
/// results, and registration challenges.
/// </summary>
public interface EigcSessionListener
{
	void OnInitResponse(MiveVan.ResponseCode code);
	void OnStatusChanged(MiveVan.StatusCode status);
	void OnTerminated();
	void OnRegistrationResponse(MiveVan.ResponseCode code);
	void OnUnregistrationResponse(MiveVan.ResponseCode code);
	void OnRegistrationChallenge(string authorize, MiveVan.ResponseCode code);
}
