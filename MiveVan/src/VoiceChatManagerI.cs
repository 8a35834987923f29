/// <summary>
/// Controls voice chat: starting and ending it, percent volumes and muting for input and output,
/// named string properties, EAX effects, and an interruptible voice quality test.
/// </summary>
public interface VoiceChatManagerI
{
	void StartVoiceChat();
	void EndVoiceChat();
	void SetInputVolume( int percent );
	void SetOutputVolume( int percent );

	void MuteInput( bool muted );
	void MuteOutput( bool muted );

	// Mobile audio properties.
	void SetProperty( string propertyName, string propertyValue );
	void AddEAXEffect( MiveVan.EaxEffect effect );

	// Voice quality score for iOS
	bool StartVoiceQualityTest( int durationOfRecording );
	void InterruptVoiceQualityTest();
}
