/*
 * Turns gameplay effect requests into compact events, exchanges them over the network, and plays
 * them locally as particles, sounds and controller rumble. Each CreateFX method builds an FXEvent
 * and pushes it onto both EffectsOut and EffectsIn. The local machine then plays it on the next
 * Update, and WriteEvents sends it in the next packet and clears the outgoing queue. ReadEvents
 * decodes received events into EffectsIn using the same per-type field layout that WriteEvents
 * produces, so the two must change together. Update drains EffectsIn through ProcessEffect, which
 * drops events more than 256 units from the viewer and resolves a position or object.
 * ProcessCombinedEffect then looks up the registered recipe and fires its particles, sounds and
 * vibration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Graphics;


using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace ProjectB
{
    public class EffectsNetworkHandler
    {
        /// <summary>
        /// Recipe for one effect: the particle types and sounds spawned together, plus a rumble
        /// duration and two motor intensities that are scaled by distance when played.
        /// </summary>
        public struct CombinedEffect
        {
            public List<Handle<ParticleType>> Particles;
            public List<Handle<string>> Sounds;
            public float VibrateTime;
            public float VibrateIntensitySmall;
            public float VibrateIntensityLarge;
            /// <summary>
            /// Each read builds new lists, so recipes built from it share no particle or sound
            /// lists. A zero VibrateTime means no rumble, because ProcessCombinedEffect only
            /// vibrates when VibrateTime is greater than 0.
            /// </summary>
            public static CombinedEffect Default
            {
                get
                {
                    CombinedEffect ret = new CombinedEffect();
                    ret.Particles = new List<Handle<ParticleType>>(3);
                    ret.Sounds = new List<Handle<string>>(2);
                    ret.VibrateTime = 0;
                    ret.VibrateIntensitySmall = 0;
                    ret.VibrateIntensityLarge = 0;
                    return ret;
                }
            }
        }

        /// <summary>
        /// One effect occurrence, small enough to send. Type selects which of the remaining fields
        /// are meaningful and which of them are written to the wire.
        /// </summary>
        public struct FXEvent
        {
            public enum EventType
            {
                PositionRotation = 0,
                Position = 1,
                Object = 2,
                ObjectSub = 3,
                ObjectPositionRotation = 4,
                SurfacePos = 5,
                SurfacePosRotation = 6
            }

            /// <summary>
            /// Kept as a byte because it is sent as one byte and cast back to EventType on both
            /// ends.
            /// </summary>
            public byte Type;
            public Handle<CombinedEffect> Handle;

            /// <summary>
            /// SectorIdx and the in-sector Position together form a WorldLocation; object-based
            /// events set SectorIdx to 0 and do not read it.
            /// </summary>
            public int SectorIdx;
            public HalfVector3 Position;
            public HalfVector4 Rotation;

            /// <summary>
            /// For object events the effect attaches to the instance with this ID. ObjectSubID
            /// indexes the player ship's NestProps, and uint.MaxValue marks an event with no
            /// sub-object.
            /// </summary>
            public GlobalID ObjectID;
            public uint ObjectSubID;

            public FXEvent(Handle<CombinedEffect> handle, int sector, Vector3 position, Quaternion rotation)
            {
                Type = (byte)EventType.PositionRotation;
                this.Handle = handle;

                this.SectorIdx = sector;
                this.Position = PackedData.Pack(position);
                this.Rotation = PackedData.Pack(rotation);

                this.ObjectID = new GlobalID();
                this.ObjectSubID = uint.MaxValue;
            }
            /// <summary>
            /// Surface event: only X and Y matter. Z is packed as 0 and replaced by
            /// World.GetWorldHeight when processed, and the rotation is identity.
            /// </summary>
            public FXEvent(Handle<CombinedEffect> handle, int sector, Vector2 position)
            {
                Type = (byte)EventType.SurfacePos;
                this.Handle = handle;

                this.SectorIdx = sector;
                this.Position = PackedData.Pack(new Vector3(position.X, position.Y, 0));
                this.Rotation = PackedData.Pack(Quaternion.Identity);

                this.ObjectID = new GlobalID();
                this.ObjectSubID = uint.MaxValue;
            }

            public FXEvent(Handle<CombinedEffect> handle, GlobalID id)
            {
                Type = (byte)EventType.Object;
                this.Handle = handle;
                this.SectorIdx = 0;
                this.Position = PackedData.Pack(Vector3.Zero);
                this.Rotation = PackedData.Pack(Quaternion.Identity);
                this.ObjectID = id;
                this.ObjectSubID = uint.MaxValue;
            }
            /// <summary>
            /// The position and rotation travel with the object reference and are handed to
            /// particle creation alongside the object's Spatial.
            /// </summary>
            public FXEvent(Handle<CombinedEffect> handle, GlobalID id, Vector3 position, Quaternion rot)
            {
                Type = (byte)EventType.ObjectPositionRotation;
                this.Handle = handle;
                this.SectorIdx = 0;
                this.Position = PackedData.Pack(position);
                this.Rotation = PackedData.Pack(rot);
                this.ObjectID = id;
                this.ObjectSubID = uint.MaxValue;
            }
            public FXEvent(Handle<CombinedEffect> handle, GlobalID id, uint subId)
            {
                Type = (byte)EventType.ObjectSub;
                this.Handle = handle;
                this.SectorIdx = 0;
                this.Position = PackedData.Pack(Vector3.Zero);
                this.Rotation = PackedData.Pack(Quaternion.Identity);
                this.ObjectID = id;
                this.ObjectSubID = subId;
            }
        }

        /// <summary>
        /// Keys into m_combinedFX. The constructor registers a recipe under each one; a handle with
        /// no recipe plays nothing.
        /// </summary>
        public static readonly Handle<CombinedEffect> FXC_Cannon = new Handle<CombinedEffect>("fxc_cannon");
        public static readonly Handle<CombinedEffect> FXC_Howitzer = new Handle<CombinedEffect>("fxc_howtizer");
        public static readonly Handle<CombinedEffect> FXC_Rifle = new Handle<CombinedEffect>("fxc_rifle");
    
        public static readonly Handle<CombinedEffect> FXC_BunkerCannon = new Handle<CombinedEffect>("fxc_cannon_bunker");
        public static readonly Handle<CombinedEffect> FXC_BunkerHowitzer = new Handle<CombinedEffect>("fxc_howtizer_bunker");
       
        public static readonly Handle<CombinedEffect> FXC_WaterImpactCannon = new Handle<CombinedEffect>("fxc_cannonwaterimpact");
        public static readonly Handle<CombinedEffect> FXC_WaterDebris = new Handle<CombinedEffect>("fxc_debriswaterimpact");
        public static readonly Handle<CombinedEffect> FXC_ShipImpactCannon = new Handle<CombinedEffect>("fxc_shipimpactcannon");
        public static readonly Handle<CombinedEffect> FXC_ShipImpactRifle = new Handle<CombinedEffect>("fxc_shipimpactrifle");
        public static readonly Handle<CombinedEffect> FXC_TownVictory = new Handle<CombinedEffect>("fxc_town_victory");

        public static readonly Handle<CombinedEffect> FXC_BellBattle = new Handle<CombinedEffect>("fxc_bell_battle");
        public static readonly Handle<CombinedEffect> FXC_HornBattle = new Handle<CombinedEffect>("fxc_horn_battle");

        /// <summary>
        /// Initial capacity of the outgoing queue.
        /// </summary>
        const int MaxParticlesToSend = 10;
        /// <summary>
        /// Lets the caller skip writing an effects block when nothing is queued to send.
        /// </summary>
        public bool EventsReady
        {
            get { return EffectsOut.Count > 0; }
        }

        ParticleController m_particles;
        ParticleController Particles
        {
            get { return m_particles; }
        }
        World m_world;
        World World
        {
            get { return m_world; }
        }
        SoundManager m_sounds;
        SoundManager Sound
        {
            get { return m_sounds; }
        }
        GameControls m_controller;
        GameControls Controller
        {
            get { return m_controller; }
        }

        /// <summary>
        /// Maps each effect handle to its recipe; filled once in the constructor and only read
        /// afterwards.
        /// </summary>
        Dictionary<Handle<CombinedEffect>, CombinedEffect> m_combinedFX;
        /// <summary>
        /// EffectsOut holds events waiting for WriteEvents; EffectsIn holds received or locally
        /// created events waiting for Update.
        /// </summary>
        public Deque<FXEvent> EffectsOut;
        public Deque<FXEvent> EffectsIn;

        /// <summary>
        /// Stores the collaborators and registers the effect recipes. Dictionary.Add throws on a
        /// duplicate key, so each handle can be registered only once here.
        /// </summary>
        public EffectsNetworkHandler(ParticleController controller, GameManager game, World world)
        {
            EffectsOut = new Deque<FXEvent>(MaxParticlesToSend);
            EffectsIn = new Deque<FXEvent>(80);

            m_particles = controller;
            m_world = world;
            m_sounds = game.Sounds;
            m_controller = game.Controller;
            StringManager sm = game.Strings;


            m_combinedFX = new Dictionary<Handle<CombinedEffect>, CombinedEffect>(100);
            // Cannon: three particle systems and one sound, plus a 0.2 s rumble at 0.2 on both
            // motors before distance scaling.
            CombinedEffect cannon = CombinedEffect.Default;
            cannon.Particles.Add(new Handle<ParticleType>("prt_cannon_smoke"));
            cannon.Particles.Add(new Handle<ParticleType>("prt_cannon_debris"));
            cannon.Particles.Add(new Handle<ParticleType>("prt_cannon_fire"));
            // Sound handles come from the string manager's Add, which the sound manager later
            // plays by handle.
            cannon.Sounds.Add(sm.Add("snd_cannon"));
            cannon.VibrateTime = 0.2f;
            cannon.VibrateIntensityLarge = 0.2f;
            cannon.VibrateIntensitySmall = 0.2f;
            m_combinedFX.Add(FXC_Cannon, cannon);

            CombinedEffect howitzer = CombinedEffect.Default;
            howitzer.Particles.Add(new Handle<ParticleType>("prt_bombard_smoke"));
            howitzer.Particles.Add(new Handle<ParticleType>("prt_cannon_debris"));
            howitzer.Particles.Add(new Handle<ParticleType>("prt_cannon_fire"));
            howitzer.Sounds.Add(sm.Add("snd_howitzer"));
            howitzer.VibrateTime = 0.2f;
            howitzer.VibrateIntensitySmall = 0.1f;
            howitzer.VibrateIntensityLarge = 0.3f;
            m_combinedFX.Add(FXC_Howitzer, howitzer);


            CombinedEffect rifle = CombinedEffect.Default;
            rifle.Particles.Add(new Handle<ParticleType>("prt_rifle_smoke"));
            rifle.Particles.Add(new Handle<ParticleType>("prt_cannon_debris"));
            rifle.Particles.Add(new Handle<ParticleType>("prt_rifle_fire"));
            rifle.Sounds.Add(sm.Add("snd_rifle"));
            rifle.VibrateTime = 0.4f;
            rifle.VibrateIntensitySmall = 0.4f;
            rifle.VibrateIntensityLarge = 0.01f;
            m_combinedFX.Add(FXC_Rifle, rifle);


            CombinedEffect bunker_cannon = CombinedEffect.Default;
            bunker_cannon.Particles.Add(new Handle<ParticleType>("prt_cannon_smoke"));
            bunker_cannon.Particles.Add(new Handle<ParticleType>("prt_cannon_debris"));
            bunker_cannon.Particles.Add(new Handle<ParticleType>("prt_bunker_fire"));
            bunker_cannon.Sounds.Add(sm.Add("snd_cannon"));
            bunker_cannon.VibrateTime = 0.2f;
            bunker_cannon.VibrateIntensitySmall = 1.0f;
            bunker_cannon.VibrateIntensityLarge = 1.0f;
            m_combinedFX.Add(FXC_BunkerCannon, bunker_cannon);

            CombinedEffect bunker_howitzer = CombinedEffect.Default;
            bunker_howitzer.Particles.Add(new Handle<ParticleType>("prt_cannon_smoke"));
            bunker_howitzer.Particles.Add(new Handle<ParticleType>("prt_cannon_debris"));
            bunker_howitzer.Particles.Add(new Handle<ParticleType>("prt_bunker_fire"));
            bunker_howitzer.Sounds.Add(sm.Add("snd_howitzer"));
            bunker_howitzer.VibrateTime = 0.2f;
            bunker_howitzer.VibrateIntensitySmall = 1.0f;
            bunker_howitzer.VibrateIntensityLarge = 1.0f;
            m_combinedFX.Add(FXC_BunkerHowitzer, bunker_howitzer);

            CombinedEffect water_impact_cannon = CombinedEffect.Default;
            water_impact_cannon.Particles.Add(new Handle<ParticleType>("prt_water_impact"));
            water_impact_cannon.Sounds.Add(sm.Add("snd_splash"));
            water_impact_cannon.VibrateTime = 0.2f;
            water_impact_cannon.VibrateIntensitySmall = 0;
            water_impact_cannon.VibrateIntensityLarge = 0.5f;
            m_combinedFX.Add(FXC_WaterImpactCannon, water_impact_cannon);

            CombinedEffect water_debris = CombinedEffect.Default;
            water_debris.Particles.Add(new Handle<ParticleType>("prt_water_impact_debris"));
            water_debris.Sounds.Add(sm.Add("snd_splash"));
            m_combinedFX.Add(FXC_WaterDebris, water_debris);
            water_debris.VibrateTime = 0;
            water_debris.VibrateIntensitySmall = 0;
            water_debris.VibrateIntensityLarge = 0;

            CombinedEffect ship_impact_cannon = CombinedEffect.Default;
            ship_impact_cannon.Particles.Add(new Handle<ParticleType>("prt_dmg_debris"));
            ship_impact_cannon.Particles.Add(new Handle<ParticleType>("prt_dmg_fireball"));
            ship_impact_cannon.Particles.Add(new Handle<ParticleType>("prt_dmg_debris_smoke"));
            ship_impact_cannon.Sounds.Add(sm.Add("snd_cannon_hit"));
            ship_impact_cannon.VibrateTime = 0.2f;
            ship_impact_cannon.VibrateIntensitySmall = 0.5f;
            ship_impact_cannon.VibrateIntensityLarge = 0.5f;
            m_combinedFX.Add(FXC_ShipImpactCannon, ship_impact_cannon);

            CombinedEffect ship_impact_rifle = CombinedEffect.Default;
            ship_impact_rifle.Particles.Add(new Handle<ParticleType>("prt_dmg_blood"));
            ship_impact_rifle.Sounds.Add(sm.Add("snd_rifle_hit"));
            ship_impact_rifle.VibrateTime = 0.2f;
            ship_impact_rifle.VibrateIntensitySmall = 0.8f;
            ship_impact_rifle.VibrateIntensityLarge = 0.1f;
            m_combinedFX.Add(FXC_ShipImpactRifle, ship_impact_rifle);

            // Sound-only effects have no particles and zero VibrateTime, so ProcessCombinedEffect
            // only plays the sound for them.
            CombinedEffect town_victory = CombinedEffect.Default;
            town_victory.Sounds.Add(sm.Add("snd_bell_toll"));
            m_combinedFX.Add(FXC_TownVictory, town_victory);

            CombinedEffect bell_battle = CombinedEffect.Default;
            bell_battle.Sounds.Add(sm.Add("snd_bell_battle"));
            m_combinedFX.Add(FXC_BellBattle, bell_battle);

            CombinedEffect horn_battle = CombinedEffect.Default;
            horn_battle.Sounds.Add(sm.Add("snd_battle_horn"));
            m_combinedFX.Add(FXC_HornBattle, horn_battle);
        }

        /// <summary>
        /// Decodes a count byte and then that many events. Each event is a handle ID (uint), a type
        /// byte, and then the type's fields in the order WriteEvents writes them. Fields a type
        /// does not send keep their struct defaults, and ProcessEffect does not read those fields
        /// for that type. Decoded events are appended to EffectsIn and play on the next Update.
        /// </summary>
        public void ReadEvents(PacketReader pr)
        {
            int dim = pr.ReadByte();
            for (int i = 0; i < dim; ++i)
            {
                FXEvent fx = new FXEvent();

                fx.Handle = new Handle<CombinedEffect>(pr.ReadUInt32());
                fx.Type = pr.ReadByte();

                // A type byte outside the enum matches no case, so that event is queued with only
                // its handle and type set, and ProcessEffect ignores it.
                switch ((FXEvent.EventType)fx.Type)
                {
                    case FXEvent.EventType.PositionRotation:
                        fx.SectorIdx = pr.ReadInt32();
                        // Position uses the packed vector's own Import; rotation is read as the
                        // raw 64-bit packed value of the HalfVector4.
                        fx.Position.Import(pr);
                        fx.Rotation.PackedValue = pr.ReadUInt64();
                        break;
                    case FXEvent.EventType.Position:
                        fx.SectorIdx = pr.ReadInt32();
                        fx.Position.Import(pr);
                        break;
                    case FXEvent.EventType.Object:
                        fx.ObjectID = new GlobalID(pr.ReadInt32());
                        break;
                    case FXEvent.EventType.ObjectSub:
                        fx.ObjectID = new GlobalID(pr.ReadInt32());
                        fx.ObjectSubID = pr.ReadUInt32();
                        break;
                    case FXEvent.EventType.ObjectPositionRotation:
                        fx.ObjectID = new GlobalID(pr.ReadInt32());
                        fx.Position.Import(pr);
                        fx.Rotation.PackedValue = pr.ReadUInt64();
                        break;
                    case FXEvent.EventType.SurfacePos:
                        fx.SectorIdx = pr.ReadInt32();
                        fx.Position.Import(pr);
                        break;
                    case FXEvent.EventType.SurfacePosRotation:
                        fx.SectorIdx = pr.ReadInt32();
                        fx.Position.Import(pr);
                        fx.Rotation.PackedValue = pr.ReadUInt64();
                        break;

                }

                EffectsIn.PushBack(fx);
            }
        }

        /// <summary>
        /// Writes the count as a single byte, then each queued event in FIFO order, then clears the
        /// queue so each event is sent once. Example: a cannon effect on an object writes the
        /// handle ID, type byte 2 and the object's ID.
        /// </summary>
        public void WriteEvents(PacketWriter pw)
        {
            int dim = EffectsOut.Count;
            pw.Write((byte)dim);

            for (int i = 0; i < dim; ++i)
            {
                // PeekFromFront(i) reads by index, so the queue stays intact until the Clear
                // below.
                FXEvent fx = EffectsOut.PeekFromFront(i);
                pw.Write(fx.Handle.ID);
                pw.Write(fx.Type);
                switch ((FXEvent.EventType)fx.Type)
                {
                    case FXEvent.EventType.PositionRotation:
                        pw.Write(fx.SectorIdx);
                        fx.Position.Export(pw);
                        pw.Write(fx.Rotation.PackedValue);
                        break;
                    case FXEvent.EventType.Position:
                        pw.Write(fx.SectorIdx);
                        fx.Position.Export(pw);
                        break;
                    case FXEvent.EventType.Object:
                        pw.Write(fx.ObjectID.ID);
                        break;
                    case FXEvent.EventType.ObjectSub:
                        pw.Write(fx.ObjectID.ID);
                        pw.Write(fx.ObjectSubID);
                        break;
                    case FXEvent.EventType.ObjectPositionRotation:
                        pw.Write(fx.ObjectID.ID);
                        fx.Position.Export(pw);
                        pw.Write(fx.Rotation.PackedValue);
                        break;
                    case FXEvent.EventType.SurfacePos:
                        pw.Write(fx.SectorIdx);
                        fx.Position.Export(pw);
                        break;
                    case FXEvent.EventType.SurfacePosRotation:
                        pw.Write(fx.SectorIdx);
                        fx.Position.Export(pw);
                        pw.Write(fx.Rotation.PackedValue);
                        break;
                }
            }

            EffectsOut.Clear();
        }

        /// <summary>
        /// Snapshots the count first, so only events queued before this call are processed in this
        /// pass.
        /// </summary>
        public void Update(RunTime runTime)
        {
            int dim = EffectsIn.Count;
            for (int i = 0; i < dim; ++i)
            {
                FXEvent fx = EffectsIn.PopFront();
                ProcessEffect(fx);
            }
        }

        /// <summary>
        /// Drops events by squared distance: 256 * 256 = 65536, so anything more than 256 units
        /// from WorldOffset is skipped. Location events use RelativePositionWrap for the test and
        /// RelativePositionToSectorCenterWrap for the play position. Object events subtract the
        /// offset's in-section position from the object's Spatial.Position directly.
        /// </summary>
        public void ProcessEffect(FXEvent fx)
        {
            WorldLocation userZero = World.WorldOffset;
            const float threshold = 256 * 256;

            switch ((FXEvent.EventType)fx.Type)
            {
                case FXEvent.EventType.PositionRotation:
                    {
                        WorldLocation loc = new WorldLocation();
                        loc.SectionIdx = fx.SectorIdx;
                        loc.PositionInSection = fx.Position.ToVector3();

                        Vector3 relative = userZero.RelativePositionWrap(loc);
                        // Example: a relative offset of (200, 150, 0) has squared length 62500,
                        // below 65536, so it plays; (200, 170, 0) gives 68900 and is dropped.
                        if (relative.LengthSquared() < threshold)
                        {
                            Vector3 pos;
                            userZero.RelativePositionToSectorCenterWrap(ref loc, out pos);
                            ProcessCombinedEffect(fx.Handle, pos, PackedData.UnpackQuat(fx.Rotation));
                        }
                    }
                    break;
                case FXEvent.EventType.Position:
                    {
                        WorldLocation loc = new WorldLocation();
                        loc.SectionIdx = fx.SectorIdx;
                        loc.PositionInSection = fx.Position.ToVector3();

                        Vector3 relative = userZero.RelativePositionWrap(loc);
                        if (relative.LengthSquared() < threshold)
                        {
                            Vector3 pos;
                            userZero.RelativePositionToSectorCenterWrap(ref loc, out pos);
                            ProcessCombinedEffect(fx.Handle, pos, Quaternion.Identity);
                        }
                    }
                    break;
                case FXEvent.EventType.Object:
                    {
                        // An ID with no instance in the world is skipped.
                        Targetable instance = World.GetInstance(fx.ObjectID);
                        if (instance != null)
                        {
                            Vector3 relative = instance.Spatial.Position - userZero.PositionInSection;
                            if (relative.LengthSquared() < threshold)
                            {
                                ProcessCombinedEffect(fx.Handle, instance.Spatial);
                            }
                        }
                    }
                    break;
                case FXEvent.EventType.ObjectSub:
                    {
                        Targetable p = World.GetInstance(fx.ObjectID);
                        // GetType equality accepts only PlayerInstance itself, not subclasses. The
                        // sub ID then indexes the ship's NestProps, and the unsigned comparison
                        // also rejects the uint.MaxValue no-sub marker.
                        if (p != null && p.GetType() == typeof(PlayerInstance))
                        {
                            Vector3 relative = p.Spatial.Position - userZero.PositionInSection;
                            if (relative.LengthSquared() < threshold)
                            {
                                var nests = ((PlayerInstance)p).Ship.NestProps;
                                if (fx.ObjectSubID < (uint)nests.Count())
                                {
                                    Spatial spatial = nests[(int)(fx.ObjectSubID)].Spatial;

                                    ProcessCombinedEffect(fx.Handle, spatial);
                                }
                            }
                        }
                    }
                    break;
                case FXEvent.EventType.ObjectPositionRotation:
                    {
                        Targetable obj = World.GetInstance(fx.ObjectID);
                        if (obj != null)
                        {
                            Vector3 relative = obj.Spatial.Position - userZero.PositionInSection;
                            if (relative.LengthSquared() < threshold)
                            {
                                // The event's position and rotation go to particle creation
                                // together with the object's Spatial.
                                ProcessCombinedEffect(fx.Handle, obj.Spatial, fx.Position.ToVector3(), PackedData.UnpackQuat(fx.Rotation));
                            }
                        }
                    }
                    break;
                case FXEvent.EventType.SurfacePos:
                    {
                        WorldLocation loc = new WorldLocation();
                        loc.SectionIdx = fx.SectorIdx;
                        loc.PositionInSection = fx.Position.ToVector3();

                        Vector3 relative = userZero.RelativePositionWrap(loc);
                        if (relative.LengthSquared() < threshold)
                        {
                            Vector3 pos;
                            World.WorldOffset.RelativePositionToSectorCenterWrap(ref loc, out pos);
                            // The height replaces the packed Z of 0, placing the effect on the
                            // surface.
                            pos.Z = World.GetWorldHeight(pos);

                            ProcessCombinedEffect(fx.Handle, pos, Quaternion.Identity);
                            // Of the event types, only SurfacePos also disturbs the sea, adding
                            // foam and a local height-rate change around the hit point.
                            World.Sea.SetFoam(pos.X, pos.Y, 2.5f, 2.0f);
                            World.Sea.SetHeightRateAround(pos.X, pos.Y, 3, -0.25f, 2, 0.25f, 2);
                        }
                    }
                    break;
                case FXEvent.EventType.SurfacePosRotation:
                    {
                        WorldLocation loc = new WorldLocation();
                        loc.SectionIdx = fx.SectorIdx;
                        loc.PositionInSection = fx.Position.ToVector3();

                        Vector3 relative = userZero.RelativePositionWrap(loc);
                        if (relative.LengthSquared() < threshold)
                        {
                            Vector3 pos;
                            World.WorldOffset.RelativePositionToSectorCenterWrap(ref loc, out pos);
                            pos.Z = World.GetWorldHeight(pos);
                            ProcessCombinedEffect(fx.Handle, pos, PackedData.UnpackQuat(fx.Rotation));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// The overloads funnel into the four-argument version: object effects pass a Spatial with
        /// a zero offset, and point effects pass a null Spatial.
        /// </summary>
        public void ProcessCombinedEffect(Handle<CombinedEffect> handle, Spatial spatial)
        {
            ProcessCombinedEffect(handle, spatial, Vector3.Zero, Quaternion.Identity);
        }
        /// <summary>
        /// Does nothing for an unregistered handle. Every particle type gets the same spatial,
        /// position and rotation. With a spatial, sounds attach to it and rumble distance is
        /// measured from spatial.Position; without one, sounds play at position, which is also used
        /// for distance.
        /// </summary>
        public void ProcessCombinedEffect(Handle<CombinedEffect> handle, Spatial spatial, Vector3 position, Quaternion rot)
        {
            if (m_combinedFX.ContainsKey(handle))
            {
                CombinedEffect FX = m_combinedFX[handle];

                int pCount = FX.Particles.Count;
                for (int i = 0; i < pCount; ++i)
                {
                    Particles.CreateParticle(FX.Particles[i], spatial, position, rot);
                }

                int sCount = FX.Sounds.Count;
                Vector3 soundPosition = position;
                if (spatial != null)
                {
                    for (int i = 0; i < sCount; ++i)
                    {
                        Sound.PlaySound(FX.Sounds[i], 0, false, spatial);
                    }
                    soundPosition = spatial.Position;
                }
                else
                {
                    for (int i = 0; i < sCount; ++i)
                    {
                        Sound.PlaySound(FX.Sounds[i], 0, false, position);
                    }
                }

                if (FX.VibrateTime > 0)
                {
                    WorldLocation userZero = World.WorldOffset;
                    float distance = (userZero.PositionInSection - soundPosition).Length();
                    // Rumble falls off linearly: scale = 1.2 - 0.01 * distance, capped at 1 and
                    // skipped at 0.01 or below, which happens from about 119 units. Example: a
                    // cannon 50 units away gives a scale of 0.7, so both motors get 0.2 * 0.7 =
                    // 0.14 for 0.2 s.
                    float scale = 1.2f - distance * 0.01f;
                    if (scale > 0.01f)
                    {
                        if (scale > 1)
                            scale = 1;
                        Controller.Vibrate(FX.VibrateTime, FX.VibrateIntensityLarge * scale, FX.VibrateIntensitySmall * scale);
                    }
                }
            }
        }
        public void ProcessCombinedEffect(Handle<CombinedEffect> handle, Vector3 position, Quaternion rot)
        {
            ProcessCombinedEffect(handle, null, position, rot);
        }
        /// <summary>
        /// Each CreateFX queues the same event twice: once for sending, and once for local play on
        /// the next Update.
        /// </summary>
        public void CreateFX(Handle<CombinedEffect> effectHandle, Targetable instance, Vector3 position, Quaternion rot)
        {
            FXEvent ev = new FXEvent(effectHandle, instance.GlobalID, position, rot);
            EffectsOut.PushBack(ev);
            EffectsIn.PushBack(ev);
        }
        public void CreateFX(Handle<CombinedEffect> effectHandle, Targetable instance)
        {
            FXEvent ev = new FXEvent(effectHandle, instance.GlobalID);
            EffectsOut.PushBack(ev);
            EffectsIn.PushBack(ev);
        }
        /// <summary>
        /// nestIdx indexes the player ship's NestProps on every machine that processes the event.
        /// </summary>
        public void CreateFX(Handle<CombinedEffect> effectHandle, Targetable instance, uint nestIdx)
        {
            FXEvent ev = new FXEvent(effectHandle, instance.GlobalID, nestIdx);
            EffectsOut.PushBack(ev);
            EffectsIn.PushBack(ev);
        }
        /// <summary>
        /// The ref parameters are only read, not modified.
        /// </summary>
        public void CreateFX(Handle<CombinedEffect> effectHandle, ref WorldLocation loc, ref Quaternion rotation)
        {
            FXEvent ev = new FXEvent(effectHandle, loc.SectionIdx, loc.PositionInSection, rotation);
            EffectsOut.PushBack(ev);
            EffectsIn.PushBack(ev);
        }
        /// <summary>
        /// Uses the viewer's current sector from WorldOffset and drops surfaceHit.Z, because the
        /// height is recomputed when the event is processed.
        /// </summary>
        public void CreateFXOnSurface(Handle<CombinedEffect> effectHandle, Vector3 surfaceHit)
        {
            FXEvent ev = new FXEvent(effectHandle, this.World.WorldOffset.SectionIdx, new Vector2(surfaceHit.X, surfaceHit.Y));
            EffectsOut.PushBack(ev);
            EffectsIn.PushBack(ev);
        }
    };
}
