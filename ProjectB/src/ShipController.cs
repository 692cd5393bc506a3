/*
 * Turns player stick input or a simple bot steering rule into sail-speed and turn settings on a
 * Ship, then integrates the ship's hull physics. UpdatePlayer ramps SetSpeedPercent and
 * SetTurnIntensity from the left stick and runs UpdateMovement in fixed steps, keeping leftover
 * time on the ship; UpdateBot picks a turn and runs a single 0.05-second step. UpdateMovement
 * combines wind tack, six hull sample points (buoyancy and drag from ApplyForce) and pushes from
 * town rectangles, other ships and terrain into a linear force and a torque. It then advances
 * rotation, velocity and position and applies collision damage. Smoothing state such as
 * TackSpeedModifier, ForceForward, TurnRotIntensity, HeightAttens, Accel and
 * CollisionForceAttenuated lives on the Ship, so each step builds on the one before.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Holds no per-ship state of its own; every value that must survive between steps is read from
    /// and written back to the Ship passed in.
    /// </summary>
    class ShipController
    {
        const float StanceChangeCoolDown = 1.0f;
        public static void UpdatePlayer(GameManager game, World world, Ship ship)
        {
            // A set SkipNextShipUpdate flag cancels this one update and is cleared, so the ship
            // does not move for this frame and resumes on the next.
            if (world.Player.SkipNextShipUpdate)
            {
                world.Player.SkipNextShipUpdate = false;
                return;
            }
            GameControls controller = game.Controller;

            Vector2 turnVal = controller.AnalogL;
            // The anchor holds only if the ship was already anchored and the stick is released
            // (length under 0.01); any stick movement lifts it.
            bool holdingDown = ship.Anchored && turnVal.Length() < 0.01f;

            ship.Anchored = holdingDown;
            // Outside the Normal state, or while anchored, stick input is overridden: the turn is
            // cut to a quarter (stick X 0.8 becomes 0.2) and Y is forced to -1, which drives the
            // set speed toward zero. Non-Normal states also force the anchored flag on.
            if (ship.State != ShipState.Normal || holdingDown)
            {
                turnVal = new Vector2(turnVal.X * 0.25f, -1);
                holdingDown = true;
            }
            ship.Anchored = holdingDown;

            Vector2 move = turnVal * game.RunTime.FrameTime;
            float frameTime = game.RunTime.FrameTime;
            // Any Y deflection whose square exceeds 0.001 (|Y| above about 0.032) counts as
            // trimming the sail. UpdateMovement later reads SetSpeedAccelerating to decide whether
            // a collision may bleed off set speed.
            bool slam = turnVal.Y * turnVal.Y > 0.001f;
            ship.SetSpeedAccelerating = slam;
            bool trigger = false;
            if (slam)
            {
                // Set speed moves at a quarter of stick Y per second, clamped to [0,1]. Full stick
                // at a frame time of 0.016 adds 0.004, so going from 0 to 1 takes four seconds.
                float setSpeedUnclamped = ship.SetSpeedPercent + turnVal.Y * frameTime * 0.25f;
                float newSetSpeed = MathUtil.Clamp(setSpeedUnclamped, 0, 1);
                // Rumbles only when the set speed crosses an end of its range: leaving 0, reaching
                // 0, reaching 1 or leaving 1, each with a 0.0001 tolerance. For example, 0.998
                // plus 0.004 clamps to 1 and fires the third test.
                if (newSetSpeed > 0.0001f && ship.SetSpeedPercent < 0.0001f ||
                    newSetSpeed < 0.0001f && ship.SetSpeedPercent > 0.0001f ||
                    newSetSpeed > 0.9999f && ship.SetSpeedPercent < 0.9999f ||
                    newSetSpeed < 0.9999f && ship.SetSpeedPercent > 0.9999f)
                {
                    trigger = true;
                    game.Controller.Vibrate(0.2f, 0.5f, 0.5f);
                }
                ship.SetSpeedPercent = newSetSpeed;
            }
            // SlamSail is true only for the update in which such an end crossing happened;
            // otherwise it is reset to false.
            ship.SlamSail = trigger;

            // Turn intensity slews toward stick X by at most 2 per second and is clamped to
            // [-1,1], so a swing from full left to full right takes one second. Example: set 0,
            // stick 1, frame 0.016 gives a maxDiff of 0.032 and a new set turn of 0.032.
            float setTurn = ship.SetTurnIntensity;
            float turnDiff = turnVal.X - setTurn;
            float maxDiff = MathUtil.Min(MathUtil.Abs(turnDiff), frameTime * 2);
            setTurn += MathUtil.Clamp(turnDiff, -maxDiff, maxDiff);
            ship.SetTurnIntensity = MathUtil.Clamp(setTurn, -1, 1);

            float actTurnAbs = MathUtil.Abs(ship.SetTurnIntensity);
            // Continuous rumble for one frame, scaled by how hard the ship is turning (at most
            // 0.05 and 0.025 at full turn).
            game.Controller.Vibrate(frameTime, actTurnAbs * 0.05f, actTurnAbs * 0.025f);

            // Fixed-step accumulator. Leftover time from the last frame plus this frame is clamped
            // to four steps' worth, and each step is this frame's time long. With a steady frame
            // time, exactly one step runs and nothing is left over; with varying frame times,
            // between zero and four steps can run.
            float updateTime = frameTime;
            float tempFrameTime = ship.PhysicsUpdate + frameTime;
            tempFrameTime = MathUtil.Clamp(tempFrameTime, 0, updateTime * 4);
            int physicsUpdateCount = 0;
            while (tempFrameTime >= updateTime)
            {
                UpdateMovement(updateTime, world, ship);
                tempFrameTime -= updateTime;
                physicsUpdateCount++;
            }
            // Records how many steps ran, and keeps the remainder in PhysicsUpdate for the next
            // frame's accumulator.
            ship.PhysicsUpdatesPerFrame = physicsUpdateCount;
            ship.PhysicsUpdate = tempFrameTime;
        }
        /// <summary>
        /// Steering for an AI ship. Only the X (turn) value reaches the ship, through
        /// SetTurnIntensity; the step length is fixed at 0.05 seconds rather than taken from the
        /// frame time.
        /// </summary>
        public static void UpdateBot(GameManager game, World world, Ship ship)
        {
            RunTime rt = game.RunTime;

            WorldLocation loc = ship.Location;
            WorldSector curSector;
            world.GetSector(loc, out curSector);
            // The section type comes from the world map indexed by the ship's section and decides
            // below whether the bot steers back toward the section centre.
            SectionType type = world.Map.Map[loc.SectionIdx];

            bool inFavorableDirection = false;
            // Set the set speed to the relative speed
            Vector2 turnVal = new Vector2();
            if (ship.Velocity.Length() > 9)
            {
                turnVal.Y = -0.95f;
            }
            else
            {
                turnVal.Y = 0.95f;
            }
            // Steering toward the centre happens only in sections that are neither ClosedWater nor
            // OpenWater; in the two water types the bot always turns randomly.
            if (type != SectionType.ClosedWater && type != SectionType.OpenWater)
            {
                // PositionInSection is negated, so dirToCenter points from the ship toward the
                // section origin; distOut is the cosine between the heading and that direction and
                // is positive when the ship already faces inward.
                Vector3 dirToCenter = -loc.PositionInSection;
                MathUtil.Normalize(ref dirToCenter);
                float distOut = Vector3.Dot(dirToCenter, ship.Spatial.Forward);
                if (distOut > 0)
                {
                    // distOutSaturated is 1 within 250 units of the centre and falls linearly to 0
                    // at 500. Because the test sum is at most twice this value, no steering
                    // happens beyond 437.5 units even when heading straight in; at 300 units (0.8)
                    // it always passes.
                    float distOutSaturated = 1 - MathUtil.Saturate((loc.PositionInSection.Length() - 250) / 250.0f);
                    float distFunc = distOut * distOutSaturated;
                    if (distOutSaturated + distFunc > 0.5f)
                    {
                        // The sign of the cross product's Z picks the side; the turn magnitude is
                        // distFunc, negated when right is true.
                        bool right = Vector3.Cross(dirToCenter, ship.Spatial.Forward).Z > 0;
                        inFavorableDirection = true;
                        if (right)
                        {
                            turnVal.X = -distFunc;
                        }
                        else
                        {
                            turnVal.X = distFunc;
                        }
                    }
                }
            }
            // Without a favourable heading, a new MathUtil.Rand(-1, 1) turn is drawn on every
            // update.
            if (!inFavorableDirection)
            {
                turnVal.X = MathUtil.Rand(-1, 1);
            }

            // SetTurnIntensity is written before the capsize check, so the capsized override
            // changes only the local turnVal and not the ship's turn setting.
            ship.SetTurnIntensity = turnVal.X;
            if (ship.State == ShipState.CapSized)
            {
                turnVal.X = 0.0f;
                turnVal.Y = -1;
            }

            Vector2 move = turnVal * rt.FrameTime;

            // Runs one movement step of a fixed 0.05 seconds, then refreshes the ship's prop with
            // its flag set to true and forces it visible.
            UpdateMovement(0.05f, world, ship);
            ship.UpdateProp(world.WorldOffset, world, true);
            ship.ShipProp.Visible = true;
        }
        /// <summary>
        /// Advances one ship by one physics step of frameTime seconds, reading and updating many
        /// Ship fields in place. The order matters: forces are summed before rotation is
        /// integrated, velocity is integrated before position, and damage uses the values just
        /// written.
        /// </summary>
        public static void UpdateMovement(float frameTime, World world, Ship ship)
        {
            // aliveScale starts at 4 and sizes the sail force area here; later it is raised by the
            // turn amount and passed to ApplyForce as its friction scale.
            float aliveScale = 4;

            Vector3 startPos = ship.Location.PositionInSection;
            Vector3 pos = startPos;
            Vector3 forward = ship.Spatial.Forward;
            Vector3 right = ship.Spatial.Right;
            Quaternion rot = ship.Spatial.Rotation;
            Quaternion rotInv;
            // The conjugate of the unit rotation is its inverse and is used to move world vectors
            // into ship-local space.
            Quaternion.Conjugate(ref rot, out rotInv);

            float velMulti = ship.VelocityPercent;
            float setTurn = ship.SetTurnIntensity;

            Vector3 windDir = world.EnvironmentSystem.WindDir;
            Vector3 shipDir = forward;
            float windSpeedPercent = world.EnvironmentSystem.WindSpeedPercent;
            float winddot = Vector3.Dot(shipDir, windDir);
            // winddirnocross is the ship's heading flattened to the horizontal and normalized,
            // whatever its name suggests.
            Vector3 winddirnocross = shipDir;
            winddirnocross.Z = 0.0f;
            MathUtil.Normalize(ref winddirnocross);
            // While actively turning (|setTurn| above about 0.032), the intended heading follows
            // the current one. Otherwise the local setTurn is replaced by a tiny correction,
            // proportional to the heading's drift from DirectionIntended, found by crossing the
            // intended heading with UnitZ.
            if (setTurn * setTurn > 0.001f)
            {
                ship.DirectionIntended = winddirnocross;
            }
            else
            {
                Vector3 crossedWind = Vector3.Cross(ship.DirectionIntended, Vector3.UnitZ);
                float dotted = -Vector3.Dot(crossedWind, winddirnocross);
                setTurn = dotted * 0.000001f;
            }

            float worldHeight = world.GetWorldHeight(pos);
            // frictionScale is how far the position lies below world height, in units of
            // ExtentsUp, and is never negative. sandFrictionScale is 1 when the position is at
            // most 1 unit above world height and falls to 0 at ExtentsUp + 1 above; it scales
            // turning torque.
            float frictionScale = MathUtil.Max((worldHeight - pos.Z) / ship.Spec.ExtentsUp, 0.0f);
            float sandFrictionScale = MathUtil.Saturate((worldHeight - pos.Z + ship.Spec.ExtentsUp + 1) / ship.Spec.ExtentsUp);
            MathUtil.Max(frictionScale * frictionScale, 0.0f);

            // Tack angle in degrees between the heading and the wind line (0–90, since the dot is
            // taken as an absolute). tackAng peaks at 1 at 45 degrees and reaches 0 at 0 and 90
            // degrees, because 0.02222 is about 1/45; tackTolerance maps this onto 0.667–1.
            float tackRad = MathUtil.Acos(MathUtil.Abs(winddot));
            float tackDeg = tackRad * (180 / (float)Math.PI);
            float tackAng = 1 - (MathUtil.Abs(45 - tackDeg) * 0.02222f);
            float tackTolerance = MathUtil.Saturate(tackAng * 0.33333f + 0.66666f);
            // tackWind runs from 0.333 when the heading opposes WindDir to 0.999 when it matches,
            // and tackResult from 0.75 to 1.25 with wind speed. Example: 45 degrees with wind
            // along the heading (dot 0.707) and speed 0.5 gives 1 × 0.902 × 1.0, a bonus of 0.902.
            float tackWind = MathUtil.Saturate(winddot * 0.5f + 0.5f) * 0.666f + 0.333f;
            float tackResult = windSpeedPercent * 0.5f + 0.75f;
            float tackBonus = tackResult * tackTolerance * tackWind;

            tackBonus = MathUtil.Min(1.0f, tackBonus);
            // WindTackPercent is nonzero only when the heading opposes WindDir; it reaches the
            // tolerance cap once the dot falls to about -0.704.
            ship.WindTackPercent = MathUtil.Min(tackTolerance, MathUtil.Saturate(-winddot * 1.42f));

            // Docking helper
            Town town = world.CurrentSector.Town;
            // Docking helper: when the current sector has a town, the distance from
            // world.WorldOffset to its dock (or to the town location if no dock building is found)
            // is scaled by 0.015. speedRelevance is 0 within about 53.3 units and 1 beyond 60
            // units.
            float speedRelevance = 1.0f;
            if (town.TownSize > 0)
            {
                WorldLocation wloc = town.Location;
                Building building = town.GetBuilding(world.WorldOffset.PositionInSection, BuildingTypes.Dock);
                if (building != null)
                {
                    wloc.PositionInSection = building.Spatial.Position;
                    
                }
                float dist = world.WorldOffset.RelativePositionWrap(wloc).Length();
                dist *= 15.0f / 1000.0f;
                speedRelevance = MathUtil.Saturate((dist - 0.8f) * 10.0f);
                // Near the dock, tackBonus blends toward a fixed 0.4, and speedRelevance also
                // scales the wave speed and the wind passed to ApplyForce, so docking ships are
                // pushed less.
                tackBonus = tackBonus * speedRelevance + (1.0f - speedRelevance) * 0.4f;
            }


            // Turning slows how fast TackSpeedModifier eases toward the new bonus: a full turn
            // leaves only 10% of the rate. The result is clamped to [0,1] and kept on the ship for
            // the next step.
            float tackCrossMod = 1 - MathUtil.Abs(setTurn) * 0.9f;
            tackBonus = MathUtil.Lerp(frameTime * tackCrossMod, ship.TackSpeedModifier, tackBonus);
            tackBonus = MathUtil.Clamp(tackBonus, 0, 1);
            ship.TackSpeedModifier = tackBonus;

            float velMax = ship.VelocityMax;
            float forceTrans = 0;

            // The sail force scale is built from the hull offset and extents, times aliveScale
            // (still 4 here), 1001.225 and twice BaseMaxVelocity.
            float hullOffset = MathUtil.Abs(ship.Spec.HullOffset);
            float frictionVolume = hullOffset * ship.Spec.ExtentsWidthFront * 2;
            frictionVolume += hullOffset * (ship.Spec.ExtentsWidthBack +
                ship.Spec.ExtentsLengthFront + ship.Spec.ExtentsWidthBack) *
                2.0f * 0.1f;
            float shipArea = frictionVolume * aliveScale * 1001.225f;
            shipArea *= ship.Spec.BaseMaxVelocity * 2;
            // overWaterScale is 1 when the hull bottom (pos.Z minus the hull offset) is at least
            // 0.5 below world height and 0 when it is at or above it. sailLostScale is 1 up to
            // VelocityPercent 1 and 0 from 1.1, cutting thrust when overspeeding.
            float overWaterScale = MathUtil.Saturate((worldHeight - (pos.Z - hullOffset)) * 2);
            float sailLostScale = 1 - MathUtil.Saturate((ship.VelocityPercent - 1) * 10);
            float landCloseScale = 1 - MathUtil.Saturate((world.GetTerrainHeight(pos) + hullOffset) * 0.1f / hullOffset);
            // Sail thrust is the product of set speed, tack modifier, area and the two scales, so
            // any zero factor removes thrust entirely.
            forceTrans = ship.SetSpeedPercent * ship.TackSpeedModifier * shipArea * overWaterScale * sailLostScale;

            // Lerp the velocity modifier towards it's intended value
            forceTrans = MathUtil.Lerp(frameTime * 0.5f, ship.ForceForward, forceTrans);

            // When the smoothed collision force opposes the heading, half of it is added to the
            // thrust direction. For a head-on hit (dot -1) this gives forward + 0.5 × (-forward),
            // which halves the thrust.
            Vector3 directionSanitized = forward;
            Vector3 collisionForceAttenuated = ship.CollisionForceAttenuated;
            MathUtil.Normalize(ref collisionForceAttenuated);
            float colDot = Vector3.Dot(collisionForceAttenuated, directionSanitized);
            if (colDot < -0.00001f)
            {
                float colForceScale = -Vector3.Dot(collisionForceAttenuated, directionSanitized);
                directionSanitized = directionSanitized + colForceScale * collisionForceAttenuated * 0.5f;
            }

            // Determine angular velocity
            float slowSpeed = MathUtil.Max(ship.VelocityPercent, 0.0f);
            // Turn speed is 2 at rest and equals VelocityMax at VelocityPercent 1. slowSpeed is
            // not capped above 1 in the first term, so it keeps growing when overspeeding.
            float turnSpeed = ship.VelocityMax * slowSpeed +
                (1 - MathUtil.Saturate(slowSpeed)) * 2.0f;
            Vector3 turnDir = right * MathUtil.Sign(setTurn);
            Vector3 turnDirForward = Vector3.UnitX * MathUtil.Sign(setTurn);
            // Yaw torque has the opposite sign to setTurn and eases through TurnRotIntensity at a
            // rate of frameTime × BaseTurnSpeed. After scaling by frameTime it becomes the yaw
            // angle applied about Z when the rotation is composed.
            float torque = -setTurn * ship.Spec.BaseTurnSpeed *
                sandFrictionScale * turnSpeed * 0.15f;
            torque = MathUtil.Lerp(frameTime * ship.Spec.BaseTurnSpeed, ship.TurnRotIntensity, torque);
            ship.TurnRotIntensity = torque;
            torque *= frameTime;


            // ForceForward stores the eased thrust, so the next step's lerp starts from it.
            ship.ForceForward = forceTrans;

            // Thrust is kept horizontal; vertical motion comes only from the per-point forces.
            Vector3 accelFinal = forceTrans * directionSanitized;
            accelFinal.Z = 0;

            // The friction scale passed to ApplyForce rises from 4 to 6 at full turn, increasing
            // water drag while turning.
            aliveScale *= MathUtil.Abs(setTurn) * 0.5f + 1;
            Vector3 velocityNormal = ship.Velocity;
            Vector3 velocityNormalDir = velocityNormal;
            MathUtil.Normalize(ref velocityNormalDir);

            float extentsHeight = ship.Spec.ExtentsUp;
            Vector3 p = pos;
            float worldHeiTest = world.GetWorldHeight(p);
            Vector3 worldNormTest = world.GetWorldNormal(p);
            float extentsLength = ship.Spec.ExtentsLengthFront * 0.75f;
            float extentsBack = ship.Spec.ExtentsLengthBack;
            float modInverse = 1.0f / (extentsLength + extentsBack);
            float percentFactorFront = (extentsLength) * modInverse;
            float extentsWidth = ship.Spec.ExtentsWidthSide;
            float extentsBottom = ship.Spec.ExtentsUp;
            Vector3 shipUp = ship.Spatial.Up;
            Vector3 shipRight = Vector3.Cross(forward, shipUp);
            MathUtil.Normalize(ref shipRight);
            float timeSlow = frameTime;
            float extHeightInv = 1.0f / extentsBottom;
            // lerpMath is passed as the wave speed: 0 where the sampled height is at or below zero
            // or near the dock, and up to 12 once the height reaches 10.
            float lerpMath = 12.0f * speedRelevance * MathUtil.Saturate(worldHeiTest * 0.1f);

            Quaternion accelRot;
            float angularSum = 0.0f;
            // accelRot is a small rotation about the angular velocity axis, with an angle of 0.1 ×
            // |ω|, used to find the direction each hull point moves as the ship spins.
            Vector3 angularNormalized = ship.AngularVelocity;
            Vector3 angvelNorm = angularNormalized;
            float distance = angularNormalized.Length();
            MathUtil.Normalize(ref angvelNorm);
            angularSum = distance;
            accelRot = Quaternion.CreateFromAxisAngle(angvelNorm,
                distance * 0.1f);

            // atDock makes the ship-to-ship check skip ships of the same faction.
            bool atDock = ship.DockableArea(world);

            // p0 sums collision directions, p1 opposed forces, p2 the opposed forces of the wider
            // town check, and p5 island pushes; p4 stays zero.
            Vector3 p0, p1, p2, p4, p5;
            p0 = Vector3.Zero;
            p1 = Vector3.Zero;
            p2 = Vector3.Zero;
            p4 = Vector3.Zero;
            p5 = Vector3.Zero;

            // LinearForce from the previous step is the force the collision helpers test against
            // obstacles.
            Vector3 accelLinear = ship.LinearForce;
            Vector3 comAxis = ship.Spec.HullCenterOfMass;
            // Each of the six hull points gets one sixth of the hull cross-section area.
            float hullArea = ship.Spec.HullCrossSectionArea / 6.0f;
            float hullCross = 0;
            for (int i = 0; i < 6; i++)
            {
                Vector3 intendedSampleLocation = ship.SpatialPoints[i].Position;
                float localHeight = world.GetWorldHeight(intendedSampleLocation);
                
                hullCross += localHeight;
            }
            hullCross /= 6.0f;
            // Per-point surface heights are smoothed. A rising surface is followed at a rate of
            // frameTime; a falling one is followed at once in the Normal state, but at frameTime
            // when anchored or not Normal. Example: past 0, sample 1, frame 0.016 gives 0.016.
            float mixBaseTimeTowards = frameTime;
            float mixAttenTime = 1.0f;
            if (ship.Anchored || ship.State != ShipState.Normal)
            {
                mixAttenTime *= 0.5f;
                mixAttenTime = frameTime;
            }
            float mixBaseTimeAway = 1 - mixBaseTimeTowards;
            float mixAttenTimeAway = 1 - mixAttenTime;
            float extentsUp = ship.Spec.ExtentsUp;
            for (int i = 0; i < 6; i++)
            {
                Vector3 intendedSampleLocation = ship.SpatialPoints[i].Position;
                Vector3 s = ship.Spec.HullPositions[i];
                // Lever arm from the centre of mass in hull space. The direction it moves under
                // accelRot, rotated to world and scaled by |ω| and the arm length, approximates
                // this point's spin velocity.
                Vector3 intendedWorldSampleLoc = s - comAxis;
                Vector3 intendedWorldSampleLocTravel = Vector3.Transform(intendedWorldSampleLoc, accelRot) - intendedWorldSampleLoc;
                MathUtil.Normalize(ref intendedWorldSampleLocTravel);
                Vector3 intendedWorldVel = Vector3.Transform(intendedWorldSampleLocTravel, rot) * angularSum * intendedWorldSampleLoc.Length();
                float sampleHeight = world.GetWorldHeight(intendedSampleLocation);
                float pastHeight = ship.HeightAttens[i];
                if (sampleHeight > pastHeight)
                {
                    sampleHeight = sampleHeight * mixBaseTimeTowards + pastHeight * mixBaseTimeAway;
                }
                else
                {
                    sampleHeight = sampleHeight * mixAttenTime + pastHeight * mixAttenTimeAway;
                }
                ship.HeightAttens[i] = sampleHeight;
                Vector3 intendedWorldNormal = world.GetWorldNormal(intendedSampleLocation);
                Vector3 intendedWorldSamplePointVel = velocityNormal + intendedWorldVel;
                Vector3 shipHullNormal = ship.Spec.HullNormals[i];
                float mass = ship.Spec.HullMass[i];
                float offset = ship.Spec.HullOffsets[i];
                Vector3 pointVel1;
                // pointVel1 holds the hull normal of this point rotated into world space; the
                // unrotated normal is also passed along for local comparisons.
                Vector3.Transform(ref shipHullNormal, ref rot, out pointVel1);
                // ApplyForce returns the gravity, buoyancy, drag and wave push acting at this hull
                // point.
                Vector3 pointForce1 = ApplyForce(ref rot, ref rotInv,
                    extentsUp, intendedSampleLocation.Z, sampleHeight, intendedWorldNormal,
                    shipHullNormal, pointVel1, hullArea, offset,
                    intendedWorldSamplePointVel, frameTime, 
                    ship.Spec.HullMass[i],
                    ship.Spec.HullVolume[i], lerpMath, aliveScale, windDir, windSpeedPercent * speedRelevance);
                Vector3 colDependent;
                Vector3 colOpposed;
                // CollisionForceCollidable returns forceOpposed first and colDir second, so
                // colDependent receives the force and colOpposed the direction here.
                CollisionForceCollidable(world, ship, intendedSampleLocation, pointVel1, intendedWorldSamplePointVel, accelLinear,
                    mass, 1, out colDependent, out colOpposed);
                p1 = p1 + colDependent;
                p0 += colOpposed;
                MathUtil.Normalize(ref colOpposed);
                // A second town check with radius 2 contributes only its force, to p2; its
                // direction is not used.
                CollisionForceCollidable(world, ship, intendedSampleLocation, pointVel1, intendedWorldSamplePointVel, accelLinear,
                    mass, 2, out colDependent, out colOpposed);
                p2 = p2 + colDependent;

                // Ship contacts add their mass-weighted normals to p1 and their directions to p0.
                CollisionForceShips(atDock, world, ship, intendedSampleLocation, pointVel1, intendedWorldSamplePointVel, accelLinear,
                    mass, 1, out colDependent, out colOpposed);
                p1 = p1 + colDependent;
                p0 = p0 + colOpposed;

                // Calculate collision force to island
                Vector3 forcePointOut;
                Vector3 accel;
                CollisionForceIsland(world, ship, intendedSampleLocation, pointVel1, 
                    intendedWorldSamplePointVel, accelLinear,
                    mass, 
                    extentsHeight, 
                    out forcePointOut, out accel);
                // Island acceleration accumulates into p5, while a fifth of the island point force
                // is added to this point's force.
                p5 = p5 + accel;
                forcePointOut = pointForce1 + 0.2f * forcePointOut;
                // Each point's force is stored on the ship for the torque loop below.
                ship.ForcePoints[i] = forcePointOut;
            }
            
            MathUtil.Normalize(ref p0);
            MathUtil.Normalize(ref p2);
            Vector3 colSum = Vector3.Zero;
            float colCoeff = 0.0f;
            // angularOffset is the centre of mass in world space, the pivot for all torques.
            Vector3 angularOffset = ship.Spatial.Position + 
                Vector3.Transform(ship.Spec.HullCenterOfMass, ship.Spatial.Rotation);
            Vector3 totalSum = Vector3.Zero;
            // Base linear force: thrust plus island pushes scaled by 40 × TotalMass.
            Vector3 totalForce = accelFinal + p5 * ship.Spec.TotalMass * 40 + p4;

            // Each point force adds to the linear total, and its torque R × A about the centre of
            // mass adds to totalSum.
            for (int i = 0; i < 6; i++)
            {
                Vector3 A = ship.ForcePoints[i];
                Vector3 P = ship.SpatialPoints[i].Position;
                totalForce += A;

                Vector3 R = P - angularOffset;
                float PARA_length = Vector3.Dot(A, R) / Vector3.Dot(R, R);
                Vector3 PARA = R * PARA_length;
                Vector3 PERP = A - PARA;
                Vector3 paR = Vector3.Cross(R, A);
                totalSum += paR;
            }
            float hullMassMultiplier = ship.Spec.TotalMass * 0.2f;

            // Add up momentum
            Vector3 UpImp = ship.Spatial.Position - extentsHeight * ship.Spatial.Up;
            Vector3 UpF = -Vector3.UnitZ * 10.0f * hullMassMultiplier * 0.4f;
            Vector3 UpP = UpImp + ship.Spec.ExtentsWidthFront * ship.Spatial.Forward * 0.5f;

            Vector3 DownP = UpP - angularOffset;
            float DownL = Vector3.Dot(UpF, DownP) / Vector3.Dot(DownP, DownP);
            Vector3 DownF = DownP * DownL;
            Vector3 DownR = UpF - DownF;

            Vector3 UpRes = Vector3.Cross(DownP, UpF);
            totalSum = totalSum + UpRes;

            Vector3 LoF = -Vector3.UnitZ * 10.0f * hullMassMultiplier * 0.4f;
            Vector3 LoP = UpImp - ship.Spec.ExtentsWidthBack * ship.Spatial.Forward * 0.5f;

            Vector3 LoDP = LoP - angularOffset;
            float LoDL = Vector3.Dot(LoF, LoDP) / Vector3.Dot(LoDP, LoDP);
            Vector3 LoDF = LoDP * LoDL;
            Vector3 LoDR = LoF - LoDF;

            Vector3 LoRes = Vector3.Cross(LoDP, LoF);
            totalSum = totalSum + LoRes;

            Vector3 colSum0 = Vector3.Zero;
            // Removes the part of the total force that pushes into the collision direction p0.
            // Example: F = (-10,0,0), p0 = (1,0,0) gives a bounce of (10,0,0), and F becomes zero
            // along X. colSum0 keeps the bounce for CollisionForce.
            if (p0.LengthSquared() > 0.0001f)
            {
                float bounceNorm = MathUtil.Max(-Vector3.Dot(totalForce, p0), 0);
                Vector3 bounce = bounceNorm * p0;
                totalForce += bounce;
                colSum0 += bounce;
            }
            // The wider town check adds a push of 5 × TotalMass along the normalized p2.
            if (p2.LengthSquared() > 0.0001f)
            {
                Vector3 offsetPerp = p2 * ship.Spec.TotalMass * 5.0f;
                totalForce += offsetPerp;
            }

            // The torque is moved into ship-local space before the inverse inertia tensor is
            // applied.
            Vector3 totalSumRot = Vector3.Transform(totalSum, rotInv);
            totalSumRot = totalSumRot * (1.0f - colCoeff) + colSum;

            // Force and torque are clamped to ±100 × TotalMass. LinearForce feeds the next step's
            // collision checks, and Torque feeds the damage check.
            float clampForce = 100.0f * ship.Spec.TotalMass;
            Vector3 linearAccel = totalForce;
            MathUtil.Clamp(ref linearAccel, -clampForce, clampForce, ref linearAccel);
            MathUtil.Clamp(ref totalSumRot, -clampForce, clampForce, ref totalSumRot);
            ship.LinearForce = linearAccel;
            ship.Torque = totalSumRot;

            Vector3 strength = totalSumRot;
            MathUtil.Normalize(ref strength);
            Vector3 angularAccel;
            Vector3.Transform(ref totalSumRot, ref ship.Spec.InertiaTensorInv, out angularAccel);

            Vector3 newAngularVelocity = ship.AngularVelocity +
                angularAccel * frameTime;
            // Angular velocity is damped by a factor of (1 - frameTime) each step, for example
            // 1.6% at 0.016.
            newAngularVelocity *= (1.0f - frameTime);
            // Rotation uses the average axis and the average speed of the old and new angular
            // velocity (trapezoid rule), then appends the steering yaw.
            Vector3 newAngularAverage = newAngularVelocity + ship.AngularVelocity;
            MathUtil.Normalize(ref newAngularAverage);
            float averageAngularLinear = (newAngularVelocity.Length() + ship.AngularVelocity.Length()) * 0.5f;
            ship.AngularVelocity = newAngularVelocity;
            Quaternion angularRot = Quaternion.CreateFromAxisAngle(newAngularAverage, frameTime * averageAngularLinear);
            Quaternion zRotSpaceAccelRot = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, torque);
            Quaternion transformFinal = ship.Spatial.Rotation * angularRot * zRotSpaceAccelRot;
            ship.Spatial.Rotation = transformFinal;

            // Set velocity from acceleration
            Vector3 localVel = linearAccel / ship.Spec.TotalMass;
            Vector3 impulseVel = (localVel - ship.Accel) * 0.5f / frameTime;
            ship.AccelImpulse = ship.AccelImpulse * (1.0f - frameTime * 8) +
                impulseVel * frameTime * 8;
            Vector3 worldSpaceVel = ship.Velocity + (localVel + ship.Accel) * 0.5f * frameTime;
            ship.Accel = localVel;
            
            Vector3 colFinal = Vector3.Zero;
            // Removes any velocity component that heads into the collision direction p0; this also
            // runs when the previous step left a collision force.
            if (p0.LengthSquared() > 0.0001f || ship.CollisionForce.LengthSquared() > 0.00001f)
            {
                float checkDotted = -Vector3.Dot(worldSpaceVel, p0);
                if (checkDotted > 0)
                    colFinal = checkDotted * p0;
            }
            worldSpaceVel += colFinal;
            // CollisionForce combines the force bounce and the velocity correction times mass. Its
            // attenuated copy follows at a rate of 4 per second and deflects thrust in the next
            // step.
            Vector3 totalCol = colSum0 + colFinal * ship.Spec.TotalMass;
            ship.CollisionForce = totalCol;
            ship.CollisionForceAttenuated = Vector3.Lerp(ship.CollisionForceAttenuated,
                totalCol, frameTime * 4);

            // The steering yaw is also applied to the velocity, so momentum turns with the hull.
            Quaternion worldRot = rotInv * zRotSpaceAccelRot * rot;
            Vector3.Transform(ref worldSpaceVel, ref worldRot, out worldSpaceVel);
            // Position advances by the average of the old and new velocity.
            pos += (worldSpaceVel + ship.Velocity) * 0.5f * frameTime;

            Vector3 worldSpaceVelNorm = worldSpaceVel;
            MathUtil.Normalize(ref worldSpaceVelNorm);
            float worldSpaceLength = worldSpaceVel.Length();
            // Speeds above 30 decay toward 30 at a rate of 4 per second, while lower speeds are
            // unchanged. Example: 40 at frame 0.016 becomes 39.36.
            worldSpaceVel = worldSpaceVelNorm * MathUtil.Lerp(frameTime * 4,
                worldSpaceLength, MathUtil.Clamp(worldSpaceLength, 0.0f, 30.0f));

            // Height is kept in a band from world height -4 to +8. Vertical velocity leaving the
            // band is damped at 4 per second, and pos.Z is eased back into the band at the same
            // rate.
            float worldHeightAtArea = world.GetWorldHeight(pos);
            float beachSlope = worldHeightAtArea - 4;
            float swimSlope = worldHeightAtArea + 8;
            if ((swimSlope < pos.Z && worldSpaceVel.Z > 0) ||
                (beachSlope > pos.Z && worldSpaceVel.Z < 0))
            {
                worldSpaceVel.Z = worldSpaceVel.Z * (1 - frameTime * 4);
            }
            ship.Velocity = worldSpaceVel;

            pos.Z = MathUtil.Lerp(frameTime * 4, pos.Z, MathUtil.Clamp(pos.Z, beachSlope, swimSlope));
            // When anchored and either not Normal, dockable or beachable, X and Y are pinned to
            // the start of the step; only height still changes.
            if (ship.Anchored && (ship.State != ShipState.Normal ||
                ship.Dockable(world) ||
                ship.Beachable(world)))
            {
                pos.X = startPos.X;
                pos.Y = startPos.Y;
            }
            // Writing the position back lets the location rebase across sections, and
            // Spatial.Position copies the result. UpdatePoints refreshes the sample points used in
            // the next step.
            ship.Location.PositionInSection = pos;
            ship.Location.RecalculateSectionBasedUponPosition();
            ship.Spatial.Position = ship.Location.PositionInSection;

            ship.UpdatePoints();

            // Collision damage is skipped while the environment is animating.
            if (world.EnvRunTime.Animating == false)
            {
                //Physical damage
                {
                    //Check collision damage
                    float totalTime = ship.TimeSinceCollisionDamage + frameTime;
                    if (totalTime > 1)
                    {
                        totalTime -= 1;
                        ship.TimeCollisionDamage = 0;
                    }
                    ship.TimeSinceCollisionDamage = totalTime;

                    //Check collision damage
                    float collisionMaxCoolDown = 0.25f;
                    // Each one-second window allows at most 0.25 of accumulated damage time.
                    if (ship.TimeCollisionDamage < collisionMaxCoolDown)
                    {
                        float timeCollAvail = collisionMaxCoolDown - ship.TimeCollisionDamage;

                        Vector3 shipNormal = world.GetWorldNormal(p);
                        //Calculate world normal collision
                        float wallCollisionFactor = ship.Spec.ExtentsUp; ;
                        // Wall impact: acceleration along the surface normal at the start
                        // position, times 0.01 × ExtentsUp, minus a 0.3 threshold and floored at
                        // 0.
                        float wallCollision = MathUtil.Max(Vector3.Dot(ship.Accel, shipNormal) * 0.1f * 0.1f * wallCollisionFactor - 0.3f, 0.0f);

                        //Entity collision
                        float totalMassInv = 1.0f / ship.Spec.TotalMass;
                        float entityCollision = ship.CollisionForce.Length();
                        float avgCollision = (entityCollision + ship.CollisionForceAttenuated.Length()) * 0.5f;
                        // Entity impact: the mean of the current and smoothed collision force per
                        // unit mass, times 0.1, minus a 0.5 threshold.
                        avgCollision = MathUtil.Max(avgCollision * totalMassInv * 0.1f - 0.5f, 0.0f);

                        //Torque
                        float torqueCollision = MathUtil.Max(ship.Torque.Length() * totalMassInv * 0.01f - 1.0f, 0);

                        //Land collision
                        float landDifference = frameTime * MathUtil.Saturate(0 - ship.Spatial.Up.Z) * 0.1f;

                        // Impacts are summed and clamped to what is left of the window budget, so
                        // no window deals more than 0.25.
                        float coll = MathUtil.Clamp(wallCollision + avgCollision + torqueCollision + landDifference, 0, timeCollAvail);
                        ship.TimeCollisionDamage += coll;

                        // A collision while the sail is not being trimmed and is set above half
                        // trims it by a frameTime fraction per step.
                        if (avgCollision > 0 && !ship.SetSpeedAccelerating && ship.SetSpeedPercent > 0.5f)
                        {
                            ship.SetSpeedPercent *= 1.0f - frameTime;
                        }
                        if (coll > 0)
                        {

                            Vector3 collDir = ship.CollisionForce;
                            MathUtil.Normalize(ref collDir);
                            Vector3 accelDir = ship.Accel;
                            MathUtil.Normalize(ref accelDir);

                            // The damage direction opposes the weighted impact directions and is
                            // moved into ship-local space. healthScale uses the front base health
                            // for every side.
                            Vector3 totalDir = -(Vector3.UnitZ * (torqueCollision + landDifference) +
                                collDir * avgCollision + accelDir * wallCollision);
                            MathUtil.Normalize(ref totalDir);
                            Quaternion invRot = ship.Spatial.Rotation;
                            invRot.Conjugate();
                            totalDir = Vector3.Transform(totalDir, invRot);
                            float healthScale = coll * ship.Spec.BaseHealth[(int)TargetSide.Front] * 0.75f;
                            // The downward part adds extraMovement to every side. Positive local Y
                            // hits the front, negative Y the back (×2), positive X the right and
                            // negative X the left (×1.5).
                            float extraMovement = MathUtil.Max(-totalDir.Z * healthScale, 0) * 0.5f;
                            float NegY = MathUtil.Max(totalDir.Y * healthScale, 0) * 0.5f + extraMovement;
                            if (NegY > 1)
                                ship.TakePhysicalDamage(TargetSide.Front, NegY);

                            // backVal and leftval are truncated to int before the test, so 1.9
                            // becomes 1 and deals no damage.
                            int backVal = (int)(MathUtil.Max(-totalDir.Y * healthScale, 0) * 2 + extraMovement);
                            if (backVal > 1)
                                ship.TakePhysicalDamage(TargetSide.Back, backVal);

                            float rightVal = MathUtil.Max(totalDir.X * healthScale, 0) * 1.5f + extraMovement;
                            if (rightVal > 1)
                                ship.TakePhysicalDamage(TargetSide.Right, rightVal);

                            int leftval = (int)(MathUtil.Max(-totalDir.X * healthScale, 0) * 1.5f + extraMovement);
                            if (leftval > 1)
                                ship.TakePhysicalDamage(TargetSide.Left, leftval);

                            // Above 0.01 of impact, infantry damage scales with the vertical part
                            // of the direction. It is applied four times, twice to each side, each
                            // randomized between 75% and 125%.
                            if (coll > 0.01f)
                            {
                                float bonusAmount = coll * 100;
                                float infantryDamage = MathUtil.Abs(totalDir.Z) * bonusAmount * 0.5f;
                                int damage;
                                ship.TakeInfantryDamage(TargetSide.Left, infantryDamage * MathUtil.Rand(0.75f, 1.25f), out damage);
                                ship.TakeInfantryDamage(TargetSide.Right, infantryDamage * MathUtil.Rand(0.75f, 1.25f), out damage);
                                ship.TakeInfantryDamage(TargetSide.Left, infantryDamage * MathUtil.Rand(0.75f, 1.25f), out damage);
                                ship.TakeInfantryDamage(TargetSide.Right, infantryDamage * MathUtil.Rand(0.75f, 1.25f), out damage);
                            }
                        }

                    }
                }
            }
        }
        /// <summary>
        /// Builds a normalized push direction from nearby ships, terrain and town rectangles; only
        /// the direction is returned, not a magnitude.
        /// </summary>
        static Vector3 CollisionForce(World world, Ship ship, Vector3 vel, Vector3 pos)
        {
            float mult = 0.5f;
            float scaleFront = ship.Spec.ExtentsLengthFront * mult;
            float scaleBack = ship.Spec.ExtentsLengthBack * mult;
            Vector3 forwardFront = ship.Spatial.Forward * scaleFront;
            Vector3 forwardBack = -ship.Spatial.Forward * scaleBack;
            float extentWidth = ship.Spec.ExtentsWidthSide;
            Vector3 velNorm = vel;
            MathUtil.Normalize(ref velNorm);
            Vector3 collisionForce = new Vector3();
            Vector3 collisionAccel = Vector3.Zero;

            List<PlayerInstance> allShips = world.AllPlayerInstances;
            int allShipCount = allShips.Count;
            float radii = 400.0f;
            for (int i = 0; i < allShipCount; i++)
            {
                Ship collidee = allShips[i].Ship;
                if (collidee == ship)
                    continue;
                Vector3 enemyRel = -collidee.Location.RelativePositionWrap(ship.Location);
                // Only ships with a squared distance under 400, that is within 20 units, are
                // tested.
                if (enemyRel.LengthSquared() >= radii)
                    continue;
                bool col = false;
                float scaleCoeff = 1;
                if (collidee.Instance.Faction == ship.Instance.Faction)
                {
                    scaleCoeff = 0.1f;
                }
                float collideeLength0 = collidee.Spec.ExtentsLengthFront * mult;
                Vector3 collidee0 = enemyRel + collidee.Spatial.Forward * collideeLength0;
                float collideeWidth = collidee.Spec.ExtentsWidthSide;
                float collidWide = (collideeWidth + extentWidth);
                collidWide *= collidWide;
                // This ship's front point is tested against the other ship's front and back
                // points, counting a hit within the sum of their side widths.
                Vector3 collideeDiff0 = forwardFront - collidee0;
                if (collideeDiff0.LengthSquared() < collidWide)
                {
                    col = true;
                    MathUtil.Normalize(ref collideeDiff0);
                    collisionAccel += collideeDiff0;
                }
                float collideeLength1 = collidee.Spec.ExtentsLengthBack * mult;
                Vector3 collidee1 = enemyRel - collidee.Spatial.Forward * collideeLength1;
                Vector3 collideeDiff1 = forwardFront - collidee1;
                if (collideeDiff1.LengthSquared() < collidWide)
                {
                    col = true;
                    MathUtil.Normalize(ref collideeDiff1);
                    collisionAccel += collideeDiff1;
                }
                if (col)
                {
                    MathUtil.Normalize(ref collisionAccel);
                    // A hit pushes harder (×4 instead of ×0.5 of the scaled direction) when the
                    // velocity heads into it.
                    collisionAccel *= 4;

                    // Give a small shove
                    if (Vector3.Dot(collisionAccel, vel) < 0)
                        collisionForce = collisionAccel * 4;
                    else
                        collisionForce = collisionAccel * 0.5f;
                }
            }
            // The front and back points become world positions for the town rectangle tests below.
            forwardFront = forwardFront + ship.Spatial.Position;
            forwardBack = forwardBack + ship.Spatial.Position;
            float pointHeight = world.GetTerrainHeight(pos);
            // At or below terrain height plus ExtentsUp, the push follows the horizontal terrain
            // normal plus the horizontal direction of pos from the origin, scaled from 1 to 2 by
            // terrain height. Otherwise the vertical part is dropped.
            if (pos.Z <= pointHeight + ship.Spec.ExtentsUp)
            {
                Vector3 norm = world.GetTerrainNormal(pos);
                norm.Z = 0;
                MathUtil.Normalize(ref norm);
                Vector3 cross1 = pos;
                cross1.Z = 0;
                MathUtil.Normalize(ref cross1);
                Vector3 finalCrossResult = (norm * 2.0f + cross1 * 2.0f) *
                    (1 + MathUtil.Saturate(pointHeight));
                collisionForce += finalCrossResult;
            }
            else
            {
                collisionForce.Z = 0;
            }

            // Check collision for port
            if (ship.Location.SectionIdx == world.CurrentSector.SectorPosition.SectionIdx)
            {
                List<OrientedRectangle> townCols = world.CurrentSector.Town.Collision;
                int townColCount = townCols.Count;
                OrientedRectangle bound = new OrientedRectangle(ship.Spec.ExtentsWidthSide,
                    ship.Spec.ExtentsLengthFront, ship.Spatial.Rotation, ship.Spatial.Position);
                Vector3 endPos = Vector3.Zero;
                for (int i = 0; i < townColCount; i++)
                {
                    Vector3 pNorm;
                    bool add = false;
                    OrientedRectangle orecCheck = townCols[i];
                    if (orecCheck.Intersects(forwardFront, extentWidth, out pNorm))
                    {
                        add = true;
                    }
                    if (townCols[i].Intersects(forwardBack, extentWidth, out pNorm))
                    {
                        add = true;
                    }
                    if (add)
                    {
                        // Each rectangle hit adds its normal, four times over when the velocity
                        // heads into it.
                        if (Vector3.Dot(pNorm, vel) < 0)
                        {
                            collisionForce += pNorm * 4;
                        }
                        else
                        {
                            collisionForce += pNorm;
                        }
                    }
                }
            }
            MathUtil.Normalize(ref collisionForce);
            return collisionForce;
        }
        /// <summary>
        /// Town-only contact for one hull point. Note the out order: the opposed force comes first,
        /// then the normalized sum of contact normals.
        /// </summary>
        static void CollisionForceCollidable(World world, Ship ship,
            Vector3 pos, Vector3 norm, Vector3 vel, Vector3 force,
            float mass, float radius,
            out Vector3 forceOpposed, out Vector3 colDir)
        {
            Vector3 velNorm = vel;
            MathUtil.Normalize(ref velNorm);
            Vector3 forceNorm = force;
            MathUtil.Normalize(ref forceNorm);
            forceOpposed = new Vector3();
            colDir = new Vector3();
            // Check collision for port
            if (ship.Location.SectionIdx == world.CurrentSector.SectorPosition.SectionIdx)
            {
                List<OrientedRectangle> townCols = world.CurrentSector.Town.Collision;
                int townColCount = townCols.Count;
                OrientedRectangle bound = new OrientedRectangle(ship.Spec.ExtentsWidthSide,
                    ship.Spec.ExtentsLengthFront, ship.Spatial.Rotation, ship.Spatial.Position);
                Vector3 endPos = Vector3.Zero;
                for (int i = 0; i < townColCount; i++)
                {
                    Vector3 posChecked = pos;
                    // The point is flattened to Z = 0 before the rectangle test, using the given
                    // radius.
                    posChecked.Z = 0;
                    Vector3 pNorm;
                    if (townCols[i].Intersects(posChecked, radius, out pNorm))
                    {
                        // activeness is 1 when the hull normal faces into the rectangle normal
                        // with a dot of -0.1 or less, and 0 when it faces away.
                        float activeness = MathUtil.Saturate(-Vector3.Dot(pNorm, norm) * 10);
                        // Component-wise product of the reversed force and the normal, made
                        // positive per component and weighted by activeness.
                        Vector3 componentForce = -force * pNorm;
                        MathUtil.Abs(ref componentForce);
                        forceOpposed += componentForce * activeness;
                        colDir += activeness * pNorm;
                    }
                }
            }
            MathUtil.Normalize(ref colDir);
        }
        /// <summary>
        /// Ship-to-ship contact using two circles along this ship's axis, each inset from the bow
        /// or stern by its own width, against each nearby ship's oriented rectangle.
        /// </summary>
        static void CollisionForceShips(bool atDock, World world, Ship ship,
            Vector3 pos, Vector3 norm, Vector3 vel, Vector3 force,
            float mass, float radius,
            out Vector3 forceOpposed, out Vector3 colDir)
        {
            Vector3 velNorm = vel;
            MathUtil.Normalize(ref velNorm);
            Vector3 forceNorm = force;
            MathUtil.Normalize(ref forceNorm);
            forceOpposed = new Vector3();
            float extentWidth = ship.Spec.ExtentsWidthFront;
            Vector3 forwardFront = (ship.Spec.ExtentsLengthFront - extentWidth) * ship.Spatial.Forward;
            float extentWidthBack = ship.Spec.ExtentsWidthBack;
            Vector3 forwardBack = -(ship.Spec.ExtentsLengthBack - extentWidthBack) * ship.Spatial.Forward;
            colDir = new Vector3();
            Vector3 collisionAccel = Vector3.Zero;

            List<PlayerInstance> allShips = world.AllPlayerInstances;
            int allShipCount = allShips.Count;
            float radii = 400.0f;
            for (int i = 0; i < allShipCount; i++)
            {
                Ship collidee = allShips[i].Ship;
                // When atDock is set, ships of the same faction are ignored, so a fleet can crowd
                // a dock.
                if (collidee == ship || (atDock && ship.Instance.Faction == collidee.Instance.Faction))
                    continue;
                Vector3 enemyRel = collidee.Location.RelativePositionWrap(ship.Location);
                // As in the other ship checks, only ships within 20 units (squared distance under
                // 400) are tested.
                if (enemyRel.LengthSquared() >= radii)
                    continue;
                OrientedRectangle oriec = new OrientedRectangle(collidee.Spec.ExtentsWidthSide, collidee.Spec.ExtentsLengthFront,
                    collidee.Spatial.Rotation, Vector3.Zero);
                Vector3 colNorm;
                // Each hit adds the contact normal weighted by point mass to the force, and the
                // bare normal to the direction, which is normalized at the end.
                if (oriec.Intersects(enemyRel + forwardFront, extentWidth, out colNorm))
                {
                    forceOpposed += colNorm * mass;
                    colDir += colNorm;
                }
                if (oriec.Intersects(enemyRel + forwardBack, extentWidthBack, out colNorm))
                {
                    forceOpposed += colNorm * mass;
                    colDir += colNorm;
                }
            }
            MathUtil.Normalize(ref colDir);
        }
        /// <summary>
        /// Island push for one hull point; the caller passes the ship's ExtentsUp as the radius.
        /// </summary>
        static void CollisionForceIsland(World world, Ship ship,
            Vector3 pos, Vector3 norm, Vector3 vel, Vector3 force,
            float mass, float radius,
            out Vector3 forcePointOut, out Vector3 accelOut)
        {
            Vector3 velNorm = vel;
            MathUtil.Normalize(ref velNorm);
            forcePointOut = new Vector3();
            accelOut = new Vector3();
            float pointHeight = world.GetTerrainHeight(pos);
            float radiusAndExtra = radius + 1;
            // factor grows with terrain height. Example: radius 2 with terrain -1 gives 1, while
            // terrain at -3 or lower gives 0 and no push.
            float factor = (pointHeight + radiusAndExtra) / radius;
            if (factor > 0)
            {
                Vector3 landNorm = world.GetTerrainNormal(pos);
                landNorm.Z = 0;
                MathUtil.Normalize(ref landNorm);
                Vector3 cross1 = pos;
                cross1.Z = 0;
                MathUtil.Normalize(ref cross1);
                Vector3 landVel = landNorm;
                MathUtil.Normalize(ref landVel);
                // The acceleration scales with how directly the velocity heads against the
                // horizontal land normal. The point force cancels only the part of the incoming
                // force that pushes into the land, times factor.
                float velDot = MathUtil.Saturate(-Vector3.Dot(velNorm, landVel));
                float forceDot = MathUtil.Max(-Vector3.Dot(force, landVel), 0);
                accelOut = velDot * landVel * factor * 10.0f;
                forcePointOut = forceDot * factor * landVel;
            }
        }
        /// <summary>
        /// Per-point force: gravity of 10 × mass, buoyancy from submersion, water and air drag in
        /// ship-local space, and a wind-driven wave push.
        /// </summary>
        public static Vector3 ApplyForce(ref Quaternion shipTransform, ref Quaternion shipSpaceTransform,
            float extentsUp, float curHeight, float worldHeight, Vector3 worldNorm, Vector3 hullLocalNorm, 
            Vector3 hullNorm, float hullCrossLength, float hullOffset, Vector3 vel, float frameTime, float mass, float volume,
            float waveSpeed, float frictionScale, Vector3 windDir, float windSpeedPercent)
        {
            float exhange = 1000;

            Vector3 accelFinal = new Vector3();

            // Submersion is measured in ExtentsUp units and capped at 1.5. distUndered turns it
            // into a 0–1 fraction, and distUnderAbove is what remains of the 1.5.
            float distAboveWater = curHeight - worldHeight + hullOffset;
            float distAboveNormalized = distAboveWater / extentsUp;
            float extentsHeightAvail = 1.5f;
            float extentsAvailAbs = extentsHeightAvail * extentsUp;
            float extentsUnderedAbove = MathUtil.Clamp(-distAboveNormalized, 0,
                extentsHeightAvail);
            float distUnderAbove = MathUtil.Clamp(extentsHeightAvail - extentsUnderedAbove, 0,
                extentsHeightAvail);
            float distUndered = extentsUnderedAbove / extentsHeightAvail;
            float volumeAbove = extentsUnderedAbove * volume;
            // Wetted depth in world units, capped at 1.5 × ExtentsUp, times the point's share of
            // cross-section gives the water drag area.
            float extentsBottomClamped = MathUtil.Clamp(-distAboveWater, 0, 
                extentsAvailAbs);
            float extentsAreaBottom = extentsBottomClamped * hullCrossLength;
            float extentsAreaTop = MathUtil.Clamp(extentsHeightAvail * extentsUp - distAboveWater, 0,
                extentsHeightAvail);
            float extentsAreaAboveTop = extentsAreaTop * hullCrossLength;
            if (extentsUnderedAbove < 0)
            {
                volumeAbove *= extentsUnderedAbove * 0.5f;
            }
            else
            {
                volumeAbove -= 0.5f;
            }

            // The exchange factor is 1 when fully submerged. When dry it is 1 on flat ground and
            // falls to 0.5 as the surface normal turns vertical, through asin of its Z.
            float overWaterMix = MathUtil.Saturate(distUndered);
            overWaterMix = MathUtil.Lerp(overWaterMix, MathUtil.Saturate(
                    MathUtil.Asin(worldNorm.Z) / ((float)Math.PI / 2.0f)) * 0.5f + 0.5f, 1.0f);
            exhange *= overWaterMix;
            Vector3 volumeForce = 10 * (MathUtil.Max(volumeAbove * 
                exhange, 0)) * Vector3.UnitZ;

            // Gravity and buoyancy are vertical here; buoyancy is never negative.
            Vector3 massForce = - 10 * mass * Vector3.UnitZ;
            float velMagnitude = vel.Length();
            // The wave push runs along the wind, scaled by submersion and by how much the wind
            // aligns with the surface normal.
            Vector3 wavePush = waveSpeed * windDir;
            wavePush = wavePush * extentsUnderedAbove * MathUtil.Saturate(
                Vector3.Dot(windDir, worldNorm));
            Vector3 direction = vel;
            MathUtil.Normalize(ref direction);
            float tackTowardWind = MathUtil.Saturate(Vector3.Dot(direction, hullNorm) * 2);

            Vector3 windFishDrag = -hullNorm * exhange  * velMagnitude * velMagnitude *
                tackTowardWind * extentsAreaBottom;

            accelFinal += massForce;
            accelFinal += volumeForce;

            Vector3 velRedirected;
            // Velocity, wave push and the gravity-plus-buoyancy force are moved into ship-local
            // space for drag.
            Vector3.Transform(ref vel, ref shipSpaceTransform, out velRedirected);
            Vector3 windFinal1;
            Vector3.Transform(ref wavePush, ref shipSpaceTransform, out windFinal1);
            Vector3.Transform(ref accelFinal, ref shipSpaceTransform, out accelFinal);
            Vector3 windAccelDiff = velRedirected - windFinal1;
            float windAccelDiffLength = windAccelDiff.Length();
            float velFinal1Length = velRedirected.Length();
            // Water drag opposes velocity relative to the wave push and scales with the wetted
            // area and friction scale; air drag opposes the raw velocity through the area above.
            Vector3 blockVel = -exhange * extentsAreaBottom * windAccelDiff *
                frictionScale;

            Vector3 preDragForce = -1.225f * extentsAreaAboveTop *
                velRedirected * frictionScale;

            // downForce runs from 1 to 2, larger the less the point is submerged, and is applied
            // twice to Z. Example: a dry point gets 2, so X and Y are doubled and Z is multiplied
            // by 4.
            float downForce = MathUtil.Lerp(MathUtil.Saturate(distUnderAbove), 1.0f, 2.0f);
            blockVel.Z *= downForce;
            Vector3 finalDragForce = blockVel * downForce + preDragForce;
            // A negative local-Y drag component is kept at only 20%.
            if (finalDragForce.Y < 0)
                finalDragForce.Y *= 0.2f;

            Vector3 accelDiscardedLocal = finalDragForce;
            MathUtil.Normalize(ref accelDiscardedLocal);
            Vector3 swimDirNorm = windAccelDiff;
            MathUtil.Normalize(ref swimDirNorm);
            Vector3 velNorm = velRedirected;
            MathUtil.Normalize(ref velNorm);

            // The blend weight is how closely the drag direction matches this point's local hull
            // normal, plus the submerged fraction times the drag's upward part. The weight can
            // exceed 1, and Vector3.Lerp then extrapolates past full drag; low weights leave about
            // 5%.
            Vector3 swimSlow = (blockVel + preDragForce) * 0.05f;

            float pushDot = -Vector3.Dot(hullLocalNorm, accelDiscardedLocal);
            float pushLand = MathUtil.Saturate(-pushDot);
            pushLand += distUndered * MathUtil.Saturate(Vector3.Dot(Vector3.UnitZ, accelDiscardedLocal));
            Vector3 velSwing = Vector3.Lerp(swimSlow, finalDragForce, pushLand);

            // The blended drag is rotated back with shipTransform and added to the gravity and
            // buoyancy force.
            Vector3.Transform(ref velSwing, ref shipTransform, out velSwing);
            accelFinal += velSwing;
            return accelFinal;
        }
        /// <summary>
        /// Moves the velocity into ship-local space and hands its horizontal part to
        /// MathUtil.Redirect with the turn intensity. It then restores the local Z and rotates the
        /// result back to world space.
        /// </summary>
        public static void RedirectShipPlane(Quaternion shipRot, Quaternion shipRotInv,
            float turnIntensity,
            ref Vector3 vel, ref Vector3 turnDirLocal)
        {
            Vector3.Transform(ref vel, ref shipRotInv, out vel);
            Vector3 newVel = new Vector3();
            newVel.X = vel.X;
            newVel.Y = vel.Y;
            newVel.Z = 0;
            MathUtil.Redirect(turnIntensity, ref newVel, ref turnDirLocal, ref newVel);
            vel.X = newVel.X;
            vel.Y = newVel.Y;
            Vector3.Transform(ref vel, ref shipRot, out vel);
        }
        /// <summary>
        /// One-axis quadratic drag that acts only when the face normal opposes the motion. Example:
        /// v 2, normVal -0.5, density 1, coefficient 1 gives slap 0.5 and -2. Zero velocity gives
        /// zero.
        /// </summary>
        public static float CalculateFrictionDirection(float vel, float normVal, float fluidDensity, float dragCoeff,
            float mass)
        {
            float velocityDir = MathUtil.Sign(vel);
            float slapFactor = MathUtil.Saturate(-velocityDir * normVal);
            float frictionDir = -fluidDensity * vel * vel * velocityDir * dragCoeff * slapFactor;
            return frictionDir;
        }
    }
}
