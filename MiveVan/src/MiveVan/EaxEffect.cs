namespace MiveVan
{
    /// <summary>
    /// EAX environment presets the native mixer applies to all streams; passed to native code as
    /// an int.
    /// </summary>
    public enum EaxEffect
    {
        EAX_NONE = 0,
        EAX_GENERIC,
        EAX_ROOM,
        EAX_BATHROOM,
        EAX_STONEROOM,
        EAX_AUDITORIUM,
        EAX_CONCERTHALL,
        EAX_CAVE,
        EAX_ARENA,
        EAX_HANGAR,
        EAX_HALLWAY,
        EAX_ALLEY,
        EAX_FOREST,
        EAX_CITY,
        EAX_UNDERWATER
    }
}
