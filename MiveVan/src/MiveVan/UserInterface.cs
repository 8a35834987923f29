namespace MiveVan
{
    /// <summary>
    /// Implements the user interface
    /// </summary>
    public sealed class UserInterface
    {

        internal UserInterface()
        {
        }

        /// <summary>
        /// Register a new user using password-based authentication
        /// </summary>
        /// <returns>-1 if the registration could not be started</returns>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        /// <param name="listener">Listener</param>
        public int RegisterUser(string userName, string password, UserListener listener)
        {
            // RegisterUser and RegisterChallenge share one listener slot. Each call replaces the
            // listener from the previous one, and it is set before the native call so it is in
            // place for its callbacks.
            CallbackDispatcher.UserCallbackListener = listener;
            // -1 means registration could not be started. Any other value is passed through as
            // returned.
            return NativeInterface.registerUser(userName, password);
        }

        /// <summary>
        /// Start the challenge registration process. This method is to
        /// be used together with the challenge-response registration.
        /// </summary>
        /// <param name="userName">User name</param>
        /// <param name="listener">Listener</param>
        public void RegisterChallenge(string userName, UserListener listener)
        {
            CallbackDispatcher.UserCallbackListener = listener;
            NativeInterface.registerChallenge(userName);
        }

        /// <summary>
        /// Respond to the challenge registration process
        /// </summary>
        /// <param name="registrationKey">Authentication key</param>
        public void ChallengeResponse(string registrationKey)
        {
            // No listener is passed here, so the outcome goes to whichever listener was set last,
            // normally the one given to RegisterChallenge.
            NativeInterface.ChallengeResponse(registrationKey);
        }

        /// <summary>
        /// Unregister a user and remove the signaling connection to the server
        /// </summary>
        public void UnregisterUser()
        {
            NativeInterface.unregisterUser();
        }

        /// <summary>
        /// Get speaking level
        /// </summary>
        public int GetSpeakingLevel()
        {
            return NativeInterface.getSpeakingLevel();
        }

        /// <summary>
        /// Set voice font
        /// </summary>
        /// <param name="voiceFontIndex">Enumeration for the voive font type.</param>
        public void SetVoiceFont(VoiceFont voiceFontIndex)
        {
            NativeInterface.setVoiceFont(voiceFontIndex);
        }

        /// <summary>
        /// Get the currently set voice font
        /// </summary>
        public VoiceFont GetVoiceFont()
        {
            return NativeInterface.getVoiceFont();
        }
    }
}
