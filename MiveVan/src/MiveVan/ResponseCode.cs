using System.Linq;

namespace MiveVan
{
	//
	// Response codes returned in back to caller
	//
	public enum ResponseCode
	{
		// <summary>
		// Someone is alerted
		// </summary>
		RINGING = 180,

		/// <summary>
		/// Server is trying to find and contact the callee
		/// </summary>
		IN_PROGRESS = 183,

		/// <summary>
		/// Request OK
		/// </summary>
		OK = 200,

		/// <summary>
		/// A new resource is created after the request
		/// is completed (e.g. user in conference list)
		/// </summary>
		CREATED = 201,

		/// <summary>
		/// The request is accepted and will be completed
		/// at a later stage
		/// </summary>
		ACCEPTED = 202,

		/// <summary>
		/// The server could not understand the request
		/// </summary>
		BAD_REQUEST = 400,

		/// <summary>
		/// User has to be authorised before continuing
		/// </summary>
		UNAUTHORIZED = 401,

		/// <summary>
		/// Forbidden request
		/// </summary>
		FORBIDDEN = 403,

		/// <summary>
		/// Request failed, no entity in server address space corresponding
		/// to the parameters specified in the request
		/// </summary>
		NOT_FOUND = 404,

		/// <summary>
		/// Time-out
		/// </summary>
		REQUEST_TIMEOUT = 408,

		/// <summary>
		/// SIP error IMS userException
		/// 
		/// <p>The User instance creation failed.</p>
		/// <p>Reasons for failure include, but are not limited to the
		/// Authentication data is missing partially or fully.</p>
		/// <p>VoIPClient supports SIP Digest and SIM authentication.
		/// When using SIM authentication, the IMSI is accessed from the device physically.
		/// It was found that accessing the IMSI frequently (more frequently than every other hour)
		/// could lead to a high battery drain in Android devices. Please see further details about this behavior from the link below:
		/// http://code.google.com/p/android/issues/detail?id=8214</p>
		/// <p>ACTION to resolve this issue: To prevent draining the battery, it is recommended to use SIM authentication for
		/// very infrequent use of VoIP only. In other case, you can use SIP digest authentication. </p>
		/// <p>Only supported by the VoipClient java API</p>
		/// </summary>
		IMS_USER_EXCEPTION = 430,

		/// <summary>
		/// SIP error IMS InvalidLocalUserListenerException.
		/// </summary>
		IMS_INVALID_LOCAL_USER_LISTENER = 431,

		/// <summary>
		/// SIP error IMS InvalidAuthenticatorException
		/// Only supported by the VoipClient java API
		/// </summary>
		IMS_INVALID_AUTHENTICATOR = 432,

		/// <summary>
		/// SIP error IMS SessionException
		/// </summary>
		IMS_SESSION_EXCEPTION = 440,

		/// <summary>
		/// SIP error IMS InvalidListenerException
		/// </summary>
		IMS_INVALID_LISTENER_EXCEPTION = 451,

		/// <summary>
		/// SIP error IMS InvalidServiceListenerException
		/// Only supported by the VoipClient java API
		/// </summary>
		IMS_INVALID_SERVICE_LISTENER_EXCEPTION = 452,

		/// <summary>
		/// SIP error IMS ConfigurationException
		/// Only supported by the VoipClient java API
		/// </summary>
		IMS_CONFIGURATION_EXCEPTION = 460,

		/// <summary>
		/// SIP error IMS NoProxyAddressException
		/// </summary>
		IMS_NO_PROXY_ADDRESS_EXCEPTION = 461,

		/// <summary>
		/// SIP error IMS NoRegistrarAddressException
		/// </summary>
		IMS_NO_REGISTRAR_ADDRESS_EXCEPTION = 462,

		/// <summary>
		/// SIP error IMS UriException
		/// </summary>
		IMS_URI_EXCEPTION = 463,

		/// <summary>
		/// SIP error IMS ProximityServerException
		/// Only supported by the VoipClient java API
		/// </summary>
		PROXIMITY_SERVER_EXCEPTION = 466,

		/// <summary>
		/// SIP error IMS DeviceException
		/// Only supported by the VoipClient java API.
		/// </summary>
		IMS_DEVICE_EXCEPTION = 470,

		/// <summary>
		/// SIP error IMS NoDeviceException
		/// Only supported by the VoipClient java API
		/// </summary>
		IMS_NO_DEVICE_EXCEPTION = 471,

		/// <summary>
		/// SIP error IMS Unavailable
		/// </summary>
		IMS_UNAVAILABLE = 480,

		/// <summary>
		/// SIP error IMS Subscription Not Exist
		/// </summary>
		IMS_SUBSCRIPTION_NOT_EXIST = 481,

		/// <summary>
		/// Callee already in call with someone else
		/// </summary>
		DEVICE_BUSY = 486,

		/// <summary>
		/// A server implementation issue, typically needs a server reset
		/// </summary>
		INTERNAL_SERVER_ERROR = 500,

		/// <summary>
		/// Service is shutting down
		/// </summary>
		BAD_GATEWAY = 502,

		/// <summary>
		/// Service is temporarily unavailable
		/// </summary>
		SERVICE_UNAVAILABLE = 503,

		/// <summary>
		/// The IMS server has not been contacted within a specified time
		/// Only supported by the VoipClient java API
		/// </summary>
		IMS_SERVER_TIMEOUT = 504,

		/// <summary>
		/// Callee declines an invite
		/// </summary>
		USER_DECLINE = 603,

		/// <summary>
		/// Request failed
		/// </summary>
		FAILED = 1000,

		/// <summary>
		/// The argument is invalid (e.g. invalid argument)
		/// </summary>
		ILLEGAL_ARGUMENT = 1001,

		/// <summary>
		/// EIGC instruments have already been initialized
		/// by an other user
		/// </summary>
		EIGC_ALREADY_INITIALIZED = 1002,

		/// <summary>
		/// There are no users registered and logged in
		/// </summary>
		NO_USER_REGISTRED = 1003,

		/// <summary>
		/// Forbidden request
		/// </summary>
		FORBIDDEN_REQUEST = 1004,

		/// <summary>
		/// Unauthorised request
		/// </summary>
		UNAUTHORISED_REQUEST = 1005,

		/// <summary>
		/// The inviting conference is full
		/// </summary>
		CONFERENCE_IS_FULL = 1006,

		/// <summary>
		/// The inviting conference is not found
		/// </summary>
		CONFERENCE_NOT_FOUND = 1007,

		/// <summary>
		/// The inviting user is not found
		/// </summary>
		USER_NOT_FOUND = 1008
	}
}
