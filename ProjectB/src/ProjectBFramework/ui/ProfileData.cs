/*
 * Saves and loads a player profile as one binary record: a default flag, the metric data, the list
 * of characters and the index of the last loaded character. The constant 42 is written at the
 * start, after the metrics and at the end. Import reads the fields in exactly the order Export
 * writes them.
 */
using System;
using System.Collections.Generic;

namespace ProjectB
{
    public class ProfileData
    {
        public bool Default = true;
        public const int MaxCharacters = 8;

        public GameMetricData PlayerMetricData = new GameMetricData();

        public List<Character> CharData = new List<Character>();

        public void SetDefault()
        {
            CharData.Clear();

            CharData.Add(Character.Default);

            PlayerMetricData = new GameMetricData();

            Default = true;

            LastLoadedCharacter = 0;
        }

        public int LastLoadedCharacter = 0;

        private const int CurrentVersion = 0;
        private const int SPECIALTESTNUMBER = 42;

        public void Export(System.IO.BinaryWriter bw)
        {
            bw.Write(SPECIALTESTNUMBER);
                
            bw.Write(CurrentVersion);

            bw.Write(Default);

            PlayerMetricData.Export(bw);

            bw.Write(SPECIALTESTNUMBER);

            bw.Write(CharData.Count);
            for (int i = 0; i < CharData.Count; i++)
            {
                CharData[i].Export(bw);
            }

            bw.Write(LastLoadedCharacter);

            bw.Write(SPECIALTESTNUMBER);
        }

        public void Import(System.IO.BinaryReader br)
        {
            // The leading marker and the version are consumed only to keep the reader aligned with
            // Export's layout.
            br.ReadInt32();
            br.ReadInt32();

            Default = br.ReadBoolean();

            PlayerMetricData.Import(br);

            int markerA = br.ReadInt32();

            int count = br.ReadInt32();

            // The list is resized to the stored count. Extra entries are trimmed from the end,
            // missing ones are padded with Character.Default, and then every entry is imported in
            // place.
            while (count < CharData.Count)
                CharData.RemoveAt(CharData.Count - 1);

            for (int i = CharData.Count; i < count; i++)
            {
                Character c = Character.Default;
                CharData.Add(c);
            }
            for (int i = 0; i < count; i++)
            {
                CharData[i].Import(br);
            }

            LastLoadedCharacter = br.ReadInt32();

            int markerB = br.ReadInt32();
        }
    }
}
