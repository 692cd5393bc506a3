/*
 * Drives the per-frame sea and damage visuals for one ship. Update samples the sea surface around
 * the hull to place splash emitters, then stirs foam and sea height near the ship. It also spawns
 * splash, impact and damage particles on timers. Work is tiered by camera distance: nothing past
 * 250 units, foam and bow or side splashes under 100, impact splashes under 200. Timers, the foam
 * ring buffer and emitter spatials all live on the Ship, so effects only progress when Update is
 * called every frame with that frame's time. StopEffects clears particles attached to the ship's
 * spatials.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace ProjectB
{
    class ShipEffects
    {
        /// <summary>
        /// Particle types are resolved by name once and shared by every ship. Each emission pairs
        /// one of them with a ship spatial.
        /// </summary>
        private static readonly Handle<ParticleType> ShipDamageParticle = new Handle<ParticleType>("prt_dmg_ship");
        private static readonly Handle<ParticleType> DamageInfantryParticle = new Handle<ParticleType>("prt_dmg_infantry");
        private static readonly Handle<ParticleType> SplashBowParticle = new Handle<ParticleType>("prt_water_splash_bow");
        private static readonly Handle<ParticleType> SplashBowGalleonParticle = new Handle<ParticleType>("prt_water_splash_bow_g");
        private static readonly Handle<ParticleType> SplashSternParticle = new Handle<ParticleType>("prt_water_splash_stern");
        private static readonly Handle<ParticleType> SplashLParticle = new Handle<ParticleType>("prt_water_splash_bow_l");
        private static readonly Handle<ParticleType> SplashRParticle = new Handle<ParticleType>("prt_water_splash_bow_r");
        private static readonly Handle<ParticleType> SplashImpact = new Handle<ParticleType>("prt_water_ship_impact");
        private static readonly Handle<ParticleType> SplashCataLParticle = new Handle<ParticleType>("prt_water_splash_bow_cata_l");
        private static readonly Handle<ParticleType> SplashCataRParticle = new Handle<ParticleType>("prt_water_splash_bow_cata_r");

        /// <summary>
        /// Returns false when the ship is beyond the 250-unit LOD range and true otherwise. The
        /// local flag shortens the splash intervals and is the only path that writes wake heights
        /// into the sea.
        /// </summary>
        public static bool Update(RunTime runTime, World world, SoundManager sounds, 
            Ship ship, bool local)
        {
            // LOD
            float distCam = ship.Location.RelativePositionWrap(world.WorldOffset).Length();
            // Early out leaves every timer on the ship untouched, so they resume from where they
            // stopped once the ship comes back into range.
            if (distCam > 250)
                return false;

            // RunTime values
            float deltaTime = runTime.FrameTime;

            // Ship Values
            Vector3 forward = ship.ShipProp.Spatial.Forward;
            Vector3 right = ship.ShipProp.Spatial.Right;
            Quaternion rotation = ship.ShipProp.Spatial.Rotation;

            // World Values
            Vector3 position = ship.Location.PositionInSection;
            // The initial value is replaced by the section-centre-relative position, so every
            // later world and sea query uses the same frame as WorldOffset.
            world.WorldOffset.RelativePositionToSectorCenterWrap(ref ship.Location, out position);

            float worldHeight = world.GetWorldHeight(position);
            Vector3 velocity = ship.Velocity;
            float speed = velocity.Length();
            Vector3 floatPoint = position;
            floatPoint.Z = worldHeight;
            // The squared-length test means the ship is moving faster than 1 unit per second.
            // Below that, the reversed wind direction stands in, so the normalized direction is
            // always defined; above it, Z is zeroed to keep the direction horizontal.
            if (velocity.LengthSquared() > 1)
            {
                velocity.Z = 0;
            }
            else
            {
                velocity = -world.EnvironmentSystem.Wind;
            }
            MathUtil.Normalize(ref velocity);
            float windNormal = MathUtil.Abs(Vector3.Dot(velocity, forward));

            // create a point in front of the boat
            // used to derive the sea height at the bow (front)
            float frontLen = ship.Spec.ExtentsLengthFront;
            Vector3 bowPointForward = forward * frontLen;
            Vector3 shipPointStern = floatPoint - forward * ship.Spec.ExtentsLengthBack;
            // Leads the bow sample ahead in proportion to current speed. For example,
            // VelocityPercent 0.5 and VelocityMax 10 give 0.5 * 10 * 0.2 = 1 unit beyond the bow
            // extent.
            Vector3 pointDist = forward * ship.VelocityPercent * ship.VelocityMax * 0.2f;
            floatPoint += bowPointForward + pointDist;

            // create a point on each side of the boat front
            // used to derive the sea height at the 2 bow sides
            float sideLen = ship.Spec.ExtentsWidthFront;
            Vector3 left = right * sideLen;
            MathUtil.CreateRotation(ref velocity, Vector3.UnitZ);
            // The two side samples sit at bow distance, offset by plus and minus ExtentsWidthFront
            // along the ship's right axis, with the same speed lead as the bow point.
            Vector3 shipPointRight = position + forward * frontLen + left + pointDist;
            Vector3 shipPointLeft = position + forward * frontLen - left + pointDist;

            // Derive sea heights from world heights
            Vector3 upDir = ship.Spatial.Up;
            // Each sample is moved along the ship's up axis by the gap between sea height and its
            // current Z, then its Z is re-read at the new XY. This keeps the point on the surface
            // even when the hull is tilted. The bow and side offsets are kept and later scale the
            // splash alpha.
            float shipBowOffset = world.GetSeaHeight(ref floatPoint) - floatPoint.Z;
            floatPoint += shipBowOffset * upDir;
            floatPoint.Z = world.GetSeaHeight(ref floatPoint);

            float shipBowOffsetR = world.GetSeaHeight(ref shipPointRight) - shipPointRight.Z;
            shipPointRight += shipBowOffsetR * upDir;
            shipPointRight.Z = world.GetSeaHeight(ref shipPointRight);

            float shipBowOffsetL = world.GetSeaHeight(ref shipPointLeft) - shipPointLeft.Z;
            shipPointLeft += shipBowOffsetL * upDir;
            shipPointLeft.Z = world.GetSeaHeight(ref shipPointLeft);

            float shipBowOffsetB = world.GetSeaHeight(ref shipPointStern) - shipPointStern.Z;
            shipPointStern += shipBowOffsetB * upDir;
            shipPointStern.Z = world.GetSeaHeight(ref shipPointStern);

            // Update spatial points
            ship.SplashSpatial.Position = floatPoint;
            ship.SplashSpatialL.Position = shipPointLeft;
            ship.SplashSpatialR.Position = shipPointRight;
            ship.SplashSpatialB.Position = shipPointStern;

            ship.SplashSpatial.Rotation = rotation;
            ship.SplashSpatialL.Rotation = rotation;
            ship.SplashSpatialR.Rotation = rotation;
            ship.SplashSpatialB.Rotation = rotation;

            // The mid-hull point sits halfway to the bow, snapped to world height along up. Only
            // the impact splash emitter uses it.
            Vector3 shipPointMid = position + forward * ship.Spec.ExtentsLengthFront * 0.5f;
            shipPointMid += (world.GetWorldHeight(shipPointMid) - shipPointMid.Z) * upDir;
            ship.SplashSpatialM.Position = shipPointMid;
            ship.SplashSpatialM.Rotation = rotation;

            // Speed percent
            float speedPercent = speed / ship.Spec.BaseMaxVelocity;
            float speedRateOfChange = speed / ship.VelocityMax;

            float impactSize = 4.5f;
            // Worked example at full speed (rate 1) and 60 fps: intensity = 0.0167 * 8 ≈ 0.13 per
            // frame. The radius scale is 1 * 1 = 1, and with sideLen 2 the extent is 1 * 16 = 16.
            // A stationary ship gets zero extent.
            float baseIntensity = deltaTime * (speedRateOfChange * 4.0f + 4.0f);
            float radiusScale = speedRateOfChange * (speedRateOfChange * 0.5f + 0.5f);
            float extentScale = radiusScale * (sideLen * 4.0f + 8.0f);
            float dragMul = speed * deltaTime;
            Vector3 drag = forward * dragMul;

            // new foam trail
            Vector3 lastFoamPosition = ship.FoamTrailPositions[ship.LastFoamTrailIdx];
            float distFoam = impactSize * 2;
            float distFoamSq = distFoam * distFoam;
            Vector3 posXy = position;
            posXy.Z = 0;
            if ((lastFoamPosition-posXy).LengthSquared() > distFoamSq ||
                ship.TimeSinceFoamTrail > 5.0f)
            {
                int nextIdx = ship.LastFoamTrailIdx + 1;
                if (nextIdx >= 5)
                    nextIdx = 0;

                ship.LastFoamTrailIdx = nextIdx;
                ship.FoamTrailPositions[nextIdx] = posXy;
                ship.TimeSinceFoamTrail = 0.0f;
            }
            else
            {
                ship.TimeSinceFoamTrail += deltaTime;
            }

            // Apply forces to sea
            #region appy sea forces
            if (distCam < 100)
            {
                // push at the sides
                Vector3 front = right * (sideLen - impactSize * 0.25f);
                // The side foam points sit inside the hull width by a quarter of impactSize, i.e.
                // plus and minus (sideLen - 1.125) along right.
                Vector3 side = position + front;
                Vector3 other = position - front;
                float windForce = world.EnvironmentSystem.WindSpeedPercent;
                // Catapult-class ships get no bow foam. Their wind factor is floored at 0.5, so
                // they always take the wind-scaled Set branch below.
                if (ship.Spec.Class != ShipClass.Catapult)
                {
                    world.Sea.AddFoamRateAround(floatPoint.X, floatPoint.Y, impactSize, extentScale, baseIntensity);
                }
                else
                {
                    windForce = MathUtil.Max(windForce, 0.5f);
                }

                // other sea/foam effects
                // right size
                world.Sea.AddFoamRateAround(other.X, other.Y, impactSize, extentScale, baseIntensity);

                // left size
                world.Sea.AddFoamRateAround(side.X, side.Y, impactSize, extentScale, baseIntensity);

                // more pronounced at the centre and stern when the wind is high
                if (windForce < 0.5f)
                {
                    world.Sea.AddFoamRateAround(position.X, position.Y, impactSize, extentScale, baseIntensity);
                    world.Sea.AddFoamRateAround(shipPointStern.X, shipPointStern.Y, impactSize, extentScale, baseIntensity);
                }
                else
                {
                    world.Sea.SetFoamRateAround(position.X, position.Y, impactSize * windForce, extentScale, baseIntensity * windForce);
                    world.Sea.SetFoamRateAround(shipPointStern.X, shipPointStern.Y, impactSize * windForce, extentScale, baseIntensity * windForce);
                }

            }
            #endregion
            // Apply forces to world
            Vector3 seaNormal = world.GetWorldNormal(position);
            // Ten percent of the acceleration impulse along the world normal, multiplied by its
            // own saturated value. Negatives become 0, values in 0..1 are squared, and larger
            // values pass through. For example, a dot of 5 gives 0.5, which becomes 0.25.
            float impact = Vector3.Dot(ship.AccelImpulse, seaNormal) * 0.1f;
            impact *= MathUtil.Saturate(impact);

            // affect sea with movement
            #region apply forces to sea from wake
            if (local)
            {
                // The wake line runs from the ship centre to 1.25 times the bow extent along the
                // ship's forward axis.
                Vector3 floatTo = position + ship.Spec.ExtentsLengthFront * 1.25f * ship.Spatial.Forward;
                Vector3 floatFrom = position;
                Vector3 floatRight = ship.Spatial.Right * ship.Spec.ExtentsWidthSide * 0.5f; 
                float effectMul = 1.0f;
                float speeds = speedRateOfChange + speedPercent;
                float strength = ship.Spec.ExtentsUp * 0.5f;
                float radius = ship.Spec.ExtentsWidthSide * 0.5f;
                int steps = 4;
                float stepPercent = 1.0f/steps;
                // Steps a = 0, 0.25, 0.5, 0.75 and 1. The 1.001 bound keeps the final 1.0 sample
                // despite float accumulation, giving five sea writes per frame.
                for(float a = 0.0f; a <= 1.001f; a += stepPercent)
                {
                    Vector3 impactPosition = Vector3.Lerp(floatFrom, floatTo, a);
                    Vector3 from = impactPosition;
                    // The wave height is measured against the ship's Z, lowered by a quarter of
                    // the hull offset. Strength is a quarter of that, clamped to [0, ExtentsUp /
                    // 2].
                    float waveHeight = world.GetWorldHeight(from) - position.Z - ship.Spec.HullOffset * 0.25f;
                    float waveStrength = MathUtil.Clamp(waveHeight * 0.25f, 0.0f, strength);
                    float finalStrength = waveStrength * effectMul;
                    float impactInt = deltaTime * speeds;
                    impactInt = MathUtil.Saturate(impactInt * effectMul);
                    // Blends from minus the strength at the centre to plus the strength at the far
                    // end. At a = 0.25 it is -0.5s, at 0.5 it is 0, and at 1 it is +s.
                    finalStrength = a * finalStrength + (1.0f - a) * -finalStrength;
                    world.Sea.SetHeightRateAround(from.X, from.Y, radius, finalStrength, impactInt, finalStrength * 0.5f, impactInt);
                }
            }
            #endregion

            #region spawn sea particle effects
            // Splash effects
            if (distCam < 100)
            {
                // splashes on eng/cat
                float deltaTimeScale = local?0.5f:1.0f;
                // Bow and side splashes fire every 0.5 s for the local ship and every 1 s
                // otherwise. The timer resets after each pass, even when nothing spawns.
                if (ship.TimeSinceSplash + deltaTime >= deltaTimeScale)
                {
                    float lhull = MathUtil.Max(shipBowOffset, 0.0f);
                    float windForce2 = world.EnvironmentSystem.WindSpeedPercent;
                    float windScale = (1.0f + windForce2);
                    // Example: speedPercent 0.6 and wind 0.5 give 0.6 * 1.5 * 0.5 = 0.45. The
                    // bow's positive sea offset can raise the result, clamped to 1.
                    float srcWind = MathUtil.Saturate(speedPercent * (1.0f + windForce2) * 0.5f);
                    float wind = MathUtil.Saturate(MathUtil.Max(srcWind, lhull));
                    Handle<ParticleType> spawnParicleL = SplashLParticle;
                    Handle<ParticleType> spawnParicleR = SplashRParticle;
                    // Frigates add bow and stern splashes at scale 0.75 to 1.0. Galleons recompute
                    // srcWind from speed alone (doubled) and use scale 0.5 to 1.0. Every other
                    // class only swaps the side particle types. All alphas equal the wind value
                    // and must exceed 0.1.
                    if (ship.Spec.Class == ShipClass.Frigate)
                    {
                        if (wind > 0.1f)
                        {
                            float scale = 0.75f + srcWind * 0.25f;
                            Vector4 color2 = new Vector4(1, 1, 1, wind);
                            world.Particles.CreateParticle(SplashBowParticle, ship.SplashSpatial, scale, color2);
                            world.Particles.CreateParticle(SplashSternParticle, ship.SplashSpatialB, scale, color2);
                        }
                    }
                    else if (ship.Spec.Class == ShipClass.Galleon)
                    {
                        srcWind = MathUtil.Saturate(speedPercent * 2.0f);
                        wind = MathUtil.Saturate(MathUtil.Max(lhull, srcWind));
                        if (wind > 0.1f)
                        {
                            float scale = 0.50f + wind * 0.5f;
                            Vector4 color2 = new Vector4(1, 1, 1, wind);
                            world.Particles.CreateParticle(SplashBowGalleonParticle, ship.SplashSpatial, scale, color2);
                            world.Particles.CreateParticle(SplashSternParticle, ship.SplashSpatialB, scale, color2);
                        }
                    }
                    else
                    {
                        spawnParicleL = SplashCataLParticle;
                        spawnParicleR = SplashCataRParticle;
                    }
                    // Side splashes run for every class. Alpha is the larger of srcWind (the
                    // galleon-recomputed value where applicable) and that side's clamped sea
                    // offset. Scale is 1 plus the wind percentage.
                    float windL = MathUtil.Max(srcWind, MathUtil.Saturate(shipBowOffsetL));
                    float windR = MathUtil.Max(srcWind, MathUtil.Saturate(shipBowOffsetR));
                    if (windL > 0.1f)
                    {
                        Vector4 color2L = new Vector4(1, 1, 1, windL);
                        world.Particles.CreateParticle(spawnParicleL, ship.SplashSpatialL, windScale, color2L);
                    }
                    if (windR > 0.1f)
                    {
                        Vector4 color2R = new Vector4(1, 1, 1, windR);
                        world.Particles.CreateParticle(spawnParicleR, ship.SplashSpatialR, windScale, color2R);
                    }

                    ship.TimeSinceSplash = 0;
                }
                else
                {
                    ship.TimeSinceSplash += deltaTime;
                }
            }
            if (distCam < 200)
            {
                // impact splashes
                float deltaTimeScale = local?0.5f:2.0f;
                // Impact splashes fire every 0.5 s for the local ship and every 2 s otherwise.
                if (ship.TimeSinceSplashImpact + deltaTime >= deltaTimeScale)
                {
                    float shipOffsetA = MathUtil.Max(world.GetWorldHeight(floatPoint) - position.Z, 0.0f);
                    // Uses the midpoint of the first two SpatialPoints, so the ship needs at least
                    // two.
                    Vector3 offset = (ship.SpatialPoints[0].Position + ship.SpatialPoints[1].Position) * 0.5f;
                    float shipOffsetB = MathUtil.Max(world.GetWorldHeight(offset) - offset.Z, 0.0f);
                    // Only sea rising above half the hull height counts. For example, ExtentsUp 4
                    // and an offset of 3 give 3 / 4 - 0.5 = 0.25.
                    float dmg = MathUtil.Saturate(MathUtil.Max(shipOffsetB, shipOffsetA) / ship.Spec.ExtentsUp - 0.5f);
                    float finalValue = MathUtil.Saturate(dmg + impact);
                    float scale = ship.Spec.ExtentsUp * ship.Spec.ExtentsWidthFront * (1.0f + dmg) * 0.25f;

                    // The timer resets only when a splash actually spawns. Otherwise it stays at
                    // or past the threshold and is re-tested every frame without growing.
                    if (finalValue > 0.1f)
                    {
                        Vector4 color2 = new Vector4(1, 1, 1, finalValue);
                        world.Particles.CreateParticle(SplashImpact, ship.SplashSpatialM, scale, color2);
                        ship.TimeSinceSplashImpact = 0;
                    }
                }
                else
                {
                    ship.TimeSinceSplashImpact += deltaTime;
                }
            }
            #endregion

            #region update damage effects
            // update damage effect locations
            Vector3 shipCenter = new Vector3(0.0f, 0.0f, ship.Spec.ExtentsUp * 0.7f);

            float widthScale = 1.0f;
            float lengthScale = 0.8f;

            if (ship.Spec.Class == ShipClass.Catapult)
                lengthScale = 0.6f;

            ship.DamageFrontSpatial.Position = position + Vector3.Transform(Vector3.UnitY * ship.Spec.ExtentsLengthFront * lengthScale, rotation) + shipCenter;
            ship.DamageBackSpatial.Position = position + Vector3.Transform(Vector3.UnitY * -ship.Spec.ExtentsLengthBack * lengthScale, rotation) + shipCenter;
            ship.DamageRightSpatial.Position = position + Vector3.Transform(Vector3.UnitX * ship.Spec.ExtentsWidthSide * widthScale, rotation) + shipCenter;
            ship.DamageLeftSpatial.Position = position + Vector3.Transform(Vector3.UnitX * -ship.Spec.ExtentsWidthSide * widthScale, rotation) + shipCenter;

            ship.DamageFrontSpatial.Rotation = rotation;
            ship.DamageBackSpatial.Rotation = rotation * MathUtil.BackRot;
            ship.DamageLeftSpatial.Rotation = rotation * MathUtil.LeftRot;
            ship.DamageRightSpatial.Rotation = rotation * MathUtil.RightRot;

            // update damage effects intensities
            float deltaTimeScaleDmg = 3;
            // Damage smoke is re-emitted every 3 seconds. SideInstance is read here as 0 front, 1
            // right, 2 back and 3 left. Each side emits only once it has lost more than about a
            // quarter of its health.
            if (ship.TimeSinceDamageParticles + deltaTime >= deltaTimeScaleDmg)
            {
                float damagePercent = 1.0f - ship.SideInstance[0].HealthPercent + 0.001f;
                if (damagePercent > 0.25f)
                    SpawnShipDamageParticle(world.Particles, ship.DamageFrontSpatial, damagePercent);

                damagePercent = 1.0f - ship.SideInstance[2].HealthPercent + 0.001f;
                if (damagePercent > 0.25f)
                    SpawnShipDamageParticle(world.Particles, ship.DamageBackSpatial, damagePercent);

                damagePercent = 1.0f - ship.SideInstance[3].HealthPercent + 0.001f;
                if (damagePercent > 0.25f)
                    SpawnShipDamageParticle(world.Particles, ship.DamageLeftSpatial, damagePercent);

                damagePercent = 1.0f - ship.SideInstance[1].HealthPercent + 0.001f;
                if (damagePercent > 0.25f)
                    SpawnShipDamageParticle(world.Particles, ship.DamageRightSpatial, damagePercent);

                ship.TimeSinceDamageParticles = 0.0f;
            }
            else
            {
                ship.TimeSinceDamageParticles += deltaTime;
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Maps damage to alpha with a steep rise near full damage. For 0.3: 0 * 0.5 + 0.15 = 0.15,
        /// then 1 - 0.85² ≈ 0.28. For 0.5: 0.25, then 1 - 0.75² ≈ 0.44. For 1.0: 1.0, then 1 - 0² =
        /// 1.
        /// </summary>
        private static void SpawnShipDamageParticle(ParticleController particles, Spatial spatial, float dmgPercent)
        {
            dmgPercent = MathUtil.Saturate(dmgPercent * 2.0f - 1.0f) * 0.5f + 0.5f * dmgPercent;
            dmgPercent = 1.0f - dmgPercent;
            dmgPercent = 1.0f - dmgPercent * dmgPercent;
            Vector4 color = new Vector4(1, 1, 1, dmgPercent);
            particles.CreateParticle(ShipDamageParticle, spatial, 1.0f, color);
        }

        /// <summary>
        /// Removes particles bound to the four splash spatials, the four damage spatials, the ship
        /// spatial and the first NestCount entries of NestSpatials.
        /// </summary>
        public static void StopEffects(World world, Ship ship)
        {
            world.Particles.RemoveParticles(ship.SplashSpatial);
            world.Particles.RemoveParticles(ship.SplashSpatialL);
            world.Particles.RemoveParticles(ship.SplashSpatialR);
            world.Particles.RemoveParticles(ship.SplashSpatialB);
            world.Particles.RemoveParticles(ship.DamageFrontSpatial);
            world.Particles.RemoveParticles(ship.DamageBackSpatial);
            world.Particles.RemoveParticles(ship.DamageLeftSpatial);
            world.Particles.RemoveParticles(ship.DamageRightSpatial);
            world.Particles.RemoveParticles(ship.Spatial);

            int numNest = ship.NestCount;
            for (int a = 0; a < numNest; a++)
            {
                world.Particles.RemoveParticles(ship.NestSpatials[a]);
            }
        }
    }
}
