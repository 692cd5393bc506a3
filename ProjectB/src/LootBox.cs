/*
 * Holds a world location and eight per-type loot counts, read from and written to a binary stream
 * in the same order: the location first, then each count as a 16-bit integer.
 */
using System;
using System.IO;

namespace ProjectB
{
    public struct LootBox
    {
        private const int BagSlots = 8;
        public const int NumLootTypes = BagSlots;

        public WorldLocation Location;
        public int[] LootCount;

        /// <summary>
        /// True only when all eight counts add up to zero. LootCount must be allocated, and new
        /// LootBox() leaves it null, which DefaultLoot avoids.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                int t = 0;
                for (int i = 0; i < BagSlots; i++)
                {
                    t += LootCount[i];
                }
                return (t == 0);
            }
        }

        public static LootBox DefaultLoot
        {
            get { return new LootBox() { LootCount = new int[BagSlots] }; }
        }

        public LootBox(BinaryReader br)
        {
            LootCount = new int[BagSlots];
            Location = new WorldLocation(br);
            for (int i = 0; i < BagSlots; i++)
            {
                LootCount[i] = br.ReadInt16();
            }
        }

        public void Export(BinaryWriter bw)
        {
            Location.Export(bw);
            for (int i = 0; i < BagSlots; i++)
            {
                // Counts are narrowed to Int16, so values outside -32768..32767 do not survive
                // being written here and read back by the constructor.
                bw.Write((Int16)LootCount[i]);
            }
        }
    }
}
