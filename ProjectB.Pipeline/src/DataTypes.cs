using System;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Type containing a prop's data.
    /// </summary>
    public class PropData
    {
        /// <summary>
        /// Gets the name of each prop.
        /// </summary>
        public string Name;

        /// <summary>
        /// Gets or sets the name of the model the prop uses.
        /// </summary>
        public string Model;

        /// <summary>
        /// Gets or sets the name of the LOD model the prop uses.
        /// </summary>
        public string LODModel;

        /// <summary>
        /// Gets or sets the name of the material the prop uses.
        /// </summary>
        public string Material;

        /// <summary>
        /// Gets or sets the name of the particle the prop uses.
        /// </summary>
        public string Particle;
    }

    /// <summary>
    /// Type containing an material's data.
    /// </summary>
    public class MaterialData
    {
        /// <summary>
        /// Gets or sets the effect the material uses (assuming XNA's BasicEffect).
        /// </summary>
        public string Effect;

        /// <summary>
        /// Gets or sets the effect the materiall uses on LOD models (assuming XNA's BasicEffect).
        /// </summary>
        public string LODEffect;

        /// <summary>
        /// Gets or sets the effect the material uses for shadows (assuming XNA's BasicEffect).
        /// </summary>
        public string EffectShadow;

        /// <summary>
        /// Gets or sets the effect the material uses in the GBuffer pass (assuming XNA's BasicEffect).
        /// </summary>
        public string EffectGBuffer;

        /// <summary>
        /// Gets or sets the diffuse basemap the material uses.
        /// </summary>
        public string Basemap;

        /// <summary>
        /// Gets or sets the lightmap the material uses (if any).
        /// </summary>
        public string Lightmap;

        /// <summary>
        /// Gets or sets the first shader specific texture map the material uses (if any).
        /// </summary>
        public string ShaderMap1;

        /// <summary>
        /// Gets or sets the second shader specific texture map the material uses (if any).
        /// </summary>
        public string ShaderMap2;

        /// <summary>
        /// Gets or sets the third shader specific texture map the material uses (if any).
        /// </summary>
        public string ShaderMap3;

        /// <summary>
        /// Gets or sets the fourth shader specific texture map the material uses (if any).
        /// </summary>
        public string ShaderMap4;

        /// <summary>
        /// Gets or sets the diffuse color the material uses.
        /// </summary>
        public Color Diffuse;

        /// <summary>
        /// Gets or sets the shininess of the material.
        /// </summary>
        public float Shininess;
    }

    /// <summary>
    /// A class containing all information about a particular asset.
    /// </summary>
    public class AssetData
    {
        /// <summary>
        /// Stores the name of the asset.
        /// </summary>
        private string m_assetName;

        /// <summary>
        /// stores the type of asset.
        /// </summary>
        private string m_assetType;

        /// <summary>
        /// Gets or sets the name of the asset.
        /// </summary>
        public string AssetName
        {
            // This returns the lowercased form, not the text that was assigned. For example,
            // setting "Rocks/Boulder" reads back as "rocks/boulder". Before any assignment the
            // field is null, so callers should expect either null or an all-lowercase string.
            get { return m_assetName; }
            // Lowercasing on the way in means names that differ only in case are stored as the
            // same value, so lookups and comparisons on AssetName need no case-insensitive
            // comparer. ToLowerInvariant ignores the current culture, so the stored name is the
            // same on every machine; a culture-aware ToLower could, for example, map "I" to a
            // dotless i under a Turkish culture. Assigning null throws NullReferenceException
            // because the method is called on the value itself. An empty string stays empty.
            set { m_assetName = value.ToLowerInvariant(); }
        }

        /// <summary>
        /// Gets or sets the type of asset.
        /// </summary>
        public string AssetType
        {
            // This follows the same rule as AssetName: it reads back lowercased, or null if never
            // set. For example, "Model" is stored as "model", so comparisons must use lowercase
            // type names.
            get { return m_assetType; }
            // The type is normalised with the invariant culture for the same reason as AssetName,
            // so it does not depend on the build machine's locale. Assigning null throws
            // NullReferenceException rather than clearing the type.
            set { m_assetType = value.ToLowerInvariant(); }
        }
    }

    /// <summary>
    /// Type containing a particle's data.
    /// </summary>
    public struct ParticleData
    {
        /// <summary>
        /// Material to use for this emitter.
        /// </summary>
        public string Material;

        /// <summary>
        /// How long the this emitter should exist, or -1 if it is to exist forever.
        /// </summary>
        public float ReleaseLife;

        /// <summary>
        /// Number of particles to release immediately when the emitter is created.
        /// </summary>
        public int ReleaseInitial;

        /// <summary>
        /// Minimum rate to emit new particles at. (pixels per second)
        /// </summary>
        public float ReleaseRateMin;

        /// <summary>
        /// Maximum rate to emit new particles at. (pixels per second)
        /// </summary>
        public float ReleaseRateMax;

        /// <summary>
        /// Stop emitting new particles once the number of particles in effect is greater than or equal to this value.
        /// </summary>
        public int ReleaseParticleMin;

        /// <summary>
        /// Stop emitting new particles once the number of particles in effect is greater than or equal to this value.
        /// </summary>
        public int ReleaseParticleMax;

        /// <summary>
        /// Whether to make the emitter follow it's owners or to just leave the particles behind.
        /// </summary>
        public bool Follow;

        /// <summary>
        /// Offset of where the particles are emitted relative to the attached entities. (pixels per second).
        /// </summary>
        public Vector3 Offset;

        /// <summary>
        /// Direction the particle will try to go in.
        /// </summary>
        public Vector3 Direction;

        /// <summary>
        /// Radius that the particles will be randomly emitted from.
        /// </summary>
        public Vector3 EmissionRadius;

        /// <summary>
        /// Whether to emit particles from the edge or the volume of the emission volume.
        /// </summary>
        public bool EmissionEdge;

        /// <summary>
        /// Distance where the emitter will completely fade out.
        /// </summary>
        public float FadeDistance;

        /// <summary>
        /// Amount the particle's angle will randomly deviate from the defined direction.
        /// </summary>
        public float AngleRandom;

        /// <summary>
        /// Minimum speed that the particle will travel. (pixels per second)
        /// </summary>
        public float SpeedMin;

        /// <summary>
        /// Maximum speed that the particle will travel. (pixels per second)
        /// </summary>
        public float SpeedMax;

        /// <summary>
        /// Minimum amount of time the particle will live for. (seconds).
        /// </summary>
        public float LifeTimeMin;

        /// <summary>
        /// Maximum amount of time the particle will live for. (seconds).
        /// </summary>
        public float LifeTimeMax;

        /// <summary>
        /// Minimum size of the particle.
        /// </summary>
        public Vector2 SizeMin;

        /// <summary>
        /// Maximum size of the particle.
        /// </summary>
        public Vector2 SizeMax;

        /// <summary>
        /// Whether the particle should be uniformily scaled.
        /// </summary>
        public bool UniformScale;

        /// <summary>
        /// An acceleration that is always applied on the particles.
        /// </summary>
        public Vector3 Acceleration;

        /// <summary>
        /// Wind that effects particle movement.
        /// </summary>
        public float Turbulence;

        /// <summary>
        /// Amount the particle will be slowed down by air resistance.
        /// </summary>
        public float Drag;

        /// <summary>
        /// Amount the particle will fade in for.
        /// </summary>
        public float FadeIntensity;

        /// <summary>
        /// Amount of time the particle will fade in for.
        /// </summary>
        public float FadeInTime;

        /// <summary>
        /// Amount of time the particle will fade out for.
        /// </summary>
        public float FadeOutTime;

        /// <summary>
        /// The alpha value the particle will finish at.
        /// </summary>
        public float MinAlpha;

        /// <summary>
        /// The rate at which the particle grows per second.
        /// </summary>
        public float GrowthRate;

        /// <summary>
        /// Minimum amount the particle will rotate when born.
        /// </summary>
        public float RotationMin;

        /// <summary>
        /// Maximum amount the particle will rotate when born.
        /// </summary>
        public float RotationMax;

        /// <summary>
        /// Minimum rotation speed of the particle.
        /// </summary>
        public float RotationSpeedMin;

        /// <summary>
        /// Maximum rotation speed of the particle.
        /// </summary>
        public float RotationSpeedMax;

        /// <summary>
        /// Whether the particle should follow it's velocity direction or not.
        /// </summary>
        public bool VelocityAligned;

        /// <summary>
        /// Emits more particles if the attached entities travel faster.
        /// </summary>
        public float MovementEmission;
    }
    /// <summary>
    /// Type containing a polytrails's data.
    /// </summary>
    public struct PolytrailData
    {
        /// <summary>
        /// Material to use for this emitter.
        /// </summary>
        public string Material;

        /// <summary>
        /// How long the this emitter should exist, or -1 if it is to exist forever.
        /// </summary>
        public float ReleaseLife;

        /// <summary>
        /// Number of nodes to use.
        /// </summary>
        public int Nodes;

        /// <summary>
        /// The frequency at which new nodes are created per second.
        /// </summary>
        public float ReleaseRate;

        /// <summary>
        /// Length of a section of the trail before a new quad is created.
        /// </summary>
        public float SectionLength;

        /// <summary>
        /// Offset of where the particles are emitted relative to the attached entities. (pixels per second).
        /// </summary>
        public Vector3 Offset;

        /// <summary>
        /// Direction the particle will try to go in.
        /// </summary>
        public Vector3 Direction;

        /// <summary>
        /// Amount the particle's angle will randomly deviate from the defined direction.
        /// </summary>
        public float AngleRandom;

        /// <summary>
        /// Minimum speed that the particle will travel. (pixels per second)
        /// </summary>
        public float SpeedMin;

        /// <summary>
        /// Maximum speed that the particle will travel. (pixels per second)
        /// </summary>
        public float SpeedMax;

        /// <summary>
        /// Minimum amount of time the particle will live for. (seconds).
        /// </summary>
        public float LifeTimeMin;

        /// <summary>
        /// Maximum amount of time the particle will live for. (seconds).
        /// </summary>
        public float LifeTimeMax;

        /// <summary>
        /// Minimum size of the particle.
        /// </summary>
        public float SizeMin;

        /// <summary>
        /// Maximum size of the particle.
        /// </summary>
        public float SizeMax;

        /// <summary>
        /// Whether the particle should be uniformily scaled.
        /// </summary>
        public bool UniformScale;

        /// <summary>
        /// An acceleration that is always applied on the particles.
        /// </summary>
        public Vector3 Acceleration;

        /// <summary>
        /// Wind that effects particle movement.
        /// </summary>
        public float Turbulence;

        /// <summary>
        /// Amount the particle will be slowed down by air resistance.
        /// </summary>
        public float Drag;

        /// <summary>
        /// Amount the particle will fade in for.
        /// </summary>
        public float FadeIntensity;

        /// <summary>
        /// The rate at which the particle grows per second.
        /// </summary>
        public float GrowthRate;

        /// <summary>
        /// Emits more particles if the attached entities travel faster.
        /// </summary>
        public float MovementEmission;

        /// <summary>
        /// Wind that effects how much the particle sways.
        /// </summary>
        public float WindEffect;
    }

    /// <summary>
    /// Type containing an prop entities data.
    /// </summary>
    public struct PropEntityData
    {
        /// <summary>
        /// Gets or sets the prop entity position.
        /// </summary>
        public Vector3 Position;

        /// <summary>
        /// Gets or sets the prop entity rotation.
        /// </summary>
        public Quaternion Rotation;

        /// <summary>
        /// Gets or sets the prop entity scale.
        /// </summary>
        public Vector3 Scale;

        /// <summary>
        /// Gets or sets the prop entity prop ID.
        /// </summary>
        public uint PropID;
    }

    /// <summary>
    /// Type containing a prop's world data.
    /// </summary>
    public struct PropWorldData
    {
        /// <summary>
        /// Gets or sets the prop entities.
        /// </summary>
        public PropEntityData[] PropEntities;
    }

    /// <summary>
    /// Type containing a terrain's data.
    /// </summary>
    public struct TerrainData
    {
        /// <summary>
        /// Gets or sets the height map.
        /// </summary>
        public float[] Heights;

        /// <summary>
        /// Gets or sets the color splat map.
        /// </summary>
        public Color[] Colors;
    }
}
