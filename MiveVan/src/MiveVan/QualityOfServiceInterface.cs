using UnityEngine;

namespace MiveVan
{
    /// <summary>
    /// Handles the quality of service logic.
    /// </summary>
    public sealed class QualityOfServiceInterface
    {

        internal QualityOfServiceInterface()
        {

        }

        /// <summary>
        /// Inits the quality of service handling for the given SIP address.
        /// </summary>
        /// <param name="sipAddress">Sip address.</param>
        /// <param name="listener">Listener.</param>
        public void Init(string sipAddress, QualityOfServiceListener listener)
        {
            // This replaces any earlier QoS listener. One listener serves every QoS call.
            CallbackDispatcher.QualityOfServiceCallbackListener = listener;
            NativeInterface.initQos(sipAddress);
            return;
        }

        public void Setup(int sessionIndex, string ipaddress, ushort port, QoSTransport transportType, QualityOfServiceSessionListener listener)
        {
            // There is a single session listener slot. Calling Setup for a second sessionIndex
            // replaces the listener given for the first.
            CallbackDispatcher.QualityOfServiceSessionCallbackListener = listener;
            NativeInterface.setupQos(sessionIndex, ipaddress, port, transportType);
        }

        /// <summary>
        /// Hangup the QoS
        /// </summary>
        public void Hangup(int sessionIndex)
        {
            // sessionIndex is the same index passed to Setup.
            NativeInterface.hangupQos(sessionIndex);
        }
    }
}
