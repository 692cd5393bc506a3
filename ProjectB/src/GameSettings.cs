/*
 * Holds the player's audio, control and display options and stores them as a flat binary record. A
 * new instance carries the constructor's defaults, and Import overwrites them in place from a
 * stream, so any field it does not reach keeps its earlier value. Export and Import must handle
 * fields in the same order and with the same types, because the record has no field names or
 * lengths. Both methods swallow every exception, so a short or broken stream leaves a partly read
 * instance instead of failing.
 */
using System;
using System.IO;

namespace ProjectB
{
    /// <summary>
    /// Export writes these values as Int32, so the numbers must stay fixed or saved records will
    /// map to the wrong choice.
    /// </summary>
    public enum SpellCasterUIType
    {
        Normal = 0,
        Pro = 1,
        None = 2,
    }

    public class GameSettings
    {
        // Do not modify, increment the version number if you need to make any changes to the save file
        const Int32 CurrentVersion = 1;
        /// <summary>
        /// Written as the first and last Int32 of every record, bracketing the settings.
        /// </summary>
        const Int32 SPECIALTESTNUMBER = 1337;
        public GameSettings()
        {
            MusicVolume = .5f;
            SoundVolume = .5f;
            Brightness = 1;
            Vibration = 1;
            InvertController = false;
            Sensitivity = 0.6f;
            ShowMessages = true;
            ShowXPGainMessages = false;
            ShowSpellMessages = false;
            ShowHelpText = true;
            ShowShipStatus = true;
            ShowAreaIcons = true;
            ShowMetaText = true;
            SpellCasterUI = SpellCasterUIType.Normal;
        }

        public float MusicVolume { get; set; }
        public float SoundVolume { get; set; }
        public float Brightness { get; set; }
        public float Vibration { get; set; }
        public bool InvertController { get; set; }
        public float Sensitivity { get; set; }
        public bool CameraForwardLock { get; set; }
        public bool FlipSpellAndActionKeys { get; set; }
        public bool ShowMessages { get; set; }
        public bool ShowXPGainMessages { get; set; }
        public bool ShowSpellMessages { get; set; }
        public bool ShowHelpText { get; set; }
        public bool ShowMetaText { get; set; }
        public bool ShowShipStatus { get; set; }
        public bool ShowAreaIcons { get; set; }
        public SpellCasterUIType SpellCasterUI { get; set; }

        /// <summary>
        /// The record is 47 bytes: four Int32 values (16), five floats (20) and eleven one-byte
        /// bools (11). The write order differs from the property order, and Import depends on it.
        /// </summary>
        public void Export(BinaryWriter bw)
        {
            try
            {
                bw.Write(SPECIALTESTNUMBER);
                bw.Write(CurrentVersion);

                bw.Write(MusicVolume);
                bw.Write(SoundVolume);
                bw.Write(Brightness);
                bw.Write(Vibration);
                bw.Write(InvertController);
                bw.Write(Sensitivity);
                bw.Write(CameraForwardLock);
                bw.Write(ShowHelpText);
                bw.Write(ShowMetaText);
                bw.Write(FlipSpellAndActionKeys);
                bw.Write(ShowMessages);
                bw.Write(ShowXPGainMessages);
                bw.Write(ShowSpellMessages);
                bw.Write(ShowShipStatus);
                bw.Write(ShowAreaIcons);
                bw.Write((Int32)SpellCasterUI);
                // The closing marker comes after the enum, so Import reads it last.
                bw.Write(SPECIALTESTNUMBER);
            }
            catch { } // we don't care much about reporting inability to write PlayerSettings
        }

        public void Import(BinaryReader br)
        {
            try
            {
                int specialTestNumber = br.ReadInt32();
                int versionNumber = br.ReadInt32();

                MusicVolume = br.ReadSingle();
                SoundVolume = br.ReadSingle();
                Brightness = br.ReadSingle();
                Vibration = br.ReadSingle();
                InvertController = br.ReadBoolean();
                Sensitivity = br.ReadSingle();
                CameraForwardLock = br.ReadBoolean();
                ShowHelpText = br.ReadBoolean();
                ShowMetaText = br.ReadBoolean();
                // A version 0 record ends after ShowMetaText, so the next Int32 read is the
                // closing marker and the fields below keep their current values.
                if (versionNumber >= 1)
                {
                    FlipSpellAndActionKeys = br.ReadBoolean();
                    ShowMessages = br.ReadBoolean();
                    ShowXPGainMessages = br.ReadBoolean();
                    ShowSpellMessages = br.ReadBoolean();
                    ShowShipStatus = br.ReadBoolean();
                    ShowAreaIcons = br.ReadBoolean();
                    SpellCasterUI = (SpellCasterUIType)br.ReadInt32();
                }

                // Read so the stream position ends just past the record.
                int endNumber = br.ReadInt32();
            }
            catch { } // we don't care much about reporting inability to read in PlayerSettings
        }

    }
}
