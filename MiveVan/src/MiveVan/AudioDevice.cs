namespace MiveVan
{
    /// <summary>
    /// An audio input or output device as the native library reports it: a snapshot taken when
    /// it was read. Level and IsMuted are what Client.UseInputDevice/UseOutputDevice apply.
    /// </summary>
    public class AudioDevice
    {
        public AudioDevice(MarshalledAudioDevice device)
        {
            Id = device.Id;
            Name = device.Name;
            Level = device.Level;
            IsMuted = device.IsMuted;
        }

        public int Id { get; private set; }

        public string Name { get; private set; }

        public int Level { get; set; }

        public bool IsMuted { get; set; }

        /// <summary>
        /// The same device: same id and name (level and mute may differ).
        /// </summary>
        public bool IsEqual(MarshalledAudioDevice device)
        {
            return Id == device.Id && Name == device.Name;
        }

        public override string ToString()
        {
            return Name + " (#" + Id + ", level " + Level + (IsMuted ? ", muted)" : ")");
        }
    }
}
