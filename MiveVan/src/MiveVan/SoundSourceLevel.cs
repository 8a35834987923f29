namespace MiveVan
{
	public struct SoundSourceLevel
	{
		public uint SoundSourceId;//id for the active sound source
		/// <summary>
		/// Signed int, so one field carries both gain and damping.
		/// </summary>
		public int Level;///the gain or damping of the sound level
	}
}
