using System.Runtime.InteropServices;

namespace MiveVan
{
    /// <summary>
    /// The native sound source struct, field for field: three float triples, the source id and its
    /// gain (44 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MarshalledSoundSource
    {
        public Position position;
        public Vector velocity;
        public Vector orientation;
        public uint identity;
        public float gain;
    }
}
