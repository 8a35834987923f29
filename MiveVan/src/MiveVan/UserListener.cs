/*
 * Callbacks for registration, unregistration and registration challenges; each one receives a
 * ResponseCode, and the challenge callback also gets an Authorize string.
 */
using System.Linq;

namespace MiveVan
{
	public interface UserListener
	{
		////
		// Notification from the SIP session
		////
		void OnRegistrationResponse(ResponseCode code);
		void OnUnregistrationResponse(ResponseCode code);
		void OnRegistrationChallenge(string Authorize, ResponseCode code);
	}
}
