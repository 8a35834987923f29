/// <summary>
/// Session lifecycle for the voice service. Terminate can only be called once per application run,
/// so Register cannot follow it.
/// </summary>
public interface EigcSessionManagerI
{
	/**
	 * Registers a new user 
	 * 
	 * @param listener the session callback
	 */
	void Register(EigcSessionListener listener);

	/**
	 * Asks the client to go offline.
	 * Server will receive UnregistrationNotification.
	 */ 
	void Unregister();

	/**
	 * Sends challenge response.
	 * 0 means DECLINE. Otherwise ACCEPT.
	 */
	void ChallengeResponse(string response);

	/**
	 * This function destructs the whole EIGC.  After calling there is no way back. Application must restart to use EIGC.
	 * Function blocks until all internal threads have return.
	 * 
	 * Clean-up of resources can take seconds.
	 */
	void Terminate();
	void EnableEIGCNativeEigcLogging(bool enable);

}
