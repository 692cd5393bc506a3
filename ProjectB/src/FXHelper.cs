/*
 * Collects particle type handles, keyed by asset name, as static fields so that other code refers
 * to dust, fire, explosion, weather and sea effects through one class.
 */
namespace ProjectB
{
    public class FXHelper
    {
        /// <summary>
        /// Fields without a modifier are private and usable only inside this class; the weather and
        /// sea sparkle handles below are public for outside callers.
        /// </summary>
        static Handle<ParticleType> ParticleDust = new Handle<ParticleType>("prt_slamdust");
        static Handle<ParticleType> ParticleFire = new Handle<ParticleType>("prt_fire");
        static Handle<ParticleType> ParticleFireSmoke = new Handle<ParticleType>("prt_firesmoke");
        static Handle<ParticleType> ParticleSparks = new Handle<ParticleType>("prt_sparks");
        static Handle<ParticleType> ParticleExplosion = new Handle<ParticleType>("prt_explosion");
        static Handle<ParticleType> ParticleExplosionDust = new Handle<ParticleType>("prt_explosiondust");
        static Handle<ParticleType> ParticleExplosionConfetti = new Handle<ParticleType>("prt_explosionconfetti");
        public static Handle<ParticleType> ParticleRain = new Handle<ParticleType>("prt_rain");
        public static Handle<ParticleType> ParticleFog = new Handle<ParticleType>("prt_fog");
        public static Handle<ParticleType> ParticleSnow = new Handle<ParticleType>("prt_snow");
        public static Handle<ParticleType> ParticleRainFar = new Handle<ParticleType>("prt_rain_far");
        public static Handle<ParticleType> ParticleSnowFar = new Handle<ParticleType>("prt_snow_far");
        public static Handle<ParticleType> ParticleSeaSparkle = new Handle<ParticleType>("prt_water_sparkle");
    }
}
