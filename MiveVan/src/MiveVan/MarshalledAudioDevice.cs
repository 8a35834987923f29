using System.Runtime.InteropServices;

namespace MiveVan
{
    /// <summary>
    /// The native audio device struct, returned by value: char name[128]; int id; int level;
    /// int muted. The name is an inline buffer, so nothing native has to be freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct MarshalledAudioDevice
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Name;
        public int Id;
        public int Level;
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsMuted;
    }
}
