using System.Collections.Generic;

namespace MiveVan
{
    public class SupervisionInterface
    {
        public SupervisionInterface() { }

        /// <summary>
        /// Always returns a new, empty list; no sound sources are ever reported here.
        /// </summary>
        public List<MiveVan.SoundSource> readSoundSources()
        {
            // unity clients do not supply this functionality
            return new List<MiveVan.SoundSource>();
        }
    }
}
