/*
 * Tracks which spells a character knows, which spells fill the eight directional slots, and when
 * each slot may fire. Reinit rebuilds the unknown list from the known one, and each method here
 * that rewrites the known list calls it afterwards. UpdateSpellSelect passes button states to a
 * SpellCasterUI, and Update reads the choice that call left there. Update then ticks cooldowns,
 * works out each slot's target, queues the chosen slot and fires at most one ready spell,
 * reporting it through SpellFired, SpellToCast, TargetType and Castable. Export and Import save
 * and restore the known spells and slot contents in a versioned binary layout.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class SpellCaster
    {
        public const float MinTimeBetweenSpells = 1.0f;
        public const int MaxSpellSlots = 8;
        private const int MaxSpellQueue = MaxSpellSlots;

        private const int CurrentVersion = 0; 

        // External INFO
        public bool SpellFired;
        /// <summary>
        /// Copied from the fired slot and changed only when Update fires a spell.
        /// </summary>
        public bool Castable; // Castable under current conditions?

        private List<SpellType> m_spellsKnown = new List<SpellType>(SpellManager.TotalCount);
        private List<SpellType> m_spellsUnknown = new List<SpellType>(SpellManager.TotalCount);

        public List<SpellType> SpellsKnown { get { return m_spellsKnown; } }
        public List<SpellType> SpellsUnknown { get { return m_spellsUnknown; } }
        public int TotalSpellCount { get { return m_spellsKnown.Count + m_spellsUnknown.Count; } }
        /// <summary>
        /// Indexes the known list first and then continues into the unknown list, so idx runs from
        /// 0 to TotalSpellCount - 1; e.g. with 3 known spells, idx 4 returns SpellsUnknown[1].
        /// </summary>
        public SpellType GetSpell(int idx)
        {
            if (m_spellsKnown.Count > idx)
            {
                return m_spellsKnown[idx];
            }
            return SpellsUnknown[idx - m_spellsKnown.Count];
        }

        /// <summary>
        /// Indexed by casting SpellDirections values, so those values must fall in 0..7.
        /// </summary>
        public ActiveSpell[] SpellsActive = new ActiveSpell[MaxSpellSlots];

        // "external interface"
        private SpellCasterUI m_casterUI = new SpellCasterUI();

        public bool SpellSelected { get { return m_casterUI.SpellSelected; } }
        public SpellDirections SpellSlotSelected { get { return m_casterUI.SpellSlotSelected; } }
        /// <summary>
        /// Reads whichever slot the UI selected last, even when SpellSelected is false.
        /// </summary>
        public SpellType SpellTypeSelected { get { return SpellsActive[(int)SpellSlotSelected].SpellType; } }
        public bool DirectionActive { get { return m_casterUI.DirectionActive; } }
        public SpellDirections DirectionHighlighted { get { return m_casterUI.DirectionHighlighted; } }
        public float TimeSinceSpellHold { get { return m_casterUI.TimeSinceSpellHold; } }

        /// <summary>
        /// Like TargetType, this keeps the values of the last fired spell until another spell
        /// fires.
        /// </summary>
        public SpellType SpellToCast = SpellType.Barrage;
        public TargetableGroup TargetType = TargetableGroup.Foe;
        /// <summary>
        /// Slot index of the last spell fired, or -1 before any has fired; it drives the Repeated
        /// count together with the timer below.
        /// </summary>
        private int m_lastSpellDirection = -1;
        private float m_timeSinceLastSpellDirection = 0.0f;

        /// <summary>
        /// Counts consecutive fires of the same slot less than 1.5 s apart; any other fire resets
        /// it to 0.
        /// </summary>
        public int Repeated = 0;

        /// <summary>
        /// Pending slot selections, fired front first; Update adds a new selection only while the
        /// queue holds fewer than eight.
        /// </summary>
        public Deque<SpellDirections> SpellQueue = new Deque<SpellDirections>(MaxSpellQueue);

        public SpellCaster(Guild charClass)
        {
            for (int i = 0; i < MaxSpellSlots; i++)
            {
                SpellsActive[i].Filled = false;
            }
            ImportSpellList(SpellManager.GetStartSpells(charClass));
            // default to having first spell in first slot
            SpellsActive[(int)SpellDirections.Spell_Up].Filled = true;
            // Requires GetStartSpells to return at least one spell, because the first known spell
            // is placed in the Up slot.
            SpellsActive[(int)SpellDirections.Spell_Up].SpellType = m_spellsKnown[0];
            SpellsActive[(int)SpellDirections.Spell_Up].Castable = false;
            SpellsActive[(int)SpellDirections.Spell_Up].CoolDownTimeLeft = 0.0f;
            SpellsActive[(int)SpellDirections.Spell_Up].TimeSinceSpellReady = 0.0f;

            this.Reinit();
        }

        public void ImportSpellList(SpellType[] spellsKnown)
        {
            m_spellsKnown.Clear();

            // Duplicates in the array are kept as given, unlike in LearnSpell and Import, which
            // skip them.
            for (int i = 0, l = spellsKnown.Length; i < l; i++)
            {
                m_spellsKnown.Add(spellsKnown[i]);
            }

            Reinit();
        }

        /// <summary>
        /// Rebuilds the unknown list as every castable spell that is not known, in
        /// SpellCastableList order. SpellCastableList must hold at least SpellManager.TotalCount
        /// entries.
        /// </summary>
        public void Reinit()
        {
            m_spellsUnknown.Clear();

            int count = SpellManager.TotalCount;
            SpellType[] allSpells = SpellManager.SpellCastableList;

            for (int i = 0; i < count; i++)
            {
                if (!m_spellsKnown.Contains(allSpells[i]))
                {
                    m_spellsUnknown.Add(allSpells[i]);
                }
            }
        }

        /// <summary>
        /// Drops only queued selections; cooldowns and the UI state are left as they are.
        /// </summary>
        public void CancelSpell()
        {
            this.SpellQueue.Clear();
        }

        public void SetSpell(SpellDirections slot, SpellType spell, SpellManager spellMan)
        {
            // A spell that is not known is ignored, and the slot keeps its previous contents.
            if (m_spellsKnown.Contains(spell))
            {
                SpellsActive[(int)slot].Filled = true;
                SpellsActive[(int)slot].SpellType = spell;
                Spell spellObj = spellMan.Spell(spell);
                // E.g. putting a spell with a 5 s cooldown into a slot with 2 s left gives 5 s,
                // while a spell with a 1 s cooldown keeps the 2 s.
                SpellsActive[(int)slot].CoolDownTimeLeft =   // cooldown set to the higher of the new spell's cooldown and the slot's remaining cooldown
                    MathUtil.Max(spellObj.CoolDown, SpellsActive[(int)slot].CoolDownTimeLeft);
                // Reassigning a slot restarts its ready timer and leaves it uncastable until the
                // next Update recomputes Castable.
                SpellsActive[(int)slot].TimeSinceSpellReady = 0.0f;
                SpellsActive[(int)slot].Castable = false;
            }
        }

        /// <summary>
        /// Only the filled flag changes. The old spell type and cooldown stay in the slot, and
        /// Update stops ticking that cooldown until the slot is filled again.
        /// </summary>
        public void RemoveSpell(SpellDirections slot)
        {
            SpellsActive[(int)slot].Filled = false;
        }

        public void UpdateSpellSelect(RunTime runTime,
                                      bool up,
                                      bool down,
                                      bool left,
                                      bool right)
        {
            m_casterUI.UpdateSelection(runTime, up, down, left, right);
        }

        public void Update(RunTime runTime,
                           SpellManager spellMan,
                           float coolDownSpeed,
                           Targetable targetFriend,
                           float distanceFriend,
                           Targetable targetFoe,
                           float distanceFoe)
        {
            for (int i = 0; i < MaxSpellSlots; i++)
            {
                if (SpellsActive[i].Filled)
                {
                    // The cooldown drains at coolDownSpeed times the frame time and stops one
                    // frame below zero; e.g. with FrameTime 0.016 and speed 2, 0.02 left becomes
                    // -0.012, and later frames hold it at -0.016.
                    SpellsActive[i].CoolDownTimeLeft = MathUtil.Max(SpellsActive[i].CoolDownTimeLeft - runTime.FrameTime * coolDownSpeed, -runTime.FrameTime);

                    if (SpellsActive[i].Ready)
                    {
                        SpellsActive[i].TimeSinceSpellReady += runTime.FrameTime;
                    }
                    else
                    {
                        SpellsActive[i].TimeSinceSpellReady = 0.0f;
                    }

                    SpellType type = SpellsActive[i].SpellType;
                    Spell s = spellMan.Spell(type);

                    // A foe spell is castable only with a foe in range. An ally spell is always
                    // castable, aimed at the ally when one is in range and otherwise at self. A
                    // self spell is always castable. Any other target group leaves the slot
                    // uncastable.
                    bool canFoe = ((s.Targets == TargetableGroup.Foe) && (targetFoe != null) && (s.Range >= distanceFoe));
                    bool canFriend = ((s.Targets == TargetableGroup.Allies) && (targetFriend != null) && (s.Range >= distanceFriend));
                    bool basic = ((s.Targets == TargetableGroup.Self) || ((s.Targets == TargetableGroup.Allies) && (!canFriend)));

                    SpellsActive[i].Castable = (basic) || (canFoe) || (canFriend);
                    SpellsActive[i].Target = (canFoe) ? TargetableGroup.Foe :
                                            ((canFriend) ? TargetableGroup.Allies : TargetableGroup.Self);

                }
                else
                {
                    SpellsActive[i].Castable = false;
                }
            }

            //Start!
            if (m_casterUI.SpellSelected && (this.SpellQueue.Capacity != this.SpellQueue.Count))
                SpellQueue.PushBack(m_casterUI.SpellSlotSelected);

            // f receives the index of the slot that fires, and stays -1 if nothing fires. The UI's
            // new selection has just been queued, or dropped if the queue was full.
            int f = -1;
            bool fired = false;
            // Leading entries whose slot has been emptied are discarded. Only the front entry is
            // then tried: it fires if ready, or otherwise stays queued and blocks the entries
            // behind it. As a result at most one spell fires per call.
            while (SpellQueue.Count > 0)
            {
                // Remove spell-casts that are unfilled
                int spellIdx = (int)SpellQueue[0];
                if (!SpellsActive[spellIdx].Filled)
                {
                    SpellQueue.PopFront();
                    continue;
                }

                // Execute spell and set cool-down
                if (SpellsActive[spellIdx].Ready)
                {
                   
                    SpellType type = SpellsActive[spellIdx].SpellType;
                    Spell s = spellMan.Spell(type);

                    SpellQueue.PopFront();
                    fired = true;

                    this.SpellToCast = type;
                    this.TargetType = SpellsActive[spellIdx].Target;
                    // The spell is dequeued and reported as fired even when it is not castable;
                    // Castable passes that on to the caller.
                    this.Castable = SpellsActive[spellIdx].Castable;

                    f = spellIdx;

                    // Every slot, empty ones included, is raised to at least MinTimeBetweenSpells;
                    // e.g. 0.3 s left becomes 1.0 s, and 4 s stays 4 s.
                    for (int i = 0; i < MaxSpellSlots; i++)
                    {
                        float cooldown = MathUtil.Max(SpellsActive[i].CoolDownTimeLeft, SpellCaster.MinTimeBetweenSpells);
                        SpellsActive[i].CoolDownTimeLeft = cooldown;
                    }
                    // The fired slot then takes its own spell's cooldown when that is longer than
                    // the 1.0 floor.
                    SpellsActive[spellIdx].CoolDownTimeLeft = MathUtil.Max(s.CoolDown, SpellsActive[spellIdx].CoolDownTimeLeft);

                    break;
                }
                else
                {
                    break;
                }
            }

            SpellFired = fired;

            // Time since the last fire, including this frame; a fire resets it to zero.
            float timeSinceLastSpellDirectionCast = m_timeSinceLastSpellDirection + runTime.FrameTime;
            if (fired)
            {
                // This uses the time before the current frame is added; e.g. firing the Up slot
                // again 1.4 s after its last fire increments Repeated, while 1.6 s later, or from
                // a different slot, it resets to 0.
                if ((m_lastSpellDirection == f) && (m_timeSinceLastSpellDirection < 1.5f))
                {
                    Repeated++;
                }
                else
                {
                    Repeated = 0;
                }
                timeSinceLastSpellDirectionCast = 0.0f;
                m_lastSpellDirection = f;
            }
            m_timeSinceLastSpellDirection = timeSinceLastSpellDirectionCast;
        }

        /// <summary>
        /// Each newly learned spell goes through LearnSpell, so Reinit runs once per new spell.
        /// </summary>
        public void LearnAllSpells()
        {
            for (int i = 0; i < SpellManager.SpellCastableList.Length; i++)
            {
                LearnSpell(SpellManager.SpellCastableList[i]);
            }
        }

        public void LearnSpell(SpellType spell)
        {
            // Known spells are skipped, so this path never adds duplicates.
            if (m_spellsKnown.Contains(spell))
                return;

            m_spellsKnown.Add(spell);

            Reinit();
        }

        /// <summary>
        /// Writes the version, the known count and each known spell as an int, then the slot count
        /// and a bool and an int for each slot. Write errors are swallowed, which can leave a
        /// partial record in the stream.
        /// </summary>
        public void Export(BinaryWriter bw)
        {
            try
            {
                bw.Write(CurrentVersion);

                bw.Write(m_spellsKnown.Count);
                for (int i = 0; i < m_spellsKnown.Count; i++)
                {
                    bw.Write((int)m_spellsKnown[i]);
                }

                bw.Write((int)MaxSpellSlots);
                for (int i = 0; i < MaxSpellSlots; i++)
                {
                    bw.Write((bool)(SpellsActive[i].Filled));
                    bw.Write((int)(SpellsActive[i].SpellType));
                }
            }
            catch
            {
                // Do Nothing
            }
        }

        public void Import(BinaryReader br)
        {
            try
            {
                int version = br.ReadInt32();

                // The known list is cleared before reading, so a read failure partway leaves it
                // partly filled, and Reinit is skipped if the failure comes before it.
                m_spellsKnown.Clear();
                int spellCount = br.ReadInt32();
                for (int i = 0; i < spellCount; i++)
                {
                    SpellType spell = (SpellType)br.ReadInt32();
                    if (!m_spellsKnown.Contains(spell))
                    {
                        m_spellsKnown.Add(spell);
                    }
                }

                Reinit();

                int slotCount = br.ReadInt32();
                // slotCount comes from the stream; above 8, indexing SpellsActive throws once the
                // eight slots are set, and the catch swallows it.
                for (int i = 0; i < slotCount; i++)
                {
                    bool filled = br.ReadBoolean();
                    SpellType type = (SpellType)br.ReadInt32();
                    // A slot whose spell is not known becomes empty. Cooldowns, timers and
                    // Castable are not restored for any slot.
                    if (m_spellsKnown.Contains(type))
                    {
                        SpellsActive[i].Filled = filled;
                        SpellsActive[i].SpellType = type;
                    }
                    else
                    {
                        SpellsActive[i].Filled = false;
                    }
                }
            }
            catch
            {
                // Do Nothing
            }
        }

        /// <summary>
        /// Because this is a struct stored in an array, fields change in place only through
        /// SpellsActive[i]; copying an element to a local changes only the copy.
        /// </summary>
        public struct ActiveSpell
        {
            public bool Filled;
            public SpellType SpellType;
            public float CoolDownTimeLeft;
            public float TimeSinceSpellReady;
            public bool Castable;
            public TargetableGroup Target;
            public bool Ready
            {
                get
                {
                    // The small tolerance lets float drift near zero still count as ready.
                    return (this.CoolDownTimeLeft <= 0.00001f);
                }
            }
        }
    }
}
