namespace MiveVan
{
	//A struct that holds access information for existing sound sources
	public struct SoundSourceFormant{
		/// <summary>
		/// Value type: changing a copy leaves the original unchanged.
		/// </summary>
		public uint SoundSourceId;//id for the active sound source
		public FORMANT Formant;//The Formant type (ENUM)
	}
}
