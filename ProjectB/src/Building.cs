/*
 * Models a town building as a combat target with two health pools: structural Health, bounded by
 * MaxHealth, and a separate infantry pool capped at 200. The damage and repair methods divide or
 * clamp incoming amounts against these pools. The many *Modifier properties become 1 + modifier
 * scale factors. The per-side health values given to targeting code come from MinPercent, the
 * weaker of the two pools. The constructor ties the building to its town through a weak reference
 * and derives its network ID from the town's section; SetStats sets name and health, Reset returns
 * it to an inactive default, and Export and Import carry only KnockedOut and Health.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.IO;

namespace ProjectB
{
    public class Building : Targetable, Attackable
    {
        /// <summary>
        /// The constructor creates every building's prop from the first entry, so reordering this
        /// array changes the initial model of each new building.
        /// </summary>
        static public Handle<Prop>[] BuildingPropNames = new Handle<Prop>[]
        { 
            new Handle<Prop>("prp_dock_large"),
            new Handle<Prop>("prp_dock_large_detail"),
            new Handle<Prop>("prp_dock"),
            new Handle<Prop>("prp_dock_detail"),
            new Handle<Prop>("prp_building_hall"),
            new Handle<Prop>("prp_building_market"),
            new Handle<Prop>("prp_building_inn"),
            new Handle<Prop>("prp_building_house"),
            new Handle<Prop>("prp_building_bunker")
        };

        /// <summary>
        /// Cap for the infantry pool that HealthInfantryPercent, TakeInfantryDamage and HealWeakest
        /// scale or clamp against; unlike MaxHealth, SetStats does not change it.
        /// </summary>
        const float InfantryMaxHealth = 200f;
        static readonly string BuildingTempName = "Building";
        public static readonly int NetworkID = 255;

        public bool Active;
        public bool Attackable;
        public GlobalID ID;
        public WorldLocation BuildingLocation;
        public PropEntity Prop;

        /// <summary>
        /// Weak, so the building does not keep its town alive; once the town is collected,
        /// ParentTown returns null and Faction and SpellsActive would throw NullReferenceException.
        /// </summary>
        WeakReference m_parentTown;
        public Town ParentTown
        {
            get { return (Town)m_parentTown.Target; }
            set { m_parentTown.Target = value; }
        }
        public BuildingTypes BuildingKind;
        public SpecificBuildings SpecificBuilding;

        string m_buildingName;
        public float MaxHealth;
        public float Health;
        /// <summary>
        /// Independent of Health: TakeInfantryDamage lowers it and HealWeakest restores it, within
        /// 0 to InfantryMaxHealth.
        /// </summary>
        public float InfantryHealth; // kind of a hack

        /// <summary>
        /// The setter clamps the fraction to 0..1 before scaling, so with MaxHealth 100 a value of
        /// 1.5 stores 100 and 0.25 stores 25; the getter divides by MaxHealth, which must be
        /// nonzero.
        /// </summary>
        public float HealthPercent
        {
            set { Health = MathUtil.Clamp(value, 0, 1) * MaxHealth; }
            get { return Health / MaxHealth; }
        }
        /// <summary>
        /// The weaker of the infantry and structural fractions, e.g. 0.9 and 0.4 give 0.4;
        /// HealthLeft, HealthRight and HealthFront are derived from it.
        /// </summary>
        public float MinPercent 
        { 
            get 
            { 
                return MathUtil.Min(HealthInfantryPercent, HealthPercent); 
            } 
        }
        /// <summary>
        /// Same clamp-then-scale pattern as HealthPercent but against the fixed 200 cap, so setting
        /// 0.5 stores 100.
        /// </summary>
        public float HealthInfantryPercent
        {
            set { InfantryHealth = MathUtil.Clamp(value, 0, 1) * InfantryMaxHealth; }
            get { return InfantryHealth / InfantryMaxHealth; }
        }

        public float m_lastShootTime;
        public bool ShotReady;

        bool m_knockedOut;
        public bool KnockedOut
        {
            get { return m_knockedOut; }
            set { m_knockedOut = value; }
        }

        /// <summary>
        /// Each *Modifier is an additive offset around zero that the getters below turn into 1 +
        /// modifier, so the default 0 leaves a stat unchanged and 0.25 means 25% more.
        /// </summary>
        public float DefenseScaleModifier { get; set; }
        public float HealthScaleModifier { get; set; }

        public float HealScaleModifier { get; set; }
        public float RepairScaleModifier { get; set; }

        public float OffenseCannonScaleModifier { get; set; }
        public float OffenseRifleScaleModifier { get; set; }

        public float AccuracyCannonScaleModifier { get; set; }
        public float AccuracyRifleScaleModifier { get; set; }

        public float FireSpeedScaleModifier { get; set; }
        public float CoolDownSpeedModifier { get; set; }

        public float SpeedModifier { get; set; }

        public float DodgePercent { get; set; }
        public float BaseDodgePercent { get { return 1f; } }
        public bool DisabledWeapons { get; set; }
        /// <summary>
        /// Infantry nests use the rifle accuracy modifier and every other nest type the cannon one,
        /// e.g. AccuracyRifleScaleModifier 0.2 gives 1.2 for an InfantryNest.
        /// </summary>
        public float HitChance(NestType nestType)
        {
            float hitChanceAdjust = (nestType == NestType.InfantryNest) ? AccuracyRifleScaleModifier : AccuracyCannonScaleModifier;
            return 1f + hitChanceAdjust;
        }
       
        public float DamageCannonScale
        {
            get
            {
                return 1f + OffenseCannonScaleModifier;
            }
        }
        public float DamageRifleScale
        {
            get
            {
                return 1f + OffenseRifleScaleModifier;
            }
        }

        public float HealthScale
        {
            get
            {
                return 1f + HealthScaleModifier;
            }
        }
        /// <summary>
        /// Divisor in both damage methods: a modifier of 1 gives 2 and halves incoming damage, and
        /// the modifier must stay above -1 for the divisor to remain positive.
        /// </summary>
        public float DefenseScale
        {
            get
            {
                return 1f + DefenseScaleModifier;
            }
        }
        public float FireSpeedScale
        {
            get
            {
                return 1f + FireSpeedScaleModifier;
            }
        }
        public float CoolDownSpeedScale
        {
            get
            {
                return 1f + CoolDownSpeedModifier;
            }
        }

        public float GeneralSpeedScale
        {
            get
            {
                return 1f + SpeedModifier;
            }
        }

        /// <summary>
        /// The building starts inactive and not attackable, as a Flavor inn with 100 of 100 health
        /// and a full infantry pool.
        /// </summary>
        public Building(Town parentTown, PropFactory propFactory, int id)
        {
            // Must exist before the ParentTown setter below assigns through it.
            m_parentTown = new WeakReference(null);
            Active = false;
            Attackable = false;
            BuildingLocation = parentTown.Location;
            ParentTown = parentTown;
            // Packs the section index above the low 8 bits: section 3 with id 5 gives (3 << 8) + 5
            // = 773, so ids 0 to 255 stay distinct per section.
            ID = new GlobalID(NetworkID, TargetableType, (ParentTown.Location.SectionIdx << 8) + id);

            BuildingKind = BuildingTypes.Flavor;
            SpecificBuilding = SpecificBuildings.Inn;

            Health = 100;
            MaxHealth = 100;
            InfantryHealth = InfantryMaxHealth;

            Prop = propFactory.Create(BuildingPropNames[0]);
            // randomly seed shoot time
            m_lastShootTime = MathUtil.Rand(0.0f, 4.0f);

            KnockedOut = false;

            m_buildingName = BuildingTempName;
        }

        /// <summary>
        /// Sets MaxHealth and Health together, which also restores full structural health; the
        /// infantry pool is left as it is.
        /// </summary>
        public void SetStats(string name, float maxHealth)
        {
            m_buildingName = name;
            Health = maxHealth;
            MaxHealth = maxHealth;
        }

        /// <summary>
        /// Name, InfantryHealth, KnockedOut and the modifiers keep their current values.
        /// </summary>
        public void Reset()
        {
            Active = false;
            BuildingKind = BuildingTypes.Flavor;
            SpecificBuilding = SpecificBuildings.Inn;
            Prop.Visible = false;

            Health = MaxHealth;
        }

        /// <summary>
        /// Import must read these two values in the same order; any new field has to be added to
        /// both methods at matching positions.
        /// </summary>
        public void Export(BinaryWriter bw)
        {
            bw.Write(KnockedOut);
            PackedData.WriteHalf(bw, Health);
        }

        public void Import(BinaryReader br)
        {
            KnockedOut = br.ReadBoolean();
            Health = PackedData.ReadHalf(br);
        }

        #region Targetable Interface

        public TargetableFlag TargetableType { get { return TargetableFlag.Building; } }
        public GlobalID GlobalID { get { return ID; } }

        public Faction Faction { get { return ParentTown.Faction; } }

        public string Name { get { return m_buildingName; } }

        public WorldLocation Location { get { return BuildingLocation; } }

        public Spatial Spatial { get { return Prop.Spatial; } }

        /// <summary>
        /// Maps MinPercent from 0..1 into 0.5..1, e.g. 0.4 gives 0.7; the setter discards its
        /// value.
        /// </summary>
        public float HealthLeft
        {
            get
            {
                return 0.5f * MinPercent + 0.5f;
            }
            set
            {
            }
        }

        public float HealthRight
        {
            get
            {
                return 0.5f * MinPercent + 0.5f;
            }
            set
            {
            }
        }
        /// <summary>
        /// Front reports MinPercent directly, so it is the only side that can reach 0.
        /// </summary>
        public float HealthFront
        {
            get
            {
                return MinPercent;
            }
            set
            {
            }
        }
        public float HealthBack
        {
            get
            {
                return 1.0f;
            }
            set
            {
            }
        }

        public Deque<SpellEvent> SpellsActive { get { return ParentTown.SpellsActive; } }
        #endregion

        #region Attackable Interface

        /// <summary>
        /// The scaled amount is returned even when it exceeds the health left: Health 30, dmg 60
        /// and DefenseScale 2 return 30 and leave Health at 0.
        /// </summary>
        public float TakePhysicalDamage(TargetSide side, float dmg)
        {
            dmg /= DefenseScale;
            float newHealth = Health - dmg;
            Health = MathUtil.Clamp(newHealth, 0, MaxHealth);
            return dmg;
        }

        /// <summary>
        /// Damage is halved after the defense division: dmg 40 at DefenseScale 1 removes 20 and
        /// takes the pool from 200 to 180.
        /// </summary>
        public float TakeInfantryDamage(TargetSide side, float dmg, out int nest)
        {
            dmg /= DefenseScale;
            dmg *= 0.5f;
            float newHealth = InfantryHealth - dmg;
            InfantryHealth = MathUtil.Clamp(newHealth, 0.0f, InfantryMaxHealth);
            nest = 0;
            return dmg;
        }
        #endregion

        #region Healable Interface

        /// <summary>
        /// Returns the health actually gained after clamping, not the amount offered: Health 90,
        /// MaxHealth 100 and amount 25 return 10.
        /// </summary>
        public float RepairWeakest(float amount)
        {
            float newHealth = Health + amount;
            newHealth = MathUtil.Clamp(newHealth, 0, MaxHealth);
            float delta = newHealth - Health;
            Health = newHealth;
            return delta;
        }

        public float HealWeakest(float amount)
        {
            float newHealth = InfantryHealth + amount;
            newHealth = MathUtil.Clamp(newHealth, 0, InfantryMaxHealth);
            float delta = newHealth - InfantryHealth;
            InfantryHealth = newHealth;
            return delta;
        }
        #endregion
    }
}
