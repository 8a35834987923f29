namespace MiveVan
{
    /// <summary>
    /// The vowel formant the native engine detects in an active sound source; passed as an int.
    /// </summary>
    public enum FORMANT
    {
        FORMANT_NONE = 0,
        FORMANT_A,
        FORMANT_E,
        FORMANT_I,
        FORMANT_O,
        FORMANT_U
    }
}
