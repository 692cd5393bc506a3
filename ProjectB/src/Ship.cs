/*
 * Holds the simulation state of one player's ship: hull health and defense for each side, gun
 * nests and their crews, cargo counts, stance, capsizing, the wake trail, and the props and cloth
 * that draw it. UpdateLocal is the per-frame step. It advances nest and stance timers, recomputes
 * each side's health and defense from the spec and the scale modifiers, starts a capsize when any
 * side's health reaches zero, and records trail points. UpdateProp then places the hull, detail
 * and nest props relative to the viewer, using the capsize time that UpdateLocal accumulated.
 * Damage, repair, healing, state and loot changes raise the SyncOut flags, and each Export method
 * writes bytes that its matching Import method reads back in the same order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class Ship : Attackable
    {
        /// <summary>
        /// Groups velocity, acceleration and collision force as one value; the ship also keeps
        /// separate top-level fields for the same three quantities.
        /// </summary>
        public struct ShipPhysicsState
        {
            public Vector3 Velocity;
            public Vector3 Accel;
            public Vector3 CollisionForce;
        };

        /// <summary>
        /// Indexes of the six hull sample points; MAX is the count (6) and bounds the loops over
        /// SpatialPoints and HeightAttens.
        /// </summary>
        public enum ShipPoints
        {
            FRONTLEFT,
            FRONTRIGHT,
            MIDLEFT,
            MIDRIGHT,
            BACKLEFT,
            BACKRIGHT,
            MAX
        };

        /// <summary>
        /// Besides its name, TakePhysicalDamage also uses this as the 0.25 share of every hit that
        /// is spread across all four sides.
        /// </summary>
        public const float MaxFireTime = 0.25f;
        private const int MaxSpellsProcessActive = 50;
        public const int MAXSIDES = 4;
        public const float MaxCapsizeTime = 60.0f;
        /// <summary>
        /// Precomputed 1/60 so CapsizePercent can multiply instead of divide; 30 s after capsizing
        /// gives 0.5.
        /// </summary>
        private const float MaxCapsizeTimeInv = 1.0f / MaxCapsizeTime;

        public const int MaxFoamTrailCount = 5;

        /// <summary>
        /// ClothFold is synced as a byte in tenths, so a fold of 0.73 becomes byte 7.
        /// </summary>
        public const float FoldMultiplier = 10.0f;
        public const float FoldMultiplierInv = 1.0f / FoldMultiplier;


        /// <summary>
        /// A weak reference does not keep the PlayerInstance alive, so Instance returns null once
        /// the target is collected; many methods here dereference Instance without a null check.
        /// </summary>
        WeakReference m_instanceRef;
        ShipState m_state;

        public ShipPhysicsState PhysicsState;
        public float SetSpeedPercent;
        public bool SetSpeedAccelerating;
        public float SetTurnIntensity;
        public float TurnRotIntensity;

        public float ForceForward;

        public float PhysicsUpdate;
        public int PhysicsUpdatesPerFrame;

        public PropEntity ShipProp;
        public PropEntity ShipPropDetail;

        public ShipSpec Spec;

        public ShipStance Stance = ShipStance.SailStance;

        /// <summary>
        /// Indexed by (int)NestType taken from the spec, so the entry order must follow the
        /// NestType values used in ShipSpec.NestTypes.
        /// </summary>
        public static readonly Handle<Prop>[] NestTypeProps =
        {
            new Handle<Prop>("prp_shutter_cap"),
            new Handle<Prop>("prp_long_cannon"),
            new Handle<Prop>("prp_short_cannon")
				,new Handle<Prop>("prp_sheild_cap")

        };

        /// <summary>
        /// SetCloth indexes this by (int)Instance.Faction, and the sail array below the same way,
        /// so both need an entry for every faction value in use.
        /// </summary>
        public static readonly Handle<Material>[] FlagFactionMaterial =
        {
            new Handle<Material>("mat_flag_alpha"),         
            new Handle<Material>("mat_flag_beta"),         
            new Handle<Material>("mat_flag_black")         
        };

        public static readonly Handle<Material>[] SailFactionMaterial =
        {
            new Handle<Material>("mat_sail_alpha"),
            new Handle<Material>("mat_sail_beta"),
            new Handle<Material>("mat_sail_default")         
        };

        static readonly Handle<Prop> ShutterFlap = new Handle<Prop>("prp_flap");


        public WorldLocation Location;

        Spatial m_spatial = new Spatial();

        public Vector3 Velocity;
        public Vector3 Accel;
        public Vector3 CollisionForce;
        public Vector3 CollisionForceAttenuated;

        public Vector3 AccelImpulse;
        public Vector3 RotationImpulse;

        public Vector3 DirectionIntended;

        /// <summary>
        /// One entry per ShipPoints value; ResetMovement zeroes ForcePoints and HeightAttens, and
        /// UpdatePoints fills SpatialPoints.
        /// </summary>
        public Vector3[] ForcePoints = new Vector3[6];
        public Spatial[] SpatialPoints = new Spatial[6];
        public float[] HeightAttens = new float[6];

        public Vector3 Torque;
        public Vector3 AngularVelocity;
        public Vector3 LinearForce;

        // SAIL
        public Vector3 SailVelocityPoint;
        public Spatial SailPoint = new Spatial();

        // WAKE
        public Spatial SplashSpatial = new Spatial();
        public Spatial SplashSpatialL = new Spatial();
        public Spatial SplashSpatialR = new Spatial();
        public Spatial SplashSpatialB = new Spatial();
        public Spatial SplashSpatialM = new Spatial();

        public float CoolDownSpeedModifier
        {
            get;
            set;
        }

        public float TackSpeedModifier = 1.0f;

        public float WindTackPercent = 1.0f;

        /// <summary>
        /// Starts with capacity 50; ExportNetwork writes the count as a single byte, so a count
        /// above 255 would not round-trip.
        /// </summary>
        Deque<SpellEvent> m_spellsActive = new Deque<SpellEvent>(MaxSpellsProcessActive);

        public Deque<SpellEvent> SpellsActive
        {
            get
            {
                return m_spellsActive;
            }
        }

        public PlayerInstance Instance
        {
            get
            {
                // Returns null after the referenced PlayerInstance has been collected.
                return (PlayerInstance)m_instanceRef.Target;
            }
            set
            {
                m_instanceRef.Target = value;
            }
        }

        public ShipState State
        {
            get
            {
                return m_state;
            }
            set
            {
                // send update to clients
                if (m_state != value)
                {
                    m_state = value;
                    SyncOut = true;
                }
            }
        }

        public Spatial Spatial
        {
            get
            {
                return m_spatial;
            }
        }

        /// <summary>
        /// One entry per TargetSide value, cast to an int from 0 to 3; the constructor creates them
        /// and UpdateLocal refreshes their HealthSpec and DefenseSpec every frame.
        /// </summary>
        public ShipSideStats[] SideInstance = new ShipSideStats[MAXSIDES];


        /// <summary>
        /// Per-nest data. The arrays are fixed at 8 entries while the lists grow, so a spec with
        /// more than 8 nests would index past the arrays.
        /// </summary>
        public List<PropEntity> NestProps = new List<PropEntity>(8);
        public List<PropEntity> NestPropsShutter = new List<PropEntity>(8);
        public float[] NestTimeSinceFire = new float[8];
        public float[] NestMinAngle = new float[8];
        public List<Spatial> NestSpatials = new List<Spatial>(8);
        public GlobalID[] NestTargets = new GlobalID[8];
        public bool[] NestInRange = new bool[8];

        public float DefenseScaleModifier
        {
            get;
            set;
        }

        public float HealthScaleModifier
        {
            get;
            set;
        }

        public float HealScaleModifier
        {
            get;
            set;
        }

        public float RepairScaleModifier
        {
            get;
            set;
        }

        public float OffenseCannonScaleModifier
        {
            get;
            set;
        }

        public float OffenseRifleScaleModifier
        {
            get;
            set;
        }

        public float AccuracyCannonScaleModifier
        {
            get;
            set;
        }

        public float AccuracyRifleScaleModifier
        {
            get;
            set;
        }

        public float FireSpeedScaleModifier
        {
            get;
            set;
        }

        /// <summary>
        /// The scale modifiers are offsets from 1: 0 means unchanged and 0.2 means 20% more,
        /// because ShipSpeed, CoolDownSpeed and the spec methods add 1 before multiplying.
        /// </summary>
        public float SpeedModifier
        {
            get;
            set;
        }

        public float BaseDodgePercent
        {
            get
            {
                return Spec.BaseDodgeScalePercent;
            }
        }

        public bool DisabledWeapons
        {
            get;
            set;
        }

        public float LastFireTimeLeft;
        public float LastFireTimeRight;
        public bool CanFire;

        public bool Anchored;
        public float TimeSinceStanceChange;

        public float TimeSinceCapsized;
        public float TimeSinceFiredLeft;
        public float TimeSinceFiredRight;

        public int CargoGold;

        public float TimeSinceCollisionDamage;
        public float TimeCollisionDamage;

        public float TimeSinceSplash;
        public float TimeSinceSplashImpact;

        public float TimeSinceDamageParticles;

        public float TimeSinceSplashSound;

        public float TimeSinceFoamTrail = 0.0f;
        public int LastFoamTrailIdx = 0;
        public List<Vector3> FoamTrailPositions = new List<Vector3>(MaxFoamTrailCount);

        /// <summary>
        /// Item counts indexed by (int)PlayerItems; LootCapacity weighs all 11 slots by
        /// LootTable.BaseCapacity.
        /// </summary>
        int[] m_lootShip = new int[11];

        /// <summary>
        /// Extra pitch-and-roll rotation chosen at random when a capsize starts; UpdateProp blends
        /// toward it as CapsizePercent grows.
        /// </summary>
        Quaternion m_capSizeRoll = Quaternion.Identity;

        public Spatial DamageFrontSpatial = new Spatial();
        public Spatial DamageBackSpatial = new Spatial();
        public Spatial DamageLeftSpatial = new Spatial();
        public Spatial DamageRightSpatial = new Spatial();

        public float ClothFold = 1.0f;
        /// <summary>
        /// The byte of ClothFold last sent by ExportSail or received by ImportSail; it starts at
        /// 10, which matches a ClothFold of 1.0.
        /// </summary>
        public byte ClothFoldSync = (byte)(1.0f * FoldMultiplier);
        public bool ClothFoldUpdateNeeded
        {
            get
            {
                // True only when the truncated byte would change. Folds of 0.51 and 0.58 both give
                // 5 and need no update, while 0.61 gives 6.
                return ClothFoldSync != ((byte)(ClothFold * FoldMultiplier));
            }
        }

        public bool SlamSail;

        public float CapsizePercent
        {
            get
            {
                // Stays 0 until a capsize starts, then grows with TimeSinceCapsized toward 1 at 60
                // s; for example, 15 s gives 0.25.
                return TimeSinceCapsized * MaxCapsizeTimeInv;
            }
        }

        public float ShipSpeed
        {
            get
            {
                return SpeedModifier + 1.0f;
            }
        }

        public float CoolDownSpeed
        {
            get
            {
                return CoolDownSpeedModifier + 1.0f;
            }
        }

        public Ship(PropFactory propFactory, PlayerInstance instance, ShipSpec data)
        {
            // Spec must be set before the loops below, because NestCount, NestPositions and the
            // side spec methods all read it. Stance already defaults to SailStance, so the initial
            // side defense includes the 1.2 sail-stance factor.
            m_instanceRef = new WeakReference(instance);
            Spec = data;

            HealthScaleModifier = 0.0f;
            DefenseScaleModifier = 0.0f;
            OffenseCannonScaleModifier = 0.0f;
            AccuracyCannonScaleModifier = 0.0f;
            AccuracyRifleScaleModifier = 0.0f;
            FireSpeedScaleModifier = 0.0f;
            SpeedModifier = 0.0f;
            CoolDownSpeedModifier = 0.0f;

            for (int i = 0; i < NestCount; i++)
            {
                Spatial spatial = new Spatial();
                // Each nest's local pose comes from the spec; UpdateProp later parents this
                // spatial to the hull prop so that it follows the hull.
                spatial.Rotation = MathUtil.CreateRotation(ref data.NestDirections[i], Vector3.UnitZ);
                spatial.Position = NestPositions[i];

                NestSpatials.Add(spatial);
                NestMinAngle[i] = 0.2f;

                NestProps.Add(propFactory.Create(NestTypeProps[(int)data.NestTypes[i]]));
                NestPropsShutter.Add(propFactory.Create(ShutterFlap));
            }

            for (int i = 0; i < MAXSIDES; i++)
            {
                // Health and defense are taken once here with every modifier at zero; UpdateLocal
                // overwrites these spec values each frame.
                SideInstance[i] = new ShipSideStats(SpecHealth((TargetSide)i), SpecDefense((TargetSide)i));
            }

            ShipProp = propFactory.Create(Spec.ShipModel);
            ShipPropDetail = propFactory.Create(Spec.ShipModelDetail);

            for (int i = 0; i < (int)ShipPoints.MAX; i++)
            {
                SpatialPoints[i] = new Spatial();
                HeightAttens[i] = 0.0f;
            }

            // Fills the list to its full five entries, so positions 0 to 4 can be assigned by
            // index without calling Add.
            for (int i = 0; i < MaxFoamTrailCount; i++)
            {
                FoamTrailPositions.Add(Vector3.Zero);
            }
        }

        public float SpecHealth(TargetSide side)
        {
            // The base value for the side is scaled by the health modifier; a base of 400 with
            // HealthScaleModifier 0.25 gives 500.
            return Spec.BaseHealth[(int)side] * (1.0f + HealthScaleModifier);
        }
        public float SpecDefense(TargetSide side)
        {
            // Sail stance raises defense by 20%. The product is clamped to [0.5, 2.0]: armor 0.25
            // with modifier 0.2 in sail stance gives 1.25 × 1.2 × 1.2 = 1.8, while armor 0.5 with
            // modifier 0.4 gives 2.52, clamped to 2.0.
            float stanceDefendMult = Stance == ShipStance.SailStance ? 1.2f : 1.0f;

            return MathUtil.Clamp((1.0f + Spec.BaseArmor[(int)side]) * (1.0f + DefenseScaleModifier) * stanceDefendMult, 0.5f, 2.0f);
        }

        /// <summary>
        /// Returns 0 when the nest has no crew. Otherwise the result has a floor of 0.5: a crew
        /// accuracy of 0.4 with no modifier in steady stance gives 0.4, raised to 0.5.
        /// </summary>
        public float Accuracy(int nestIdx)
        {
            CrewMember crew = GetCrew(nestIdx);
            if (crew == null)
            {
                return 0.0f;
            }

            float accuracyScale = NestTypes[nestIdx] == NestType.InfantryNest ? AccuracyRifleScaleModifier : AccuracyCannonScaleModifier;
            float stanceAccMult = Stance == ShipStance.SailStance ? 1.2f : 1.0f;

            return MathUtil.Max(crew.Accuracy * (1.0f + accuracyScale) * stanceAccMult, 0.5f);
        }
        public float Damage(int nestIdx)
        {
            CrewMember crew = GetCrew(nestIdx);
            if (crew == null)
            {
                return 0.0f;
            }

            // Infantry nests use the rifle modifier and every other nest type uses the cannon
            // modifier; the result has no floor or clamp.
            float offenseScale = NestTypes[nestIdx] == NestType.InfantryNest ? OffenseRifleScaleModifier : OffenseCannonScaleModifier;

            return crew.Damage * (1.0f + offenseScale);
        }

        public void NextStance()
        {
            // Steps through the ShipStance values in order and wraps to SteadyStance after the
            // last value before MAX; any stance change restarts the stance timer.
            if (Stance + 1 >= ShipStance.MAX)
            {
                Stance = ShipStance.SteadyStance;
            }
            else
            {
                Stance++;
            }
            TimeSinceStanceChange = 0.0f;
        }


        public bool LootShipValidChange(PlayerItems item, int change)
        {
            // A removal is allowed as long as the count stays at zero or above. An addition also
            // needs the weighted cargo after adding to stay strictly below the class capacity:
            // with load 90, item weight 5 and capacity 100, adding 1 (95) is allowed and adding 2
            // (100) is rejected.
            return m_lootShip[(int)item] + change >= 0 && (change < 0 || LootCapacity() + LootTable.BaseCapacity[(int)item]*change < ShipSpec.ShipCargoCapacity[(int)Spec.Class]);
        }

        public float LootCapacityPercent()
        {
            // Fraction of the class capacity in use; a weighted load of 45 in a 100-capacity class
            // gives 0.45.
            return (float)LootCapacity() / (float)ShipSpec.ShipCargoCapacity[(int)Spec.Class];
        }

        public float RepairWeakest(float amount)
        {
            // Finds the side with the lowest HealthPercent, with ties going to the lower index,
            // and repairs only that side. With percents 0.8, 0.3, 0.3 and 0.9, side 1 is repaired.
            int idx = 0;
            float percent = SideInstance[0].HealthPercent;

            for (int i = 1; i < Ship.MAXSIDES; i++)
            {
                if (SideInstance[i].HealthPercent < percent)
                {
                    percent = SideInstance[i].HealthPercent;
                    idx = i;
                }
            }

            float delta = SideInstance[idx].Repair(amount);


            // SyncOut is raised only when the repair changed something.
            if (delta > 0)
            {
                SyncOut = true;
            }
            return delta;
        }

        public float WeakestPercent
        {
            get
            {
                // Uses the same lowest-percent search as RepairWeakest but changes nothing.
                float percent = SideInstance[0].HealthPercent;

                for (int i = 1; i < Ship.MAXSIDES; i++)
                {
                    if (SideInstance[i].HealthPercent < percent)
                    {
                        percent = SideInstance[i].HealthPercent;
                    }
                }

                return percent;
            }
        }

        public float HealWeakest(float amount)
        {
            CrewMember weakest = null;
            // Starting the threshold at 100 means a crew member at 100 health or more is never
            // chosen; among equal values, the earliest nest wins.
            float percent = 100.0f;

            for (int i = 0; i < NestCount; i++)
            {
                CrewMember crew = GetCrew(i);
                if (crew != null && crew.Health < percent)
                {
                    percent = crew.Health;
                    weakest = crew;
                }
            }

            int delta = 0;

            if (weakest != null)
            {
                // The value ChangeHealth returns is cast to int before it is checked and returned.
                delta = (int)weakest.ChangeHealth(amount);

                if (delta > 0)
                {
                    SyncOut = true;
                }
            }
            return delta;
        }

        public float TakePhysicalDamage(TargetSide side, float dmg)
        {
            // Every side takes a quarter of the hit and the struck side takes three quarters more.
            // A hit of 100 calls Damage(25) on all four sides and then Damage(75) on the struck
            // side; the method returns the sum of the five results.
            float spreadLimitFire = dmg * Ship.MaxFireTime;
            float sideLimit = dmg * 0.75f;

            float delta = 0.0f;

            for (int i = 0; i < MAXSIDES; i++)
            {
                delta += SideInstance[i].Damage(spreadLimitFire);
            }
            delta += SideInstance[(int)side].Damage(sideLimit);

            if (delta > 0)
            {
                SyncOut = true;
            }
            return delta;
        }

        public float TakeInfantryDamage(TargetSide side, float dmg, out int nest)
        {
            // SyncOut is raised before it is known whether any crew was hurt.
            SyncOut = true;

            // The search starts at a random nest, scans forward for a nest on the struck side, and
            // then wraps from 0 up to the start. With 6 nests, start 4 and nests 1 and 5 on that
            // side, nest 5 is hit; if only nest 1 matched, the wrap finds it.
            int start = MathUtil.Rand(0, NestCount - 1);
            int idx = -1;
            for (int i = start; i < NestCount; i++)
            {
                if (NestSides[i] == side)
                {
                    idx = i;
                    break;
                }
            }
            if (idx < 0)
            {
                for (int i = 0; i < start; i++)
                {
                    if (NestSides[i] == side)
                    {
                        idx = i;
                        break;
                    }
                }
            }
            // When no nest faces the struck side, the random start nest takes the hit.
            if (idx < 0)
            {
                idx = start;
            }

            if (idx >= 0)
            {
                CrewMember crewMember = GetCrew(idx);
                if (crewMember != null)
                {
                    // Health drops by the damage truncated to an int: 12.9 removes 12, while the
                    // returned value stays 12.9.
                    crewMember.ChangeHealth(-(int)dmg);
                }
                else
                {
                    // An empty nest absorbs nothing, so the caller receives 0 damage.
                    dmg = 0.0f;
                }

                nest = idx;
            }
            else
            {
                nest = 0;
                dmg = 0.0f;
            }
            return dmg;

        }

        public bool HasLoot()
        {
            // True when any of the first eight counts is positive.
            for (int i = 0; i < 8; i++)
            {
                if (m_lootShip[i] > 0)
                {
                    return true;
                }
            }

            return false;
        }
        public int ExportLoot(ref LootBox loot)
        {
            // Copies the first eight counts into the loot box and returns their sum; the ship's
            // own counts are not cleared.
            int total = 0;
            for (int i = 0; i < 8; i++)
            {
                int count = m_lootShip[i];

                total += count;
                loot.LootCount[i] = count;
            }

            return total;
        }
        public int LootCapacity()
        {
            int total = 0;
            // Weighted cargo load, for example 3 items of weight 5 plus 2 of weight 10 gives 35.
            for (int i = 0; i < 11; i++)
            {
                total += LootTable.BaseCapacity[i] * m_lootShip[i];
            }
            return total;
        }

        public void ExportNetwork(BinaryWriter bw)
        {
            // Layout: the state as a byte, four floats for side health percent, a byte with the
            // spell count, then one type byte per active spell. ImportNetwork reads the same
            // order, and any exception is caught and dropped.
            try
            {
                bw.Write((byte)State);

                for (int i = 0; i < MAXSIDES; i++)
                {
                    bw.Write((float)SideInstance[i].HealthPercent);
                }

                int count = SpellsActive.Count;
                bw.Write((byte)count);
                for (int i = 0; i < count; i++)
                {
                    bw.Write((byte)SpellsActive[i].Type);

                }
            }
            catch
            {
            }
        }
        public void ImportNetwork(BinaryReader br)
        {
            try
            {
                // Assigning through the State setter means a changed state also raises SyncOut on
                // the receiving side.
                State = (ShipState)br.ReadByte();

                for (int i = 0; i < MAXSIDES; i++)
                {
                    SideInstance[i].HealthPercent = br.ReadSingle();
                }

                // The active spell list is replaced rather than merged: it is cleared and refilled
                // with only the types received.
                SpellsActive.Clear();
                byte count = br.ReadByte();
                SpellEvent spellEvent = new SpellEvent();
                for (int i = 0; i < count; i++)
                {
                    spellEvent.Type = (SpellType)br.ReadByte();
                    SpellsActive.PushBack(spellEvent);
                }
            }
            catch
            {
            }
        }


        public void ExportLoot(BinaryWriter bw)
        {
            try
            {
                for (int i = 0; i < 8; i++)
                {
                    // Each of the first eight counts is written as a signed 16-bit value, so
                    // counts outside −32768..32767 do not round-trip.
                    bw.Write((short)m_lootShip[i]);
                }

            }
            catch
            {
            }
        }
        public void ImportLoot(BinaryReader br)
        {
            try
            {
                for (int i = 0; i < 8; i++)
                {
                    m_lootShip[i] = (int)br.ReadInt16();
                }
            }
            catch
            {
            }
        }

        public void ExportSail(BinaryWriter bw)
        {
            try
            {
                // The fold is truncated to tenths, so 0.99 is sent as 9. Storing the sent byte
                // makes ClothFoldUpdateNeeded false until the fold changes by enough to alter it.
                byte fold = (byte)(ClothFold * FoldMultiplier);
                ClothFoldSync = fold;
                bw.Write(fold);
            }
            catch
            {
            }
        }
        public void ImportSail(BinaryReader br)
        {
            try
            {
                // The received byte goes only into ClothFoldSync; ClothFold itself is not set
                // here.
                byte fold = br.ReadByte();
                ClothFoldSync = fold;
            }
            catch
            {
            }
        }

        public void ResetMovement()
        {
            // physics
            SetSpeedPercent = 0.0f;
            Velocity = Vector3.Zero;
            Accel = Vector3.Zero;
            CollisionForce = Vector3.Zero;
            AngularVelocity = Vector3.Zero;
            LinearForce = Vector3.Zero;
            Torque = Vector3.Zero;

            ForceForward = 0.0f;
            AccelImpulse = Vector3.Zero;
            RotationImpulse = Vector3.Zero;
            SetTurnIntensity = 0.0f;
            TurnRotIntensity = 0.0f;

            SailVelocityPoint = Vector3.Zero;

            for (int i = 0; i < 6; i++)
            {
                ForcePoints[i] = Vector3.Zero;
                HeightAttens[i] = 0.0f;
            }

            for (int i = 0; i < TrailCount; i++)
            {
                TrailVis[i] = 0.0f;
            }
            // Setting the timer to TrailTime makes the next UpdateLocal pass the 20 s limit, so a
            // trail point is added or refreshed at once.
            m_timeSinceTrail = TrailTime;
        }

        public void SetSpecs(PropFactory propFactory, ShipSpec spec, ClothSystem cloth)
        {
            // Swaps in a new spec. All per-nest props, poses, fire timers, targets and range flags
            // are rebuilt from it, the hull props are recreated, and the cloth is rebuilt. The
            // side stats keep their objects and get new spec values on the next UpdateLocal.
            Spec = spec;
            NestProps.Clear();
            NestPropsShutter.Clear();
            NestSpatials.Clear();
            for (int i = 0; i < NestCount; i++)
            {
                Spatial spatial = new Spatial();
                spatial.Rotation = MathUtil.CreateRotation(ref spec.NestDirections[i], Vector3.UnitZ);
                spatial.Position = NestPositions[i];

                NestSpatials.Add(spatial);
                NestTimeSinceFire[i] = 0.0f;
                NestMinAngle[i] = 0.2f;
                NestTargets[i] = new GlobalID(0);
                NestInRange[i] = false;

                NestProps.Add(propFactory.Create(NestTypeProps[(int)spec.NestTypes[i]]));
                NestPropsShutter.Add(propFactory.Create(ShutterFlap));
            }

            // The cloth is registered under the old hull prop's spatial, so it must be removed
            // before ShipProp is replaced, or that entry could no longer be reached.
            cloth.Remove(ShipProp.Spatial);
            ShipProp = propFactory.Create(Spec.ShipModel);
            ShipPropDetail = propFactory.Create(Spec.ShipModelDetail);

            SetCloth(cloth, true, true);

            // All three sync flags are raised, so spec, state and loot are all sent again.
            SyncOutSpec = true;
            SyncOut = true;
            SyncOutLoot = true;
        }

        public void SetCloth(ClothSystem cloth, bool enable, bool forceRecreate)
        {
            // Existing cloth on the hull is always removed first. If enable is true but
            // forceRecreate is false, nothing is added back.
            cloth.Remove(ShipProp.Spatial);

            if (enable)
            {
                if (forceRecreate)
                {
                    Handle<Material> flagMat = FlagFactionMaterial[(int)Instance.Faction];
                    Handle<Material> sailMat = SailFactionMaterial[(int)Instance.Faction];

                    for (int i = 0; i < Spec.SailCount; i++)
                    {
                        // Each sail takes four consecutive SailPositions: sail 0 uses entries 0–3
                        // and sail 1 uses entries 4–7.
                        int sailIdx = i * 4;
                        Vector3 p0 = Spec.SailPositions[sailIdx + 0];
                        Vector3 p1 = Spec.SailPositions[sailIdx + 1];
                        Vector3 p2 = Spec.SailPositions[sailIdx + 2];
                        Vector3 p3 = Spec.SailPositions[sailIdx + 3];
                        cloth.Add(ShipProp.Spatial, ClothType.Sail, sailMat, p0, p1, p2, p3);
                    }

                    // One flag is added after the sails, using the first four FlagPositions.
                    cloth.Add(ShipProp.Spatial, ClothType.Flag, flagMat,
                            Spec.FlagPositions[0], Spec.FlagPositions[1], Spec.FlagPositions[2], Spec.FlagPositions[3]);
                }
            }
        }

        public void LootShipReset()
        {
            // Clears the first eight item counts.
            for (int i = 0; i < 8; i++)
            {
                m_lootShip[i] = 0;
            }
        }

        public int LootShip(PlayerItems item)
        {
            return m_lootShip[(int)item];
        }
        public void LootShip(PlayerItems item, int change)
        {
            // Applies the change without checking range or capacity; those rules are tested in
            // LootShipValidChange. SyncOutLoot is raised even when the change is 0.
            m_lootShip[(int)item] += change;
            SyncOutLoot = true;
        }

        /// <summary>
        /// The wake trail is a ring buffer of 100 locations, each with a visibility that fades over
        /// time.
        /// </summary>
        public static int TrailCount = 100;
        public static float TrailCountInv = 1.0f / TrailCount;
        public WorldLocation[] TrailLoc = new WorldLocation[TrailCount];
        public float[] TrailVis = new float[TrailCount];

        private static float TrailTime = 20.0f; // seconds
        /// <summary>
        /// Fade per second is 1/(20 × 100) = 0.0005. A point set to 1 reaches zero after 2000 s,
        /// the time it takes to lay 100 points at the 20 s interval.
        /// </summary>
        private static float TrailSubTime = (1.0f / TrailTime) * TrailCountInv;
        private float m_timeSinceTrail = TrailTime;
        private int m_trailIndex;

        /// <summary>
        /// Flags raised whenever spec, state or loot data changes; they start true so a new ship is
        /// sent in full.
        /// </summary>
        public bool SyncOutSpec = true;
        public bool SyncOut = true;
        public bool SyncOutLoot = true;
        public void UpdatePoints()
        {
            Quaternion rot = this.Spatial.Rotation;
            Vector3 pos = this.Spatial.Position;

            for (int i = 0; i < (int)ShipPoints.MAX; i++)
            {
                SpatialPoints[i].Rotation = rot;
                // Each hull point is the ship position plus the spec's hull offset rotated by the
                // ship's rotation.
                SpatialPoints[i].Position = pos + Vector3.Transform(Spec.HullPositions[i], rot);
            }

        }

        public void UpdateProp(WorldLocation viewLocation, World world, bool visible)
        {
			Vector3 localPos;
			// The ship location is taken relative to the viewer's sector, so prop positions are
			// local to the viewer.
			viewLocation.RelativePositionToSectorCenterWrap(ref Location, out localPos);
            Vector3 dir = localPos - viewLocation.PositionInSection;
            float lenSqr = dir.LengthSquared();
            // Hides the ship beyond 500 units from the viewer, where lenSqr is 250000.
            visible &= lenSqr < 500 * 500;

            float height = world.GetWorldHeight(ref localPos, true);
            float upExtent = Spec.ExtentsUp;

            // For the local player's ship, capsize sinking and tilt apply only while the state is
            // CapSized, and no height clamp is used.
            if (this.Instance.LocalInstance)
            {
                Quaternion orientation = this.Spatial.Rotation;
                {
                    if (State == ShipState.CapSized)
                    {
                        float easedCPercent = CapsizePercent * CapsizePercent;
                        // Sinking is ExtentsUp × (p² + min(8p, 1)). At p = 0.0625 this gives about
                        // 0.504 ExtentsUp, and at p = 0.25 it gives 1.0625, so most of the drop
                        // happens in the first 7.5 s and then continues slowly.
                        localPos.Z -= Spec.ExtentsUp * (easedCPercent + MathUtil.Saturate(CapsizePercent*8));
                        // The tilt blends from the current rotation toward the rotation combined
                        // with the random capsize roll, by the capsize fraction.
                        orientation = Quaternion.Lerp(orientation, orientation * m_capSizeRoll, CapsizePercent);
                    }
                }

                ShipProp.Spatial.Position = localPos;
                ShipProp.Spatial.Rotation = orientation;

                ShipPropDetail.Spatial.Position = localPos;
                ShipPropDetail.Spatial.Rotation = orientation;


            }
            else
            {
                // Remote ships are kept near the water surface: with height 0 and ExtentsUp 4, Z
                // is clamped to [−4, 2].
                localPos.Z = MathUtil.Clamp(localPos.Z, height - upExtent, height + upExtent * 0.5f);
                Quaternion orientation = this.Spatial.Rotation;

                // Remote ships use the capsize timer rather than State, so sinking follows the
                // timer value.
                if (CapsizePercent > 0.000001f)
                {
                    float easedCPercent = CapsizePercent * CapsizePercent;
                    localPos.Z -= Spec.ExtentsUp * (easedCPercent + MathUtil.Saturate(CapsizePercent * 8));
					orientation = Quaternion.Lerp(orientation, orientation * m_capSizeRoll, CapsizePercent);
                }

                ShipProp.Spatial.Position = localPos;
                ShipProp.Spatial.Rotation = orientation;

                ShipPropDetail.Spatial.Position = localPos;
                ShipPropDetail.Spatial.Rotation = orientation;
            }

		
				// Pushes the current sail fold to the cloth every frame.
				world.Cloth.SetFold(ShipProp.Spatial, ClothFold);

            ShipPropDetail.Visible = visible;
            ShipProp.Visible = visible;

            for (int i = 0; i < NestCount; i++)
            {
                // parent nests to cap
                NestSpatials[i].Parent = ShipProp.Spatial;

                {
                    Vector3 pos;
                    Quaternion rot;
                    {
                        Transform t = NestSpatials[i].World;
                        pos = t.Position;
                        rot = NestSpatials[i].World.Rotation;
                    }
                    NestPropsShutter[i].Spatial.Position = pos;
                    NestPropsShutter[i].Spatial.Rotation = rot;
                    // Armor nests never show a shutter flap.
                    NestPropsShutter[i].Visible = !(NestTypes[i] == NestType.Armor) && visible;

                    // The recoil motion is only animated within 100 units of the viewer; farther
                    // away, nests sit at their rest pose.
                    if (lenSqr < 100 * 100)
                    {
                        Vector3 fireDir = Vector3.Transform(Vector3.UnitY, rot);

                        // At 0 s since firing, invdtf is 1 and diff is 1. At 0.5 s with a 2 s fire
                        // time, (0.25 + 0.0625)² ≈ 0.098. When fully reloaded, diff is back to 1.
                        float dtv = MathUtil.Saturate(NestTimeSinceFire[i] / ShipSpec.BaseFireTime[(int)NestTypes[i]]);
                        float invdtf = MathUtil.Saturate(1.0f - NestTimeSinceFire[i]);
						float diff = MathUtil.Saturate((invdtf * invdtf) + (dtv * dtv));
						diff *= diff;

                        // A nest with no crew, or with a knocked-out crew, is pulled fully in; a
                        // crewed nest with no target sits at three quarters.
                        if (!CrewReady(i))
                        {
                            diff = 0.0f;
                        }
                        else if (NestTargets[i].ID == 0)
                        {
                            diff *= 0.75f;
                        }

                        switch (NestTypes[i])
                        {
                            case NestType.InfantryNest:
                                break;
                            case NestType.Cannon:
                                // A cannon moves 0.5 × (diff − 0.3) along its fire direction:
                                // −0.15 with no crew, +0.35 when ready, and about −0.10 just after
                                // firing.
                                pos += fireDir * 0.5f * (diff - 0.3f);
                                break;
                            case NestType.Bombard:
                                pos += fireDir * 0.4f * (diff - 0.5f);
                                break;
                            case NestType.Armor:
                                // Armor is pushed out by a fixed 0.25 and infantry nests do not
                                // move.
                                pos += fireDir * 0.25f;
                                break;
                        }
                    }
                    NestProps[i].Spatial.Position = pos;
                    NestProps[i].Spatial.Rotation = rot;
                    NestProps[i].Visible = visible;
                }
            }

        }

        /// <summary>
        /// Unlike TakePhysicalDamage, the full amount hits all four sides; the return is the sum of
        /// what each side reports.
        /// </summary>
        public float TakeDamage(float dmg)
        {
            float delta = 0.0f;

            for (int i = 0; i < MAXSIDES; i++)
            {
                delta += SideInstance[i].Damage(dmg);
            }

            if (delta > 0)
            {
                SyncOut = true;
            }
            return delta;
        }

        public int GetCrewID(int nestIdx)
        {
            return Spec.CrewMemberID[nestIdx];
        }
        /// <summary>
        /// Returns null when the spec's crew id no longer exists on the character, which makes
        /// Accuracy and Damage return 0 and CrewReady return false.
        /// </summary>
        public CrewMember GetCrew(int nestIdx)
        {
            int uid = Spec.CrewMemberID[nestIdx];

            if (!Instance.Character.CrewMemberExists(uid))
            {
                return null;
            }

            return Instance.Character.GetCrew(uid);
        }


        public bool NestReadyToFire(int nestIdx)
        {
            // Armor never fires. The wait is strict: with a fire time of 2, more than 2 s must
            // have passed since the last shot.
            return NestTypes[nestIdx] != NestType.Armor && CrewReady(nestIdx) && NestTimeSinceFire[nestIdx] > ShipSpec.BaseFireTime[(int)NestTypes[nestIdx]];
        }

        public bool CrewReady(int nestIdx)
        {
            CrewMember crew = GetCrew(nestIdx);
            return crew != null && !crew.KnockedOut;
        }

        public bool ReadyToFireSide(bool port)
        {
            // Port checks left-facing nests and starboard checks right-facing ones; front and back
            // nests count for either side.
            for (int i = 0; i < NestCount; i++)
            {
                if (NestIsOnSelectedSide(i, port, !port) && NestReadyToFire(i))
                {
                    return true;
                }
            }
            return false;
        }

        public float VelocityMax
        {
            get
            {
            	// With SpeedModifier 0.2, a base of 20 and a tack modifier of 1, sail stance gives
            	// 1.2 × 20 × 0.5 = 12.
            	return ShipSpeed * Spec.BaseMaxVelocity * TackSpeedModifier * (Stance == ShipStance.SailStance ? 0.5f : 1.0f);
            }
        }

        public float VelocityPercent
        {
            get
            {

                // Rotates the velocity into the ship's local frame using the inverse rotation,
                // then divides the local Y part by VelocityMax. The result is negative when moving
                // backward and can exceed 1; a VelocityMax of 0 gives infinity or NaN.
                Quaternion rot = this.Spatial.Rotation;
                rot.Conjugate();
                Vector3 lVel = Vector3.Transform(Velocity, rot);
                float vMult = lVel.Y / VelocityMax;

                return vMult;
            }
        }



        /// <summary>
        /// Turns a direction into a point on the ship's bounding box. Both forward and backward
        /// directions are scaled by the front length, then Y is clamped to the front or back extent
        /// (dinghies use half the front and three quarters of the back). For example, (1,0,0) with
        /// front 30 and width 8 becomes X = 8.
        /// </summary>
        public static void GetEdge(Ship ship, ref Vector3 dir)
        {
            ShipSpec spec = ship.Spec;

            dir *= spec.ExtentsLengthFront;

            if (dir.Y >= 0)
            {
                float limit = spec.ExtentsLengthFront;
                if (spec.Class == ShipClass.Dinghy)
                {
                    limit *= 0.5f;
                }
                if (dir.Y > limit)
                {
                    dir.Y = limit;
                }
            }
            else
            {
                float limit = -spec.ExtentsLengthBack;
                if (spec.Class == ShipClass.Dinghy)
                {
                    limit *= 0.75f;
                }
                if (dir.Y < limit)
                {
                    dir.Y = limit;
                }
            }

            float lim = spec.ExtentsWidthSide;
            // Z is always replaced with three quarters of the up extent, whatever the input.
            dir.Z = spec.ExtentsUp * 0.75f;
            if (dir.X > lim)
            {
                dir.X = lim;
            }
            else if (dir.X < -lim)
            {
                dir.X = -lim;
            }

        }
        /// <summary>
        /// Front and back nests count whenever either side is firing; left and right nests count
        /// only for their own flag.
        /// </summary>
        public bool NestIsOnSelectedSide(int nestIdx, bool firingLeft, bool firingRight)
        {
            bool hit = false;

            switch (NestSides[nestIdx])
            {
                case TargetSide.Front:
                    if (firingLeft || firingRight)
                    {
                        hit = true;
                    }
                    break;
                case TargetSide.Right:
                    if (firingRight)
                    {
                        hit = true;
                    }
                    break;
                case TargetSide.Left:
                    if (firingLeft)
                    {
                        hit = true;
                    }
                    break;
                case TargetSide.Back:
                    if (firingLeft || firingRight)
                    {
                        hit = true;
                    }
                    break;
            }

            return hit;

        }

        public bool FireNestAndEffects(World world, int nestIdx, bool whiff)
        {
            // Returns false with no effects when the nest is not ready; otherwise the muzzle
            // effect depends on the nest type, with rifle used for any type other than cannon or
            // bombard.
            if (!NestReadyToFire(nestIdx))
            {
                return false;
            }
            if (NestTypes[nestIdx] == NestType.Cannon)
            {
                world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_Cannon, Instance, (uint)nestIdx);
            }
            else if (NestTypes[nestIdx] == NestType.Bombard)
            {
                world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_Howitzer, Instance, (uint)nestIdx);
            }
            else
            {
                world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_Rifle, Instance, (uint)nestIdx);
            }

            if (whiff)
            {
                if (NestTypes[nestIdx] == NestType.Cannon || NestTypes[nestIdx] == NestType.Bombard)
                {
                    Vector3 nestPos = NestSpatials[nestIdx].Position;
                    // A missed cannon or bombard shot splashes 30–60 units ahead of the nest,
                    // jittered by up to 5 units in X and Y.
                    Vector3 offset = NestSpatials[nestIdx].Forward * MathUtil.Rand(30.0f, 60.0f);
                    Vector3 randDir = new Vector3(MathUtil.Rand(-5f, 5f), MathUtil.Rand(-5f, 5f), 0.0f);

                    Vector3 whiffPos = nestPos + offset + randDir;

                    world.EffectsNetHandler.CreateFXOnSurface(EffectsNetworkHandler.FXC_WaterImpactCannon, whiffPos);
                }
            }
            // The fire timer resets only after a successful shot, which also restarts the recoil
            // curve in UpdateProp.
            NestTimeSinceFire[nestIdx] = 0.0f;

            return true;
        }

        public TargetSide[] NestSides
        {
            get
            {
                return Spec.NestSides;
            }
        }

        public Vector3[] NestDirections
        {
            get
            {
                return Spec.NestDirections;
            }
        }

        public Vector3[] NestPositions
        {
            get
            {
                return Spec.NestPositions;
            }
        }

        public NestType[] NestTypes
        {
            get
            {
                return Spec.NestTypes;
            }
        }

        public int NestCount
        {
            get
            {
                return Spec.NestCount;
            }
        }

        public void UpdateLocal(RunTime runTime, World world)
        {
            // Advances every nest fire timer and both side fire timers by the frame time.
            for (int i = 0; i < NestCount; i++)
            {
                NestTimeSinceFire[i] += runTime.FrameTime;
            }
            LastFireTimeLeft += runTime.FrameTime;
            LastFireTimeRight += runTime.FrameTime;

            // Runs before the side specs are recomputed, so any modifiers it sets this frame are
            // used by SpecDefense and SpecHealth below.
            SpellProcessor.UpdateStats(Instance.GlobalID, this, Instance.InCombat);


            for (int i = 0; i < MAXSIDES; i++)
            {
                float defense = SpecDefense((TargetSide)i);
                float health = SpecHealth((TargetSide)i);
                SideInstance[i].HealthSpec = health;
                SideInstance[i].DefenseSpec = defense;
            }

            TimeSinceStanceChange += runTime.FrameTime;


            if (State != ShipState.CapSized)
            {
            	// While not capsized, the capsize timer is held at zero, so CapsizePercent reads
            	// 0.
            	TimeSinceCapsized = 0.0f;
            	
                bool capsize = false;
                for (int i = 0; i < MAXSIDES; i++)
                {
                    if (SideInstance[i].Health <= 0)
                    {
                        capsize = true;
                    }
                }

                if (capsize)
                {
                    // A random tilt mixes a pitch and a roll, each blended with a weight of
                    // 0.1–0.2 and a random sign.
                    m_capSizeRoll = Quaternion.Lerp(MathUtil.BackHalfRoll, MathUtil.FrontHalfRoll, MathUtil.Rand(0.1f, 0.2f) * MathUtil.RandSign());
                    m_capSizeRoll *= Quaternion.Lerp(MathUtil.LeftHalfRoll, MathUtil.RightHalfRoll, MathUtil.Rand(0.1f, 0.2f) * MathUtil.RandSign());

                    // Setting State raises SyncOut, so the capsize is sent out.
                    State = ShipState.CapSized;

                    Instance.EventCapsized();

                    world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_HornBattle, Instance);
                }
            }
            else if (TimeSinceCapsized < Ship.MaxCapsizeTime)
            {
                // Capsize time grows until it reaches 60 s and then stops; the last frame can
                // overshoot by up to one frame time.
                TimeSinceCapsized += runTime.FrameTime;
            }

            float elapsedFade = runTime.FrameTime * TrailSubTime;
            for (int i = 0; i < TrailCount; i++)
            {
                // Each visible point fades; once at or below zero it stops changing, possibly
                // slightly below zero.
                if (TrailVis[i] > 0.0f)
                {
                    TrailVis[i] -= elapsedFade;
                }
            }


            float distFromLastTrailSqr = TrailLoc[m_trailIndex].RelativePositionWrap(Location).LengthSquared();

            float newTrailTime = m_timeSinceTrail + runTime.FrameTime;
            // A trail step happens after 20 s, or at once if the ship is more than 100 units from
            // the last point. If it is more than 10 units away, the next ring slot (wrapping 99 to
            // 0) takes the current location; otherwise the last point is just set fully visible
            // again.
            if (newTrailTime > TrailTime || distFromLastTrailSqr > (100.0f * 100.0f))
            {
                newTrailTime = 0.0f;
                if (distFromLastTrailSqr > (10.0f * 10.0f))
                {
                    int idx = m_trailIndex + 1;
                    if (idx >= TrailCount)
                    {
                        idx = 0;
                    }
                    TrailLoc[idx] = Location;
                    TrailVis[idx] = 1.0f;
                    m_trailIndex = idx;
                }
                else
                {
                    TrailVis[m_trailIndex] = 1.0f;
                }
            }
            m_timeSinceTrail = newTrailTime;
        }

		public bool Beachable(World world)
		{
			// Only an idle or exploring ship can beach.
			if (State != ShipState.Idle && State != ShipState.Exploring)
			{
				return false;
			}
			
			WorldSector sector = world.GetSector(Location);
			Vector3 localPos = Location.PositionInSection;

			Town town = sector.Town;
			if (town != null && town.TownSize > 0)
			{
			    Building blockOwned = null;
			    if (blockOwned != null)
			    {
				    Vector3 bDist = localPos - blockOwned.Prop.Spatial.Position;
				    if (bDist.LengthSquared() < (50*50))
				    {
						return false;
				    }
			    }

				// Beaching is refused within 250 units of the dock that GetBuilding returns for
				// this position.
				Building block = town.GetBuilding(localPos, BuildingTypes.Dock);
				if (block != null)
				{
					Vector3 bDist = localPos - block.Prop.Spatial.Position;
	   				if (bDist.LengthSquared() < (250 * 250))
	 				{
						return false;
					}
				}
			}

			bool isIsland = WorldMap.IsIsland(sector.SectionType);
			// Probes the terrain 75 and then 175 units from the ship toward the origin of the
			// section's coordinates; both heights must be above zero, and the sector must be an
			// island type.
			Vector3 dir = -localPos;
			MathUtil.Normalize(ref dir);
			localPos += dir * 75.0f;
			float beachHeight = sector.Terrain.GetSmoothHeight(localPos);
			localPos += dir * 100.0f;
			float beachHeight1 = sector.Terrain.GetSmoothHeight(localPos);

			return isIsland &&
					beachHeight > 0.00f &&
					beachHeight1 > 0.00f;
		}

        public bool Dockable(World world)
        {
            // Only an idle or docked ship can dock, and only inside a friendly town's dock area.
            if (State != ShipState.Idle && State != ShipState.Docked)
            {
                return false;
            }

            return DockableArea(world);
        }
		
		public bool DockableArea(World world)
		{
			WorldSector sector = world.GetSector(Location);
			
			bool friendly = false;
			bool canDock = false;
			// A missing sector, no town, an unfriendly town, a town of size 0 or a position
			// outside the dock area all give false.
			if (sector != null)
			{
				Town town = sector.Town;
				friendly = town != null && town.IsFriendly(Instance);
				
				int size = town != null ? town.TownSize : 0;
				if (size > 0)
				{
					Vector3 localPos;
					// The position is taken relative to the sector's center before being tested
					// against the town's dock area.
					sector.SectorPosition.RelativePositionToSectorCenterWrap(ref Location, out localPos);
					canDock = town.DockableArea.Intersects(localPos);
				}
				
			}
             return friendly && canDock;
		}

        public bool CanLoot(World world)
        {
            // Only an idle or looting ship can loot, and only near a loot box.
            if (State != ShipState.Idle && State != ShipState.Looting)
            {
                return false;
            }

            return world.LootMan.IsNearLootBox(Location);
        }
    }
}
