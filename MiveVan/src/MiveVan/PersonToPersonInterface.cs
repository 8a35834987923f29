using UnityEngine;

namespace MiveVan
{
    /// <summary>
    /// Handles all IP-Client interanl persontopeson logic.
    /// </summary>
    public sealed class PersonToPersonInterface
    {

        /// <summary>
        /// Internal, so code outside the assembly gets this object only through
        /// Client.GetPerson2PersonInterface.
        /// </summary>
        internal PersonToPersonInterface()
        {

        }

        /// <summary>
        /// Inits the person to person call.
        /// </summary>
        /// <returns><c>true</c>, if person to person call was initialized, <c>false</c> otherwise.</returns>
        /// <param name="listener">Listener.</param>
        public bool Init(PersonToPersonListener listener)
        {
            // The listener is stored before initP2p runs and replaces any earlier one. Only one
            // person-to-person listener is held at a time.
            CallbackDispatcher.PersonToPersonCallbackListener = listener;
            NativeInterface.initP2p();
            // Returns true whatever initP2p does.
            return true;
        }

        /// <summary>
        /// Starts the session.
        /// </summary>
        /// <returns>The transaction id for this call.</returns>
        /// <param name="remoteUserId">The other party user id e.g. sip:someuser@voice.example</param>
        public uint StartSession(string remoteUserId)
        {
            return NativeInterface.startSession(remoteUserId);
        }

        /// <summary>
        /// Closes the session.
        /// </summary>
        /// <returns>Always true.</returns>
        /// <param name="sessionId">The sessionId.</param>
        public bool CloseSession(uint sessionId)
        {
            NativeInterface.closeSession(sessionId);

            // Returns true whatever closeSession does.
            return true;
        }

        /// <summary>
        /// Mutes the incomming audio.
        /// </summary>
        /// <param name="instId">The instance id of the agent.</param>
        /// <param name="mute">True = mute, false = unmute</param>
        public void MuteRx(uint instId, bool mute)
        {
            // This takes an agent instance id, not the session id that Accept, Reject and
            // CloseSession take.
            NativeInterface.muteRx(instId, mute);
        }

        /// <summary>
        /// Mutes the outgoing audio.
        /// </summary>
        /// <param name="instId">The instance id of the agent.</param>
        /// <param name="mute">True = mute, false = unmute</param>
        public void MuteTx(uint instId, bool mute)
        {
            NativeInterface.muteTx(instId, mute);
        }

        /// <summary>
        /// Accept the specified sessionId.
        /// </summary>
        /// <param name="sessionId">The sessionId.</param>
        public void Accept(uint sessionId)
        {
            NativeInterface.acceptSession(sessionId);
        }

        /// <summary>
        /// Reject the specified sessionId.
        /// </summary>
        /// <param name="sessionId">The sessionId.</param>
        public void Reject(uint sessionId)
        {
            NativeInterface.rejectSession(sessionId);
        }

    }
}
