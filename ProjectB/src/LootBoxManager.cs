/*
 * Keeps the list of loot boxes in the world and shows the nearby ones with a small fixed pool of
 * barrel props. Update first trims the list to 50 boxes by dropping the one furthest from the
 * world offset. It then gives up to 10 props, in list order, to boxes within 200 units. Each of
 * those props bobs on the terrain height and rocks with the wind, and every unused prop is hidden.
 * The query methods scan the whole list with wrapped relative positions and squared distances, to
 * test for, fetch or remove the nearest or furthest box.
 */
namespace ProjectB
{
    using System.Collections.Generic;
    using System.IO;
    using Microsoft.Xna.Framework;

    public class LootBoxManager
    {
        private const int MaxLocalLootProps = 10;
        private const int MaxLootBoxes = 50;

        private const float DefaultMaxLootPickupDistance = 25.0f;

        static Handle<Prop> LootProp = new Handle<Prop>("prp_barrel");

        private List<LootBox> m_lootBoxes;
        private List<PropEntity> m_localLootProps;

        public List<PropEntity> LootBoxProps => m_localLootProps;

        public LootBoxManager(PropFactory propFactory)
        {
            // The box list starts with room for 10, but it can grow to 50 before Update trims it.
            // Only the prop pool is fixed at 10.
            m_lootBoxes = new List<LootBox>(MaxLocalLootProps);
            m_localLootProps = new List<PropEntity>(MaxLocalLootProps);
            for (int i = 0; i < MaxLocalLootProps; i++)
                m_localLootProps.Add(propFactory.Create(LootProp));
        }

        public void Update(RunTime runtime, PropFactory propFactory, World world)
        {
            // Trimming runs before placement, so props are never placed for boxes that are about
            // to be dropped.
            while (m_lootBoxes.Count > MaxLootBoxes)
                this.RemoveFurthestLootBox(world.WorldOffset);

            float interp = runtime.FrameTime * 8f;
            float time = runtime.GameTime;
            WorldLocation wl = world.WorldOffset;

            Vector3 wind = world.EnvironmentSystem.Wind;
            MathUtil.Normalize(ref wind);

            // side is the wind direction turned 90 degrees in the horizontal plane. It is the axis
            // the barrels rock about.
            Vector3 side = new Vector3(-wind.Y, wind.X, 0.0f);

            int lm = m_lootBoxes.Count;
            int i = 0;
            // i counts props given out, not boxes. The loop stops once 10 props are used, so boxes
            // further down the list than that go unshown even if they are close.
            for (int j = 0; j < lm && i < MaxLocalLootProps; j++)
            {
                if (world.WorldOffset.RelativePositionWrap(m_lootBoxes[j].Location).LengthSquared() < 200*200)
                {
                    Vector3 pos;
                    LootBox lb = m_lootBoxes[j];
                    WorldLocation blwl = m_lootBoxes[j].Location;
                    wl.RelativePositionToSectorCenterWrap(ref blwl, out pos);
                    float height = world.GetWorldHeight(pos);

                    // A 1 Hz sine mapped to 0–1 and smoothed, with a phase offset of 0.5 radians
                    // per prop. The bob target is terrain height + 0 to 0.5 − 0.75, so the barrel
                    // sits partly below the surface.
                    float osci = MathUtil.Sin((time * MathUtil.TwoPi) + (i * 0.5f)) * 0.5f + 0.5f;
                    osci = MathUtil.SmoothStep(osci);

                    float lastZ = m_localLootProps[i].Spatial.Position.Z;
                    // The new height is eased from the prop's last Z with MathUtil.Lerp and interp
                    // (8 × frame time). It is stored in the loot box's own location as well as the
                    // prop's.
                    float nextZ = MathUtil.Lerp(interp, lastZ ,(height + (osci * 0.5f)) - 0.75f);
                    pos.Z = nextZ;
                    Vector3 npos = blwl.PositionInSection;
                    npos.Z = nextZ;
                    blwl.PositionInSection = npos;
                    lb.Location = blwl;
                    this.m_lootBoxes[j] = lb;

                    // The rocking runs at half the bob speed with an amplitude of 0.25, tilting
                    // the up vector along side. That keeps the barrel facing the normalised wind.
                    float angleOff = MathUtil.Sin((time * MathUtil.Pi) + (i * 0.5f)) * 0.25f;
                    Quaternion rot = MathUtil.CreateRotation(ref wind, side * angleOff + Vector3.UnitZ);

                    m_localLootProps[i].Spatial.Rotation = rot;
                    m_localLootProps[i].Spatial.Position = pos;
                    m_localLootProps[i].Visible = true;

                    i++;
                }
            }
            // Props not given out this frame are hidden, so a box that moves out of range stops
            // being drawn.
            for (int j = i; j < MaxLocalLootProps; j++)
                m_localLootProps[j].Visible = false;
        }

