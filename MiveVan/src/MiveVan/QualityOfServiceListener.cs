using System.Linq;

namespace MiveVan
{
	/// <summary>
	/// errorCode is a plain int rather than a ResponseCode, so a handler must not assume it matches
	/// a named enum member.
	/// </summary>
	public interface QualityOfServiceListener
	{
		// <summary>
		// Called when an error occurs for a particular QoS session.<p>
		// </summary>
		void
		onQosError(int sessionIndex, int errorCode);
	}

	/// <summary>
	/// Every callback here identifies its QoS session only by sessionIndex, so any state kept per
	/// session has to be keyed on that index. portNumber is a ushort, so it is always 0 to 65535.
	/// notifyReason is a plain int whose documented values are 8, 10, 11 and 12, so a switch over
	/// it needs a default case.
	/// </summary>
	public interface QualityOfServiceSessionListener
	{
		// <summary>
		// Called when a communication path has been set up
		// When this callback is returned, the SIP session is over.
		//
		// <p>The ipAddress and portNumber from this callback should
		//  be used in any API functions you use that take either
		//  destinationIPAddress and/or destinationPortNumber.</p>
		// <p>The sessionIndex is the id for the QoS session. If several QoS sessions
		//    are maintained, the different session could be separated by using the
		//    sessionIndex in this callback.</p>
		// <p>The ipAddress is the internet protocol address for the remote IP host</p>
		// <p>The portNumber is the port on the remote IP host the client will connect to</p>
		void
		onQosSessionSetup(int sessionIndex, string ipAddress, ushort portNumber);

		// <summary>
		// Called when an error occurs for a particular QoS session
		// <p> See Established Callcontrol Link with VoIP.Server in Guidelines section
		// for a description of the meaning of the error codes.
		// </summary>
		// <param name="sessionIndex">
		// is the id for the QoS session. If several QoS sessions
		// are maintained, the different session could be separated by using the
		// sessionIndex in this callback.
		// </param>
		// <param name="errorCode">
		// The code returned in the response
		// See Appendix Response and Error Codes Returned in the Negotiation Process
		// </param>
		void
		onQosSessionError(int sessionIndex, int errorCode);

		// <summary>
		// Called when a timeout occurs for a particular QoS session
		// <p>The agreed resources have been released, if any.
		// and likewise for this session</p>
		// <p>The sessionIndex is the id for the QoS session. If several
		// QoS sessions are maintained, the different session could be
		// separated by using the
		// sessionIndex in this callback.</p>
		// <p>There are two kinds of QoS timeout:</p>
		// <ol>
		// <li>Local timeout: Then  TERMINATE  SIP signaling will
		// be sent over the network as a BYE SIP message</li>
		// <li>Remote timeout: Then  CALLEE_TIMEOUT  SIP signaling
		// will* be sent over the network as a CANCEL SIP message</li>
		// </ol>
		// <p> Local timeout can be controlled by callcontrolLinkVariable
		// in Callcontrol Link settings in VoIP.Server</p>
		// <p> Remote timeout can be controlled by remoteTimeOutVariable
		// in Callcontrol Link settings in VoIP.Server</p>
		// </summary>
		void
		onQosSessionTimeout(int sessionIndex);

		// <summary>
		// <p>Called when a notification is send for a particular
		// Qos session resulting in SIP signaling (INFO or
		// REFER).</p>
		// <p>This is sent if the user of API has specific knowledge of
		// QoS and it has been determined that a SIP signaling
		// INFO or REFER should be send for certain session.</p>
		// The sessionIndex is the id for the QoS session. If several
		// QoS sessions are maintained, the different session could be
		// separated by using the
		// sessionIndex in this callback.</p>
		// </summary>
		// <param name="notifyReason">
		// INFO signaling reasons (notifyReason=10,11,12) are:
		// notifyReason 10, VALID is sent if the requested QoS reservation
		// and QoS precondition have been met before a pre-defined timer has
		// expired.
		// notifyReason 11, TIMEOUT is sent if the requested QoS reservation
		// and QoS precondition have NOT been met before a pre-defined timer
		// has expired in which case the session setup will be terminated.
		// notifyReason 12, VALID_RECEIVE is sent if the requested QoS reservation
		// and QoS precondition for receive direction of media only (i.e. the terminal mobile
		// accepts downstream bearer traffic)  have been met before a pre-defined timer
		// has expired, already during the QoS session setup negotiation phase.
		//
		// REFER signaling reason (notifyReason=8) is:
		// notifyReason 8, CHANGE_BITRATE is sent when the QoS session is established to request a
		// change of bit rate.
		// </param>
		void
		onQosSessionNotify(int sessionIndex, int notifyReason);

		// <summary>
		// Called when a communication path for the session has been terminated.
		//
		// <p>The sessionIndex is the id for the QoS session. If several QoS sessions
		//    are maintained, the different session could be separated by using the
		//    sessionIndex in this callback.</p>
		// <p>This can be a remote termination or a local termination.</p>
		// <p>On local termination the agreed resources have been released, if any.
		// and likewise for this session</p>
		// </summary>
		void
		onQosSessionTerminated(int sessionIndex);
	}
}
