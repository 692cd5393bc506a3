/*
 * Drives a player's ship each frame. Update sends bots to UpdateBot and human players through
 * UpdatePlayer. UpdatePlayer reads GameControls to pick spells and targets, refreshes each gun
 * nest's target, passes steering to ShipController.UpdatePlayer and animates the sail cloth before
 * firing nests and spells. UpdateNestTargets must run before FireControl in a frame, because
 * FireNests only reads the NestTargets and NestInRange arrays it writes. Per-side cooldowns live
 * on the Ship: UpdatePlayer advances TimeSinceFiredLeft and TimeSinceFiredRight by frame time, and
 * FireNests zeroes a side when one of its nests fires.
 */
using System;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    class PlayerController
    {
        private const Single FireDistance = 100.0f;

        public static void Update(
            GameManager game,
            World world, 
            PlayerInstance instance)
        {
            if (instance.BotInstance)
            {
                UpdateBot(game, world, instance);
            }
            else
            {
                UpdatePlayer(game, world, instance);
            }
        }   

        public static void UpdatePlayer(
            GameManager game,
            World world,
            PlayerInstance instance)
        {
            // The ship comes from the instance passed in, but the targeting, spell caster and
            // nest-target refresh below all use world.Player.
            Ship ship = instance.Ship;

            PlayerInstance player = world.Player;
            Character character = player.Character;
            SpellCaster caster = character.SpellCaster;

            GameControls controller = game.Controller;

            // Spell selection and targeting input are only read while the ship is Normal or
            // CapSized; in other states the current targets are left as they are.
            if (ship.State == ShipState.Normal ||
                ship.State == ShipState.CapSized)
            {
                Boolean selectUp = controller.HeldNotUsed(ActionIn.SpellSelectUp, 1.0f);
                Boolean selectRight = controller.HeldNotUsed(ActionIn.SpellSelectRight, 1.0f);
                Boolean selectDown = controller.HeldNotUsed(ActionIn.SpellSelectDown, 1.0f);
                Boolean selectLeft = controller.HeldNotUsed(ActionIn.SpellSelectLeft, 1.0f);

                caster.UpdateSpellSelect(game.RunTime, selectUp, selectDown, selectLeft, selectRight);

                // A blind shot means a foe-targeting spell is selected while nothing at all is
                // targeted. It forces the targeting branch below even without the Target button.
                Boolean takingBlindShot = false;

                if (caster.SpellSelected &&
                    player.Targeting.Foe == null &&
                    player.Targeting.Friend == null)
                {
                    Spell selectedSpell = game.World.SpellMan.Spell(caster.SpellTypeSelected);

                    if (selectedSpell.Targets == TargetableGroup.Foe)
                    {
                        takingBlindShot = true;
                    }
                }

                // Depressed is tracked apart from Held so the press itself can start a search
                // before the hold time passes 0.15.
                Boolean targetButtonDepressed = controller.Depressed(ActionIn.Target);

                Boolean searchForFoe = controller.Held(ActionIn.Target);
                Boolean searchForFriend = controller.Held(ActionIn.Untarget);
                Boolean searchForFoeOrFriend = searchForFoe || targetButtonDepressed;

                Boolean targetIsLocked = searchForFoeOrFriend || takingBlindShot;
                
                if (targetIsLocked)
                {
                    Single holdTime = controller.HeldTime(ActionIn.Target);

                    // A search runs when Target has been held for more than 0.15 or was just
                    // depressed. Example: a 0.1 hold with no fresh press skips the search, and a
                    // 0.2 hold runs it.
                    Boolean checkTarget = holdTime > 0.15f || targetButtonDepressed;

                    if (checkTarget)
                    {
                        // noQuickTargets is true only for a short, fresh press (hold at most 0.15
                        // with Depressed set). The same value feeds both of the last two
                        // FindTarget flags.
                        Boolean noQuickTargets = holdTime <= 0.15f &&
                                                 targetButtonDepressed;
                                                 
                        player.Targeting.FindTarget(
                            world,
                            world.WorldCamera.Direction,
                            searchForFoeOrFriend,
                            searchForFoeOrFriend || takingBlindShot,
                            searchForFoeOrFriend,
                            targetButtonDepressed,
                            noQuickTargets,
                            noQuickTargets);
                    }
                }
                else if (searchForFriend)
                {
                    player.Targeting.ReleaseTarget();
                }                
            }

            // Nest targets are refreshed every frame in any ship state; UpdateNestTargets clears
            // them itself when the ship is not Normal.
            UpdateNestTargets(world, player);
            
            ShipController.UpdatePlayer(game, world, ship);

            // SetSpeedPercent is clamped to 0..1. Values strictly between the ends are squeezed
            // into 0.2..0.85, eased with 1 - (1 - s)^2 and mapped to a fold target from 4 (no
            // sail) down to 1 (full sail). Example: 0.5 -> 0.525 -> 1 - 0.475^2 = 0.774 -> fold 4
            // - 2.32 = 1.68.
            if (ship.State == ShipState.Normal)
            {
                Single sailSetting = MathUtil.Saturate(ship.SetSpeedPercent);

                if (sailSetting > 0.00001f && sailSetting < 0.99999f)
                {
                    sailSetting = sailSetting * 0.65f + 0.2f;
                }

                sailSetting = 1.0f - sailSetting;
                sailSetting = 1.0f - sailSetting * sailSetting;

                Single targetFold = 4.0f - sailSetting * 3.0f;

                // ClothFold is blended toward targetFold with eight times the frame time as the
                // factor, so it moves toward the target over several frames.
                ship.ClothFold = MathUtil.Lerp(game.RunTime.FrameTime * 8.0f, ship.ClothFold, targetFold);
            }

            // Both side timers advance every frame whatever the state. FireControl needs more than
            // 0.25 since a side's last shot before that side may fire again.
            ship.TimeSinceFiredLeft += game.RunTime.FrameTime;
            ship.TimeSinceFiredRight += game.RunTime.FrameTime;

            // && binds tighter than ||, so this reads: Normal, or capsized with CapsizePercent
            // below 0.25. In any other state the active spell is cancelled instead of firing.
            if (ship.State == ShipState.Normal ||
                ship.State == ShipState.CapSized && ship.CapsizePercent < 0.25f)
            {
                // Trigger values are passed as firing percents, so a deeper pull lets more nests
                // on that side pass the thresholds in FireNests.
                FireControl(controller.TriggerL, controller.TriggerR, world, player, false);
            }
            else
            {
                caster.CancelSpell();
            }

            // caster.Update, which gets the ship's cooldown speed, is only called in Normal state.
            if (ship.State == ShipState.Normal)
            {
                UpdateSpellFire(game, world, player);
            }
        }

        /// <summary>
        /// Advances the spell caster with the current friend and foe and their distances, then acts
        /// on its SpellSelected and SpellFired flags with vibration, casting and sound.
        /// </summary>
        public static void UpdateSpellFire(
            GameManager game,
            World world,
            PlayerInstance player)
        {
            SpellCaster caster = player.Character.SpellCaster;

            Targetable foe = player.Targeting.Foe;

            // Distance stays 1.0 when there is no foe (and likewise for friend below), so
            // caster.Update always receives a number.
            Single distFoe = 1.0f;

            if (foe != null)
            {
                WorldLocation wl = player.Location;

                Vector3 toFoe = wl.RelativePositionWrap(player.Targeting.Foe.Location);

                distFoe = toFoe.Length();
            }

            Targetable friend = player.Targeting.Friend;
            Single distFriend = 1.0f;

            if (friend != null)
            {
                WorldLocation wl = player.Location;

                distFriend = wl.RelativePositionWrap(player.Targeting.Friend.Location).Length();
            }

            caster.Update(game.RunTime, world.SpellMan, player.Ship.CoolDownSpeed,
                          friend, distFriend, foe, distFoe);

            if (caster.SpellSelected)
            {
                game.Controller.Vibrate(0.2f, 0.0f, 0.5f);
            }

            // A fired spell always rumbles and plays its sound, but SpellProcessor.CastSpell runs
            // only when Castable is set.
            if (caster.SpellFired)
            {
                SpellType spell = caster.SpellToCast;

                if (caster.Castable)
                {
                    SpellProcessor.CastSpell(world, player, spell, caster.TargetType);
                }

                game.Controller.Vibrate(0.3f, 0.1f, 0.0f);

                // Volume cycles every four repeats: remainder 0 plays at 1.0, 1 at 0.7, 2 at 0.6
                // and 3 at 0.5. Example: Repeated 6 gives remainder 2, so volume 0.6.
                Int32 pitchOffset = caster.Repeated % 4;

                Single volume = 1.0f;

                if (pitchOffset == 1)
                {
                    volume = 0.7f;
                }
                else if (pitchOffset == 2)
                {
                    volume = 0.6f;
                }
                else if (pitchOffset == 3)
                {
                    volume = 0.5f;
                }

                world.SpellMan.PlaySound(game.Sounds, spell, player.Location.PositionInSection, volume);
            }
        }

        /// <summary>
        /// Passes full percents on both sides with fireAll set. Once either side's timer is past
        /// 0.25, every nest may try to fire in this one call. Returns whether any nest fired.
        /// </summary>
        public static Boolean FireAll(World world, PlayerInstance player)
        {
            return FireControl(1.0f, 1.0f, world, player, true);
        }

        /// <summary>
        /// Chooses, for each gun nest, the local targetable it aims at and whether that target is
        /// within the nest's weapon range. It writes NestTargets and NestInRange for FireNests to
        /// read.
        /// </summary>
        public static void UpdateNestTargets(World world, PlayerInstance player)
        {
            Ship ship = player.Ship;

            // Disabled weapons, or any state but Normal, clears every nest, so FireNests finds no
            // target.
            if (ship.DisabledWeapons || ship.State != ShipState.Normal)
            {
                for (Int32 i = 0; i < ship.NestCount; ++i)
                {
                    ship.NestTargets[i] = new GlobalID();
                    ship.NestInRange[i] = false;
                }

                return;
            }

            Targetable foe = player.Targeting.Foe;

            for (Int32 i = 0; i < ship.NestCount; ++i)
            {
                if (!ship.CrewReady(i))
                {
                    ship.NestTargets[i] = new GlobalID();
                    ship.NestInRange[i] = false;
                    continue;
                }

                // 250 is only the candidate search radius. Weapon range is checked separately by
                // SpellProcessor.InRange, so a nest can hold a target with NestInRange false.
                Single range = 250.0f;

                Targetable forwardTarget = null;
                Single forwardStrength = 0.0f;
                Boolean forwardInRange = false;

                for (Int32 j = 0; j < world.AllLocalTargetables.Count; ++j)
                {
                    Targetable t = world.AllLocalTargetables[j];

                    // Candidates are other instances of a different, non-neutral faction. A
                    // neutral qualifies only if the player has tagged it or it is the current foe.
                    Boolean isNpc = t.Faction == Faction.Neutral;

                    Boolean valid = (t != player) && t.Faction != player.Character.Faction && !isNpc;

                    // select a neutral only if tagged
                    if (isNpc && t != player)
                    {
                        valid = player.TargetTags.IsTagged(t.GlobalID);

                        if (foe != null)
                        {
                            valid |= (foe.GlobalID.ID == t.GlobalID.ID);
                        }
                    }

                    if (!valid)
                    {
                        continue;
                    }

                    Targetable target = t;
                    // Distance and direction are measured from this nest's world position, not
                    // from the ship's centre.
                    Vector3 relPos = target.Spatial.Position - ship.NestSpatials[i].World.Position;
                    Single dist = relPos.Length();

                    if (dist >= range)
                    {
                        continue;
                    }

                    // The nest's local facing is rotated into world space. The target lies inside
                    // the nest's arc only when the dot of its unit direction with that facing
                    // exceeds NestMinAngle.
                    Vector3 nestDir = ship.NestDirections[i];
                    nestDir = Vector3.Transform(nestDir, ship.Spatial.Rotation);
                    Single minAngle = ship.NestMinAngle[i];

                    MathUtil.Normalize(ref relPos);

                    Single tDotN = Vector3.Dot(relPos, nestDir);

                    if (tDotN <= minAngle)
                    {
                        continue;
                    }

                    Boolean inRange = SpellProcessor.InRange(ship.NestTypes[i], dist);
                    // The score is the target's dot with the ship's right vector, weighted toward
                    // near targets by 1 - dist/250. Example: a dot of -0.8 at distance 125 scores
                    // -0.4.
                    Single targetDotX = Vector3.Dot(ship.Spatial.Right, relPos);

                    targetDotX *= 1.0f - dist / range;

                    // The player's current foe wins outright and ends the search for this nest.
                    if (player.Targeting.Foe == target)
                    {
                        forwardInRange = inRange;

                        forwardTarget = target;
                        break;
                    }

                    // forwardStrength starts at 0, so only a candidate with a negative score can
                    // be chosen, and the most negative one is kept.
                    if (targetDotX < forwardStrength)
                    {
                        forwardInRange = inRange;

                        forwardTarget = t;
                        forwardStrength = targetDotX;
                    }
                }
                
                if (forwardTarget != null)
                {
                    ship.NestTargets[i] = forwardTarget.GlobalID;
                    ship.NestInRange[i] = forwardInRange;
                }
                else
                {
                    ship.NestTargets[i] = new GlobalID();
                    ship.NestInRange[i] = false;
                }
            }
        }

        /// <summary>
        /// Returns false at once when weapons are disabled. Otherwise it calls FireNests only when
        /// some side's trigger exceeds 0.001 and that side's timer exceeds 0.25, and returns
        /// whether any nest fired.
        /// </summary>
        public static Boolean FireControl(
            Single firingPercentL,
            Single firingPercentR,
            World world,
            PlayerInstance player,
            Boolean fireAll)
        {
            Ship ship = player.Ship;

            if (ship.DisabledWeapons)
            {
                return false;
            }

            Boolean fireLeft = firingPercentL > 0.001f && ship.TimeSinceFiredLeft > 0.25f;
            Boolean fireRight = firingPercentR > 0.001f && ship.TimeSinceFiredRight > 0.25f;

            // Try to fire the actual guns.
            Boolean fired = false;
            if (fireLeft || fireRight)
            {
                fired = FireNests(world, player, fireLeft, fireRight, firingPercentL, firingPercentR, fireAll);
            }

            return fired;
        }

        /// <summary>
        /// Walks the nests in index order and fires the first qualifying one, or every qualifying
        /// one when fireAll is set.
        /// </summary>
        public static Boolean FireNests(
            World world,
            PlayerInstance instance,
            Boolean firingLeft,
            Boolean firingRight,
            Single firingPercentL,
            Single firingPercentR,
            Boolean fireAll)
        {
            SpellEventHandler events = world.SpellEvents;
            Ship ship = instance.Ship;

            // Trigger travel is split into thresholds: each nest on a side raises that side's
            // threshold by 2.5 / NestCount. Example: with 5 nests the step is 0.5, so the first
            // nest on a side needs any pull above 0, the next above 0.5 and the next above 1.0.
            Single sectionSize = 2.5f / ship.NestCount;
            Single barrelStartLeft = 0.0f;
            Single barrelStartRight = 0.0f;

            Boolean fired = false;

            for (Int32 i = 0; i < ship.NestCount; ++i)
            {
                Boolean nestIsLeft = ship.NestIsOnSelectedSide(i, true, false);

                // fireAll skips the side and threshold tests. Otherwise the left test needs the
                // side flag to equal firingLeft, and the right test needs it to differ from
                // firingRight.
                if (fireAll || (nestIsLeft == firingLeft && firingPercentL > barrelStartLeft) ||
                              (nestIsLeft != firingRight && firingPercentR > barrelStartRight))
                {
                    GlobalID targetID = ship.NestTargets[i];
                    Targetable target = world.GetInstance(targetID);

                    Boolean nestInRange = ship.NestInRange[i];

                    if (target != null && nestInRange)
                    {
                        Vector3 position = target.Spatial.Position - ship.NestSpatials[i].World.Position;

                        NestType type = ship.NestTypes[i];

                        Single distance = position.Length();

                        MathUtil.Normalize(ref position);

                        Single hitChance = SpellProcessor.CalcHitChance(
                            type,
                            distance,
                            target.BaseDodgePercent);

                        // The nest's accuracy scales the hit chance from distance and dodge, and
                        // the shot hits when the product exceeds a uniform roll in 0..1. Example:
                        // accuracy 0.8 and chance 0.5 give 0.4, so rolls below 0.4 hit.
                        Single blindHitChance = ship.Accuracy(i) * hitChance;

                        Boolean blindHit = blindHitChance > MathUtil.Rand(0.0f, 1.0f);

                        // The third argument is the miss flag. Damage is only applied when
                        // FireNestAndEffects reports the shot was actually fired.
                        Boolean fireShot = ship.FireNestAndEffects(world, i, !blindHit);

                        if (fireShot)
                        {
                            if (blindHit)
                            {
                                // A hit tags the target, which lets UpdateNestTargets keep
                                // choosing it even if it is neutral.
                                instance.AddTaggedInstance(target.GlobalID);

                                Single damage = ship.Damage(i);

                                // Each listed nest type maps to its hidden weapon spell carrying
                                // the nest's damage. Any other nest type fires without a damage
                                // event.
                                switch (type)
                                {
                                    case NestType.InfantryNest:
                                        {
                                            events.CastSpell(SpellEvent.Spell(
                                                SpellType.SmallArms,
                                                instance.GlobalID,
                                                target.GlobalID,
                                                0, 0, 0, damage));

                                            break;
                                        }
                                    case NestType.Cannon:
                                        {
                                            events.CastSpell(SpellEvent.Spell(
                                                SpellType.Cannon,
                                                instance.GlobalID,
                                                target.GlobalID,
                                                0, 0, 0, damage));

                                            break;
                                        }
                                    case NestType.Bombard:
                                        {
                                            events.CastSpell(SpellEvent.Spell(
                                                SpellType.Bombard,
                                                instance.GlobalID,
                                                target.GlobalID,
                                                0, 0, 0, damage));

                                            break;
                                        }
                                }
                            }

                            fired = true;

                            // Only the side of the nest that fired restarts its cooldown.
                            if (nestIsLeft)
                            {
                                ship.TimeSinceFiredLeft = 0;
                            }
                            else
                            {
                                ship.TimeSinceFiredRight = 0;
                            }

                            // Without fireAll, a single nest fires per call.
                            if (!fireAll)
                            {
                                break;
                            }
                        }
                    }
                    else if (ship.FireNestAndEffects(world, i, true))
                    {
                        fired = true;
                        if (nestIsLeft)
                        {
                            ship.TimeSinceFiredLeft = 0;
                        }
                        else
                        {
                            ship.TimeSinceFiredRight = 0;
                        }

                        if (!fireAll)
                        {
                            break;
                        }
                    }
                }

                // Thresholds advance for every nest, whether or not it qualified. A nest's
                // threshold therefore depends on its position among its side's nests, not on how
                // many have fired.
                if (nestIsLeft)
                {
                    barrelStartLeft += sectionSize;
                }
                else
                {
                    barrelStartRight += sectionSize;
                }
            }

            return fired;
        }

        /// <summary>
        /// Bots get only ShipController.UpdateBot: no input, nest targeting, sail animation or
        /// firing from this class.
        /// </summary>
        public static void UpdateBot(GameManager game, World world, PlayerInstance instance)
        {
            Ship ship = instance.Ship;

            ShipController.UpdateBot(game, world, ship);
        }
    }
}
