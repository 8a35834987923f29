using System.Linq;

namespace MiveVan
{
	/// <summary>
	/// Callbacks for one-to-one voice sessions. Each carries instId to say which session it
	/// concerns. OnSessionOffered is the only one that returns a value: the ResponseCode handed
	/// back for the offer.
	/// </summary>
	public interface PersonToPersonListener
	{
		// <summary>
		// Called when Session is offered from caller,
		// caller parameter holds the caller alias.
		// </summary>
		ResponseCode
		OnSessionOffered(string caller, uint instId);

		// <summary>
		// Notification that there is a Session termination
		// from the peer party.
		// </summary>
		void
		OnSessionTerminated(uint instId);

		// <summary>
		// Called when Session setup ringing, session is accepted, rejected,
		// the remote party is busy or session setup failed.
		// sesstionEvent is set to StartSessionEvent.P2P_ACCEPTED
		// if the session setup is succesfull.
		// responseCode will hold error code.
		// </summary>
		void
		OnStartSessionResponse(uint instId,
							   StartSessionEvent sessionEvent,
							   ResponseCode responseCode);

		// <summary>
		// Called when the local microphone has been muted
		// or when the operation has failed. 
		// The value of boolean mute holds the result,
		// where true means that the microphone is muted.
		// </summary>
		void
		OnMuteTx(uint instId, bool mute, ResponseCode responseCode);

		// <summary>
		// Called when the local speaker has been muted
		// from received sound or when the operation has failed.
		// The value of boolean mute holds the result,
		// where true means that the speaker is muted.
		// </summary>
		void
		OnMuteRx(uint instId, bool mute, ResponseCode responseCode);
	}
}