        public void AddLootBox(LootBox loot)
        {
            this.m_lootBoxes.Add(loot);
        }

        public void AddLootBox(BinaryReader br)
        {
            LootBox loot = new LootBox(br);
            this.AddLootBox(loot);
        }

        public bool IsNearLootBox(WorldLocation location)
        {
            return this.IsNearLootBox(location, DefaultMaxLootPickupDistance);
        }

        /// <summary>
        /// Returns as soon as any box lies within maxDist. With no boxes it returns false.
        /// </summary>
        public bool IsNearLootBox(WorldLocation location, float maxDist)
        {
            int count = m_lootBoxes.Count;
            if (count > 0)
            {
                float closestDist = maxDist * maxDist;
                for (int i = 0; i < count; i++)
                {
                    WorldLocation blp = m_lootBoxes[i].Location;
                    Vector3 diff = blp.RelativePositionWrap(location);
                    if (diff.LengthSquared() < closestDist)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for the nearest box within 25 units (625 is 25²). If none is found, bestLoc keeps
        /// the input location and the method returns false.
        /// </summary>
        public bool BestLootBoxLocation(WorldLocation location, out WorldLocation bestLoc)
        {
            bestLoc = location;
            int count = m_lootBoxes.Count;
            bool found = false;
            if (count > 0)
            {
                float closestDist = 625f;
                for (int i = 0; i < count; i++)
                {
                    WorldLocation blp = m_lootBoxes[i].Location;
                    Vector3 diff = blp.RelativePositionWrap(location);
                    float dist = diff.LengthSquared();
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        bestLoc = m_lootBoxes[i].Location;
                        found = true;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// The starting bound is the world circumference squared, so any box nearer than that wins.
        /// If none is, index 0 is returned. An empty list gives LootBox.DefaultLoot.
        /// </summary>
        public LootBox GetLootBox(WorldLocation location)
        {
            int count = m_lootBoxes.Count;
            if (count > 0)
            {
                int retv = 0;
                float closestDist = WorldLocation.WorldCircumference * WorldLocation.WorldCircumference;
                for (int i = 0; i < count; i++)
                {
                    WorldLocation blp = m_lootBoxes[i].Location;
                    Vector3 diff = blp.RelativePositionWrap(location);
                    float dist = diff.LengthSquared();
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        retv = i;
                    }
                }
                return m_lootBoxes[retv];
            }
            return LootBox.DefaultLoot;
        }

        public void RemoveNearestLootBox(WorldLocation location)
        {
            int count = m_lootBoxes.Count;
            if (count > 0)
            {
                int retv = 0;
                float closestDist = WorldLocation.WorldCircumference * WorldLocation.WorldCircumference;
                for (int i = 0; i < count; i++)
                {
                    WorldLocation blp = m_lootBoxes[i].Location;
                    Vector3 diff = blp.RelativePositionWrap(location);
                    float dist = diff.LengthSquared();
                    // The <= means that among boxes at the same distance the last one in the list
                    // is removed.
                    if (dist <= closestDist)
                    {
                        closestDist = dist;
                        retv = i;
                    }
                }
                m_lootBoxes.RemoveAt(retv);
            }
        }

        /// <summary>
        /// Starting at 0 with &gt;= means some box is always removed. With equal distances,
        /// including all zero, the last one goes. An empty list is left alone.
        /// </summary>
        public void RemoveFurthestLootBox(WorldLocation location)
        {
            int count = m_lootBoxes.Count;
            if (count > 0)
            {
                int retv = 0;
                float furtDist = 0f;
                for (int i = 0; i < count; i++)
                {
                    WorldLocation blp = m_lootBoxes[i].Location;
                    Vector3 diff = blp.RelativePositionWrap(location);
                    float dist = diff.LengthSquared();
                    if (dist >= furtDist)
                    {
                        furtDist = dist;
                        retv = i;
                    }
                }
                m_lootBoxes.RemoveAt(retv);
            }
        }
    }
}
