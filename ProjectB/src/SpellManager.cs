/*
 * Holds every spell definition, built once in the constructor and keyed by SpellType in two
 * dictionaries: spells the player can cast and hidden weapon spells used for nest fire. Spell
 * searches the castable dictionary first and then the hidden one, and SpellLevelAvailable,
 * PlaySound and StopSound all look up through it. Each castable spell gets a pitch offset from a
 * fixed note table through NextNote, in the order the spells are registered, and PlaySound applies
 * that pitch and lowers volume for higher notes. Spells outside a guild's affinity list cost
 * double level.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class SpellManager
    {
        /// <summary>
        /// Castable spell types, 16 entries; TotalCount reports this length, not the hidden list.
        /// </summary>
        public static readonly SpellType[] SpellCastableList = new SpellType[]
            {
                SpellType.Barrage, SpellType.ReadyFire, SpellType.Cannonade,
                SpellType.BlindSide, SpellType.TakeCover, SpellType.TakeAim,
                SpellType.Parley, SpellType.Deception, SpellType.BosunCall,
                SpellType.HookShot, SpellType.Taunt, SpellType.WindReader,
                SpellType.Farsight, SpellType.Repair, SpellType.Heal,
                SpellType.Resist,
            };

        /// <summary>
        /// Weapon spells that FireNests casts for nest hits. They are registered with AddHidden and
        /// pass 0 where castable spells pass NextNote().
        /// </summary>
        public static readonly SpellType[] SpellHiddenList = new SpellType[]
            {
                SpellType.Cannon, SpellType.Bombard, SpellType.SmallArms
            };

        /// <summary>
        /// Starting spell arrays per guild; each holds only Repair.
        /// </summary>
        public static readonly SpellType[] ScholarDefault = new SpellType[]
            {
                SpellType.Repair,
            };

        public static readonly SpellType[] MerchantDefault = new SpellType[]
            {
                SpellType.Repair,
            };

        public static readonly SpellType[] Explorer = new SpellType[]
            {
                SpellType.Repair,
            };

        public static readonly SpellType[] MarauderDefault = new SpellType[]
            {
                SpellType.Repair,
            };

        public static Int32 TotalCount
        {
            get { return SpellCastableList.Length; }
        }

        private Dictionary<SpellType, Spell> m_spellDB;
        private Dictionary<SpellType, Spell> m_spellHiddenDB;
        private List<List<SpellType>> m_spellClassAffinity;

        /// <summary>
        /// Explorer returns MerchantDefault, the same array as Merchant, and a guild with no case
        /// returns null. The arrays are shared static instances, so changing an element changes it
        /// for every caller.
        /// </summary>
        public static SpellType[] GetStartSpells(Guild cc)
        {
            SpellType[] types = null;

            switch (cc)
            {
                case Guild.Scholar:
                    types = ScholarDefault; break;
                case Guild.Explorer:
                    types = MerchantDefault; break;
                case Guild.Merchant:
                    types = MerchantDefault; break;
                case Guild.Marauder:
                    types = MarauderDefault; break;
            }

            return types;
        }

        /// <summary>
        /// The guild is cast to an index, so it must be 0..3 to match the four lists built in the
        /// constructor. Level is returned as is with affinity and doubled without: Level 3 gives 3
        /// or 6.
        /// </summary>
        public Int32 SpellLevelAvailable(Guild guild, SpellType spell)
        {
            List<SpellType> spells = m_spellClassAffinity[(Int32)guild];

            Int32 count = spells.Count;

            Boolean hasAffinity = false;

            for (Int32 i = 0; i < count; ++i)
            {
                if (spells[i] == spell)
                {
                    hasAffinity = true;
                    break;
                }
            }

            return Spell(spell).Level * (hasAffinity ? 1 : 2);
        }

        /// <summary>
        /// Index into m_notes for the next NextNote call; the constructor starts it at 6.
        /// </summary>
        private Int32 m_currentNote;

        /// <summary>
        /// Step sizes, used in a cycle, when building the note table.
        /// </summary>
        private static Single[] Scale = new Single[] { 2, 2, 3, 2, 3 };
        private static Int32 MaxNotes = 24;
        /// <summary>
        /// Declared after Scale and MaxNotes because static field initializers run in textual
        /// order; placed above them, GetNotes would see a null Scale and a zero MaxNotes.
        /// </summary>
        private static Single[] m_notes = GetNotes();

        /// <summary>
        /// Builds MaxNotes offsets starting at -12 and stepping through Scale in a cycle. Once the
        /// running value exceeds 12 (min + max) it drops by 24, so every note lies in -12..12.
        /// Trace: -12, -10, -8, -5, -3, 0, 2, 4, 7, 9, 12, then 14 wraps to -10 and the steps carry
        /// on from there.
        /// </summary>
        private static Single[] GetNotes()
        {
            Single[] notes = new Single[MaxNotes];

            Single min = -12;
            Single max = 24.0f;
            Single current = min;

            Single longest = min + max;

            Int32 scalePos = 0;

            for (Int32 i = 0; i < MaxNotes; ++i)
            {
                // The 0.0001 margin lets exactly 12 stay in the table rather than wrap.
                if (current > longest + 0.0001f)
                {
                    current -= max;
                }

                notes[i] = current;

                current += Scale[scalePos];

                scalePos++;
                if (scalePos >= Scale.Length)
                {
                    scalePos = 0;
                }
            }

            return notes;
        }

        /// <summary>
        /// Returns the note at m_currentNote and advances it, going back to index 0 once the index
        /// reaches the table length. Starting from 6, the 16 castable spells take indexes 6..21 in
        /// registration order, so Barrage gets 4 and ReadyFire 7.
        /// </summary>
        private Single NextNote()
        {
            Int32 order = m_currentNote;
            if (order >= m_notes.Length)
            {
                order = 0;
            }

            m_currentNote = order + 1;

            return m_notes[order];
        }

        /// <summary>
        /// Picks a note with MathUtil.Rand over 0 to Length - 1 and leaves m_currentNote unchanged.
        /// </summary>
        public Single RandomNote()
        {
            Int32 index = MathUtil.Rand(0, m_notes.Length - 1);
            Single note = m_notes[index];

            return note;
        }

        /// <summary>
        /// Builds the sound name from the lower-cased enum name (SpellType.HookShot gives
        /// snd_spell_hookshot) and registers it with the StringManager to get a handle.
        /// </summary>
        public static Handle<String> GetSound(StringManager strings, SpellType spell)
        {
            String soundName = "snd_spell_" + spell.ToString().ToLowerInvariant();
            return strings.Add(soundName);
        }

        /// <summary>
        /// Higher notes play quieter: volume drops by 0.025 per unit of pitch. A request of 0.7
        /// with pitch 4 plays at 0.6, and pitch -12 adds 0.3. Volume and pitch are set on the same
        /// handle after the sound starts.
        /// </summary>
        public void PlaySound(SoundManager sounds, SpellType spell, Vector3 relPos, Single volume)
        {
            Spell castSpell = Spell(spell);

            Handle<String> soundHndl = castSpell.SoundHandle;

            Single pitch = castSpell.NoteOffset;
            volume -= (pitch * 0.025f);

            sounds.PlaySound(soundHndl, 0, false, relPos, volume);
            sounds.SetVolumeAndPitch(soundHndl, volume, pitch);
        }

        public void StopSound(SoundManager sounds, SpellType spell)
        {
            Spell castSpell = Spell(spell);

            Handle<String> soundHndl = castSpell.SoundHandle;

            sounds.StopSound(soundHndl);
        }
        
        /// <summary>
        /// Four affinity lists are created up front so that indexing by (Int32)guild in
        /// SpellLevelAvailable, AddAffinity and HasAffinity finds a list for guild values 0..3. The
        /// lists are filled only through AddAffinity.
        /// </summary>
        public SpellManager(GameManager game)
        {
            m_spellDB = new Dictionary<SpellType, Spell>(50);
            m_spellHiddenDB = new Dictionary<SpellType, Spell>(10);
            m_spellClassAffinity = new List<List<SpellType>>(4);

            for (Int32 i = 0; i < 4; ++i)
            {
                m_spellClassAffinity.Add(new List<SpellType>(8));
            }

            // Must be set before the first Add below, because each castable spell's NextNote()
            // argument reads and advances it. The order of the Add calls therefore decides each
            // spell's pitch.
            m_currentNote = 6;

            var strings = game.Strings;

            AddHidden(new Spell(
                SpellType.Cannon, "Cannon", "Cannon fire.",
                GetSound(strings, SpellType.Cannon),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_empty"),
                10.0f, 10.0f, TargetableGroup.Foe,
                " fires cannons at ", 0, 0, 0, 0, 0));
            AddHidden(new Spell(
                SpellType.Bombard, "Bombard", "Bombard fire.",
                GetSound(strings, SpellType.Bombard),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_empty"),
                10.0f, 10.0f, TargetableGroup.Foe,
                " bombards ", 0, 0, 0, 0, 0));
            AddHidden(new Spell(
                SpellType.SmallArms, "Small Arms", "Small arms fire.",
                GetSound(strings, SpellType.SmallArms),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_empty"),
                10.0f, 10.0f, TargetableGroup.Foe,
                " fires smalls arms ", 0, 0, 0, 0, 0));      

            Add(new Spell(
                SpellType.Barrage, "Barrage", "Fires all ready cannons.",
                GetSound(strings, SpellType.Barrage),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_barrage"),
                1.00f, 1.00f, TargetableGroup.Self,
                " commands a barrage.", NextNote(), 0, 0, 0, 0));
            Add(new Spell(
                SpellType.ReadyFire, "Ready Fire", "Reduces cannon cooldown.",
                GetSound(strings, SpellType.ReadyFire),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_readyfire"),
                1.00f, 1.00f, TargetableGroup.Self,
                " calls ready fire.", NextNote(), 0, 0, 0, 0));
            Add(new Spell(
                SpellType.Cannonade, "Cannonade", "Increases artillery damage.",
                GetSound(strings, SpellType.Cannonade),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_cannonade"),
                1.00f, 1.00f, TargetableGroup.Self,
                " calls a cannonade.", NextNote(), 0, 0, 1, 1));
            Add(new Spell(
                SpellType.BlindSide, "Blind Side", "Reduces foe artillery accuracy.",
                GetSound(strings, SpellType.BlindSide),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_blindside"),
                1.00f, 50.0f, TargetableGroup.Foe,
                " blindsided ", NextNote(), 0, 0, 1, 1));
            Add(new Spell(
                SpellType.TakeCover, "Take Cover", "Increases defense.",
                GetSound(strings, SpellType.TakeCover),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_takecover"),
                1.00f, 50.0f, TargetableGroup.Self,
                " yells hit the deck.", NextNote(), 0, 0, 1, 1));
            Add(new Spell(
                SpellType.TakeAim, "Take Aim", "Increases small arms damage.",
                GetSound(strings, SpellType.TakeAim),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_takeaim"),
                1.00f, 50.0f, TargetableGroup.Self,
                " calls to take aim.", NextNote(), 0, 0, 1, 1));
            Add(new Spell(
                SpellType.Parley, "Parley", "Stops you and foe from attacking.",
                GetSound(strings, SpellType.Parley),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_parley"),
                1.00f, 50.0f, TargetableGroup.Foe,
                " parleys with ", NextNote(), 0, 0, 0.9f, 1));
            Add(new Spell(
                SpellType.Deception, "Deception", "Reduces foe accuracy.",
                GetSound(strings, SpellType.Deception),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_deception"),
                1.00f, 50.0f, TargetableGroup.Foe,
                " deceives ", NextNote(), 0, 0, 1, 1));
            Add(new Spell(
                SpellType.BosunCall, "Bosuns Call", "Speeds up commands, reduces attack damage.",
                GetSound(strings, SpellType.BosunCall),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_bosuncall"),
                1.00f, 50.0f, TargetableGroup.Self,
                " sounds a bosun call.", NextNote(), 0, 0, 1, 1));
            Add(new Spell(
                SpellType.HookShot, "Hook Toss", "Slows foe movement.",
                GetSound(strings, SpellType.HookShot),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_hookshot"),
                1.00f, 50.0f, TargetableGroup.Foe,
                " hooks onto ", NextNote(), 0, 0, 1, 1));
            Add(new Spell(
                SpellType.Taunt, "Taunt", "Reduces foe accuracy, increases foe attack.",
                GetSound(strings, SpellType.Taunt),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_taunt"),
                1.00f, 50.0f, TargetableGroup.Foe,
                " taunts ", NextNote(), 0, 0, 1, 1));
            Add(new Spell(
                SpellType.WindReader, "Wind Reader", "Increases combat movement speed.",
                GetSound(strings, SpellType.WindReader),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_windreader"),
                1.00f, 50.0f, TargetableGroup.Self,
                " reads the wind.", NextNote(), 0, 0, 1, 0));
            Add(new Spell(
                SpellType.Farsight, "Far Sight", "Increases artillery accuracy.",
                GetSound(strings, SpellType.Farsight),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_farsight"),
                1.00f, 50.0f, TargetableGroup.Self,
                " aims far.", NextNote(), 0, 0, 1, 1));
            Add(new Spell(
                SpellType.Repair, "Repair", "Repair at an accelerated rate.",
                GetSound(strings, SpellType.Repair),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_repair"),
                1.00f, 50.0f, TargetableGroup.Allies,
                " repaired ", NextNote(), 0, 0, 1, 1));
            Add(new Spell(
                SpellType.Heal, "Heal", "Heal at an accelerated rate.",
                GetSound(strings, SpellType.Heal),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_heal"),
                1.00f, 50.0f, TargetableGroup.Allies,
                " healed ", NextNote(), 0, 0, 1, 1));
            Add(new Spell(
                SpellType.Resist, "Resistance", "Nullifies all commands.",
                GetSound(strings, SpellType.Resist),
                new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_spellicon_resist"),
                1.00f, 50.0f, TargetableGroup.Self,
                " puts up resistance.", NextNote(), 0, 0, 0, 0));
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so each SpellType can be registered only once
        /// per dictionary.
        /// </summary>
        private void Add(Spell spell)
        {
            m_spellDB.Add(spell.SpellType, spell);
        }

        private void AddHidden(Spell spell)
        {
            m_spellHiddenDB.Add(spell.SpellType, spell);
        }

        private void AddAffinity(SpellType st, Guild guild)
        {
            m_spellClassAffinity[(Int32)guild].Add(st);
        }

        public Boolean HasAffinity(SpellType st, Guild guild)
        {
            return m_spellClassAffinity[(Int32)guild].Contains(st);
        }

        /// <summary>
        /// A type in neither dictionary yields default(Spell).
        /// </summary>
        public Spell Spell(SpellType st)
        {
            return m_spellDB.ContainsKey(st) ? m_spellDB[st] :
                   m_spellHiddenDB.ContainsKey(st) ? m_spellHiddenDB[st] : default(Spell);
        }
    }
}
