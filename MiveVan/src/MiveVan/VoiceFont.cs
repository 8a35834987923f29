/*
 * Five voice fonts: a normal one, plus two high-tone and two low-tone ones.
 */
namespace MiveVan
{
  public enum VoiceFont
  {
    VoiceFont_Normal,
    VoiceFont_HighVoiceTone1,
    VoiceFont_HighVoiceTone2,
    VoiceFont_LowVoiceTone1,
    VoiceFont_LowVoiceTone2
  };
}
