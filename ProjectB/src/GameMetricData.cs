using System;
using System.IO;

namespace ProjectB
{
    public class GameMetricData
    {
        // Do not modify, increment the version number if you need to make any changes to the save file
        const Int32 CurrentVersion = 0;

        public GameMetricData()
        {
        }

        /// <summary>
        /// Writes only the version. Import must read fields in the same order Export writes them.
        /// </summary>
        public void Export(BinaryWriter bw)
        {
            try
            {
                bw.Write(CurrentVersion);
            }
            catch { } // we don't care much about reporting inability to write PlayerSettings
        }

        public void Import(BinaryReader br)
        {
            try
            {
                // The version is read and not used. Read failures, including an empty stream, are
                // swallowed.
                int versionNumber = br.ReadInt32();
            }
            catch { } // we don't care much about reporting inability to read in PlayerSettings
        }
     }
}
