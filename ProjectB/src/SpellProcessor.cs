/*
 * Resolves spells for combat. CastSpell turns a player's chosen spell and current targets into
 * spell events sent through world.SpellEvents. ProcessIncomingSpells drains an Attackable's
 * SpellsActive queue once per call, firing spells whose timers have run out (damage, effects, log
 * messages) and pushing back the ones that stay live. UpdateStats rescans the same queue without
 * removing anything and turns buff and debuff spells into clamped stat modifiers.
 * GetSideFromDirection picks the hit side that the damage calls take, while CalcHitChance and
 * InRange give distance-based odds and range for weapon nests.
 */
using System;

using Vector2 = Microsoft.Xna.Framework.Vector2;
using Vector3 = Microsoft.Xna.Framework.Vector3;
using Vector4 = Microsoft.Xna.Framework.Vector4;
using Quaternion = Microsoft.Xna.Framework.Quaternion;



namespace ProjectB
{
	internal class SpellProcessor
	{
		/// <summary>
		/// Shared range cap: InRange compares against it, and CalcHitChance uses it as the Bombard
		/// fall-off start and as the distance where odds reach their floor.
		/// </summary>
		private const float MaxWeaponDist = 150f;
	
		/// <summary>
		/// Projects the incoming direction onto the target's rotated +Y (forward) and +X (strafe)
		/// axes, and the axis with the larger squared projection decides the side; ties go to the
		/// strafe axis. Example with identity rotation: (0.6, 0.8, 0) gives fv 0.8 and sv 0.6, so
		/// Front; (-0.9, 0.1, 0) gives sv -0.9, which dominates, so Left.
		/// </summary>
		public static TargetSide GetSideFromDirection(Vector3 incomingDir, Spatial spatial)
		{
			var forward = Vector3.Transform(Vector3.UnitY, spatial.Rotation);
			var strafe = Vector3.Transform(Vector3.UnitX, spatial.Rotation);
			
			float fv = Vector3.Dot(forward, incomingDir);
			float sv = Vector3.Dot(strafe, incomingDir);
			
			// Front stays as the result when the forward axis dominates and fv is zero or
			// positive.
			var side = TargetSide.Front;
			
			// Comparing squares compares magnitudes without Abs, so the sign checks below only
			// pick the half of the winning axis.
			if (fv*fv > sv*sv)
			{
				if (fv < 0)
				{
					side = TargetSide.Back;
				}
			}
			else if (sv < 0)
			{
				side = TargetSide.Left;
			}
			else
			{
				side = TargetSide.Right;
			}
			
			return side;
			
		}
		
		/// <summary>
		/// Works out spells that already exist on Attackable
		/// </summary>
		public static bool ProcessIncomingSpells(RunTime runTime, World world, SpellLog log, 
		                                  Targetable instance,  // target instance
		                                  Attackable attackable, 
		                                  bool sharedActiveList)
		{
			// Works as a rotating queue: each entry is popped from the front and survives only if
			// pushed back, either with a new timer or untouched.
			var frameTime = runTime.FrameTime;
			
			var spellList = attackable.SpellsActive;
			// The count is taken before the loop, so spells pushed back during this pass are not
			// visited again in the same call.
			var spellListCount = attackable.SpellsActive.Count;
			
			bool battleOccurred = false;
			
			for (int i = 0; i < spellListCount; ++i)
			{
				// A popped spell is gone unless a later branch calls PushBack, so every exit path
				// below decides whether it lives on.
				var spell = spellList.PopFront();
				
				// Zero means fire this frame, which covers spells whose TimeToProc was already
				// zero or below.
				var timeToProc = 0f;
				
				// Spells aimed at another instance are dropped here unless sharedActiveList is
				// set, in which case they go back unchanged.
				if (spell.TargetID.ID == instance.GlobalID.ID)
				{
					#region Process Spell Event Locally!
					
					// 1. Verify if spell was just cast.
					// ---> Set "TimeToProc" if so.
					if (spell.TimeToProc > 0)
					{
						// Example: TimeToProc 0.3 with a 0.016 frame leaves 0.284, so the spell
						// waits. A result of zero or below fires it, and that negative leftover is
						// carried into the repeat timer.
						timeToProc = spell.TimeToProc - frameTime;
					}
					
					// 2. Process spell effect, if applicable.
					// 3. Remove spell from list, if period is over or spell fails to connect.
					
					var instanceCast = world.GetInstance(spell.CastingID);
					
					// If the caster can no longer be found, the spell is neither applied nor
					// pushed back, so it disappears from the queue.
					if (instanceCast != null)
					{
						// Read only by the Repair and Heal messages, which leave out the target
						// name on self-casts.
						var castIsTarget = instanceCast.GlobalID == instance.GlobalID;
						// get angle of impact if enemies
						
						// note that instance is atacked here!!!
						var location = instance.Location;
						// Offset between target and caster, normalized so side selection, effect
						// placement and the building radius scaling all work with a unit vector.
						var dir = location.RelativePositionWrap(instanceCast.Location);
						MathUtil.Normalize(ref dir);
						
						// get side
						
						var side = GetSideFromDirection(dir, instance.Spatial);
						
						var spellData = world.SpellMan.Spell(spell.Type);
						PlayerInstance pc = null;
						Ship instanceShip = null;
						
						// An exact type match, so subclasses of PlayerInstance or Building take
						// neither branch. A hostile caster puts the player into combat, is tagged,
						// and becomes the foe if nothing is targeted yet.
						if (typeof(PlayerInstance) == instance.GetType())
						{
							pc = (PlayerInstance)instance;
							instanceShip = pc.Ship;
							
							if (instanceCast.Faction != pc.Faction)
							{
								pc.TriggerCombat();
								pc.TargetTags.Add( instanceCast.GlobalID );
								
								// autotarget if no current target
								if (!pc.Targeting.HasTarget)
								{
									pc.Targeting.Foe = instanceCast;
								}
							}
						}
						
						Building building = null;
						if (typeof(Building) == instance.GetType())
						{
							building = (Building)instance;
						}
						
						// process spell
						if (timeToProc <= 0)
						{
							// Set for any spell that fires, including buffs and message-only
							// spells, not just damaging ones.
							battleOccurred = true;
							
							string effectMessage = null;
							
							switch (spell.Type)
							{
	                            case SpellType.Cannon:
	                                {
	                                    // Cannon scales intensity by 50: intensity 1 deals 50 to
	                                    // the hull side and 12.5 per infantry roll below.
	                                    var intensity = spell.Intensity * 50;
	                                    var damageDone = attackable.TakePhysicalDamage(side, intensity);
	                                    
	                                    // Multiplying by the conjugate (the inverse of a unit
	                                    // quaternion) expresses the impact rotation relative to
	                                    // the target's own rotation, matching localDir.
	                                    var angle = MathUtil.CreateRotation( ref dir, Vector3.UnitZ );
										var selfAngle = instance.Spatial.Rotation;
	                                    var invRotation = instance.Spatial.Rotation;
	                                        invRotation.Conjugate();
	                                        angle *= invRotation;

	                                    // Target-local impact direction. Ships move it by ref
	                                    // through Ship.GetEdge; buildings push it out to their
	                                    // bound radius.
	                                    var localDir = Vector3.Transform( dir, invRotation );
	                                    
	                                    if (instanceShip!=null)
	                                    {
											Ship.GetEdge( instanceShip, ref localDir );
										}
	                                    else if (building!=null)
	                                    {
	                                        // dir is unitized, so ...
	                                        localDir *= building.Prop.Bound.Radius;
										}
	                                    
	                                    // only direction matters here - since the Impact is centered on the boat.
	                                    world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_ShipImpactCannon, instance, localDir, angle );
	                                    
	                                    // if on the ocean, create cool water fx!
	                                    world.EffectsNetHandler.CreateFXOnSurface( EffectsNetworkHandler.FXC_WaterDebris, instance.Location.PositionInSection );
	                                    
	                                    var infDamage = 0.0f;
	                                    	// no sec/rand control, intensity is split between the single +1 boxes
	                                    var infActive = intensity * 0.25f;
	                                    
	                                    var infCount = MathUtil.Rand(0,2); // 0 - 1
	                                    // Remembers the last box hit. A roll that reports the same
	                                    // box again is left out of infDamage and gets no rifle
	                                    // effect.
	                                    var infStartBoxHit = -1;
	                                    	for( int k = 0; k < infCount; k++ ) 
	                                        {
	                                            var damagedBox = 0;
												var dealt = attackable.TakeInfantryDamage( side, infActive, out damagedBox ); 
	                                            if( dealt > 0 && infStartBoxHit != damagedBox )
	                                            {
	                                                infDamage += dealt;
	                                                infStartBoxHit = damagedBox;
		                                            
		                                            if (instanceShip!=null)
		                                            {
			                                            world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_ShipImpactRifle, instance,  (uint)damagedBox); 
													}
		                                            else if (building!=null)
		                                            {
			                                            world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_ShipImpactRifle, instance, localDir, selfAngle ); 
													}
												}
	                                        }
	                                    
	                                    // Logged as caster, flavor text, target, then
	                                    // "(hull-infantry)" with both truncated, e.g. "(50-12)"
	                                    // for intensity 1 with one infantry hit.
	                                    effectMessage = instanceCast.Name + spellData.FlavorReport + instance.Name + " (" + (int)damageDone + "-" + (int)infDamage + ")";
	                                    
	                                    break;
	                                }
	                            case SpellType.Bombard:
				                    {
	                                    // Bombard scales intensity by 60 but splits infantry
	                                    // damage finer: 7.5 per roll at intensity 1, with up to
	                                    // MathUtil.Rand(0,4) rolls.
	                                    var intensity = spell.Intensity * 60;
	                                    var damageDone = attackable.TakePhysicalDamage(side, intensity);
	                                    
	                                    var angle = MathUtil.CreateRotation( ref dir, Vector3.UnitZ );
										var selfAngle = instance.Spatial.Rotation;
	                                    var invRotation = instance.Spatial.Rotation;
	                                        invRotation.Conjugate();
	                                        angle *= invRotation;
	                                    
	                                    var localDir = Vector3.Transform( dir, invRotation );
	                                    
	                                    if (instanceShip!=null)
	                                    {
											Ship.GetEdge( instanceShip, ref localDir );
										}
	                                    else if (building!=null)
	                                    {
	                                        localDir *= building.Prop.Bound.Radius;
	                                    }
									
	                                    world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_ShipImpactCannon, instance, localDir, angle );
	                                    
	                                    // if on the ocean, create cool water fx!
	                                    world.EffectsNetHandler.CreateFXOnSurface( EffectsNetworkHandler.FXC_WaterDebris, instance.Location.PositionInSection );
	                                    
	                                    var infDamage = 0.0f;
	                                    	// no sec/rand control, intensity is split between the single +1 boxes
	                                    var infActive = intensity * 0.125f;
	                                    
	                                    var infCount = MathUtil.Rand(0,4);
	                                    var infStartBoxHit = -1;
	                                    	for( int k = 0; k < infCount; k++ ) 
	                                        {
	                                            var damagedBox = 0;
	                                    		var dealt = attackable.TakeInfantryDamage( side, infActive, out damagedBox ); 
	                                            if( dealt > 0 && infStartBoxHit != damagedBox )
	                                            {
	                                                infDamage += dealt;
	                                                infStartBoxHit = damagedBox;
		                                            
		                                            if (instanceShip!=null)
		                                            {
			                                            world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_ShipImpactRifle, instance,  (uint)damagedBox); 
													}
		                                            else if (building!=null)
		                                            {
			                                            world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_ShipImpactRifle, instance, localDir, selfAngle ); 
													}
												}
	                                        }
	                                    
	                                    effectMessage = instanceCast.Name + spellData.FlavorReport + instance.Name + " (" + (int)damageDone + "-" + (int)infDamage + ")";
	                                    
	                                    break;
				                    }
	                            case SpellType.SmallArms:
	                                {
	                                    // SmallArms puts full intensity into infantry and 10% into
	                                    // the hull: intensity 1 gives 35 infantry and 3.5 hull
	                                    // damage.
	                                    var intensity = spell.Intensity * 35;
	                                    var damagedBox = 0;
	                                    	var damageDone = attackable.TakeInfantryDamage( side, intensity, out damagedBox);
	                                    	var minorDamage = attackable.TakePhysicalDamage( side, intensity * 0.1f );
	                                    
	                                    if (instanceShip!=null)
	                                    {
		                                    world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_ShipImpactRifle, instance,  (uint)damagedBox); 
										}
	                                    else if (building!=null)
	                                    {
		                                    var selfAngle = instance.Spatial.Rotation;
	                                        var invRotation = instance.Spatial.Rotation;
	                                            invRotation.Conjugate();
	                                        var localDir = Vector3.Transform( dir, invRotation );
	                                        localDir *= building.Prop.Bound.Radius;
	                                        
		                                    world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_ShipImpactRifle, instance, localDir, selfAngle ); 
										}
	                                    
	                                    // Only the hull figure is reported here, unlike Cannon and
	                                    // Bombard.
	                                    effectMessage = instanceCast.Name + spellData.FlavorReport + instance.Name + " (" + (int)minorDamage + ")";
	                                    
	                                    break;
	                                }
	                            case SpellType.Barrage:
							        // Barrage only acts on player targets; for other targets
							        // effectMessage stays null and nothing is logged.
							        if (pc != null)
							        {
									    PlayerController.FireAll(world, pc);
									    effectMessage = instance.Name + spellData.FlavorReport;
							        }
							        break;
	                            case SpellType.ReadyFire:
							        // Adds 0.5 to the time-since-fire of each cannon and bombard
							        // nest, so those nests count as that much further along their
							        // reload.
							        if (instanceShip != null)
							        {
								        for (int k = 0; k < instanceShip.NestCount; ++k)
								        {
									        var nestType = instanceShip.NestTypes[k];
									        if (nestType==NestType.Bombard||nestType==NestType.Cannon)
									        {
										        instanceShip.NestTimeSinceFire[k] += 0.5f;
									        }
								        }
								        effectMessage = instance.Name + spellData.FlavorReport;
								    }
							        break;
	                            // These cases only log. Their stat effects come from UpdateStats
	                            // while the spell stays in the queue through its repeats.
	                            case SpellType.Cannonade:
							        effectMessage = instance.Name + spellData.FlavorReport;
							        break;
	                            case SpellType.BlindSide:
							        // Looks the caster up again instead of using instanceCast,
							        // which the null check above already found.
							        effectMessage = world.GetInstance(spell.CastingID).Name + spellData.FlavorReport + instance.Name + ".";
							        break;
	                            case SpellType.TakeCover:
							        effectMessage = instance.Name + spellData.FlavorReport;
							        break;
	                            case SpellType.TakeAim:
							        effectMessage = instance.Name + spellData.FlavorReport;
							        break;
	                            case SpellType.Parley:
							        effectMessage = world.GetInstance(spell.CastingID).Name + spellData.FlavorReport + instance.Name + ".";
							        break;
	                            case SpellType.Deception:
							        effectMessage = world.GetInstance(spell.CastingID).Name + spellData.FlavorReport + instance.Name + ".";
							        break;
	                            case SpellType.BosunCall:
							        effectMessage = instance.Name + spellData.FlavorReport;
							        break;
	                            case SpellType.HookShot:
							        effectMessage = world.GetInstance(spell.CastingID).Name + spellData.FlavorReport + instance.Name + ".";
							        break;
	                            case SpellType.Taunt:
							        effectMessage = world.GetInstance(spell.CastingID).Name + spellData.FlavorReport + instance.Name + ".";
							        break;
	                            case SpellType.WindReader:
							        effectMessage = instance.Name + spellData.FlavorReport;
							        break;
	                            case SpellType.Farsight:
							        effectMessage = instance.Name + spellData.FlavorReport;
							        break;
	                            // Self-cast reads as caster plus flavor plus "."; otherwise the
	                            // target name is added before the period.
	                            case SpellType.Repair:
							        effectMessage = instanceCast.Name + spellData.FlavorReport;
							        if (!castIsTarget) 
							        {
								        effectMessage += instance.Name;
							        }
							        effectMessage += ".";
							        break;
	                            case SpellType.Heal:
							        effectMessage = instanceCast.Name + spellData.FlavorReport;
							        if (!castIsTarget) 
							        {
								        effectMessage += instance.Name;
							        }
							        effectMessage += ".";
							        break;
	                            case SpellType.Resist:
							        effectMessage = instanceCast.Name + spellData.FlavorReport;
							        effectMessage += ".";
							        break;
	                            case SpellType.MAX:
							        // this should never happen...
							        break;
							}
							
							// A null message (Barrage on a non-player, ReadyFire on a non-ship,
							// MAX) sends nothing to the log.
							if (effectMessage!=null) 
							{
								log.SendMessage(effectMessage, instance, SpellLogFlag.Spell);
							}
							
							// repeat once?
							var repeat = spell.Repeat - 1;
							// Repeat counts extra firings: Repeat 2 fires, is stored as 1, fires,
							// is stored as 0, fires, then reaches -1 and is dropped, so three
							// firings in all. The next timer is Period plus the leftover, e.g.
							// -0.01 + 1.0 gives 0.99.
							if (repeat >= 0)
							{
								// create timer for next repeat
					            spell.TimeToProc = timeToProc + spell.Period;
					            spell.Repeat = repeat;
								spellList.PushBack(spell);
							}
						}
						else
						{
							// save off if have not proc'd yet
							// prefferable if all cast/timing is controlled at the Host!
							spell.TimeToProc = timeToProc;
							// Not yet due: the reduced timer is stored so the next call keeps
							// counting down from it.
							spellList.PushBack(spell);
						}
					}
					
					#endregion
				}
				else if (sharedActiveList)
				{
					// save off if we only have a single list of active spells.
					// this will eventually help eliminate all the Caster Spell Event operations.
					spellList.PushBack(spell);
				}
			}
			
			// True if at least one spell aimed at this instance fired during this call.
			return battleOccurred;
		}
		
		/// <summary>
		/// Sends one or more SpellEvents with the player as caster. Foe-aimed spells send nothing
		/// without a current foe; Repair and Heal go to the friend target or the player. Intensity
		/// is 1 or a bonus read from player.Character.
		/// </summary>
		public static void CastSpell(World world, PlayerInstance player, SpellType spell, TargetableGroup targetGroup)
		{
			var targetFoe = player.Targeting.Foe;
			var targetFriend = player.Targeting.Friend;
			
			var spellData = world.SpellMan.Spell(spell);
			
			// it is possible for a SpellType to require both or either...
			#region On Attempt to Cast, AddTaggedInstance??
			if (targetGroup == TargetableGroup.Foe && targetFoe != null)
			{
				// The foe is tagged whenever a foe-group cast is attempted with a foe selected,
				// even for spells whose case below ignores the foe.
				player.AddTaggedInstance(targetFoe.GlobalID);
			}
			
			// Ensures targetFriend is never null after this point, so Repair and Heal always have
			// a target ID.
			if (targetGroup == TargetableGroup.Self || targetFriend == null)
			{
				targetFriend = player;
			}
			#endregion
			
			var character = player.Character;
			
			switch (spell)
			{
				#region just fire it off
				// Barrage, ReadyFire and Cannonade target the caster; ProcessIncomingSpells then
				// acts on the caster's own queue entry.
				case SpellType.Barrage:
					world.SpellEvents.CastSpell( 
					                            SpellEvent.Spell(
					                            	spellData, 
					                            	player.GlobalID, 
					                            	player.GlobalID, 1)); // intensity 
					break;
				case SpellType.ReadyFire:
					world.SpellEvents.CastSpell( 
					                            SpellEvent.Spell(
					                            	spellData, 
					                            	player.GlobalID, 
					                            	player.GlobalID, 1)); // intensity 
					break;
				case SpellType.Cannonade:
					world.SpellEvents.CastSpell( 
					                            SpellEvent.Spell(
					                            	spellData, 
					                            	player.GlobalID, 
					                            	player.GlobalID, 1)); // intensity 
					break;
				
				// Enemy:
				case SpellType.BlindSide:
					// No foe means no event, and the player gets no feedback here.
					if (targetFoe != null) 
					{
						world.SpellEvents.CastSpell( 
						                            SpellEvent.Spell(
						                            	spellData, 
						                            	player.GlobalID, 
						                            	targetFoe.GlobalID, 1)); // intensity 
					}
					break;
				case SpellType.TakeCover:
					world.SpellEvents.CastSpell( 
					                            SpellEvent.Spell(
					                            	spellData,
					                            	player.GlobalID,
					                            	player.GlobalID, 1)); // intensity 
					break;
				case SpellType.TakeAim:
					world.SpellEvents.CastSpell( 
					                            SpellEvent.Spell(
					                            	spellData, 
					                            	player.GlobalID, 
					                            	player.GlobalID, 1)); // intensity 
					break;
				// Friend:
				case SpellType.Parley:
					// Parley sends two events, one aimed at the foe and one at the player, both
					// scaled by crew diplomacy, so each side gets its own queue entry.
					if (targetFoe != null) 
					{
						world.SpellEvents.CastSpell( 
						                            SpellEvent.Spell(
						                            	spellData, 
						                            	player.GlobalID, 
						                            	targetFoe.GlobalID, 
						                            	character.CrewDiplomacyBonus)); // intensity 
						world.SpellEvents.CastSpell( 
						                            SpellEvent.Spell(
						                            	spellData, 
						                            	player.GlobalID, 
						                            	player.GlobalID, 
						                            	character.CrewDiplomacyBonus)); // intensity 
					}
					break;
				case SpellType.Deception:
					if (targetFoe != null) 
					{
						world.SpellEvents.CastSpell( 
						                            SpellEvent.Spell(
						                            	spellData, 
						                            	player.GlobalID, 
						                            	targetFoe.GlobalID, 
						                            	character.CrewDiplomacyBonus)); // intensity 
					}
					break;
				case SpellType.BosunCall:
					world.SpellEvents.CastSpell( 
					                            SpellEvent.Spell(
					                            	spellData, 
					                            	player.GlobalID, 
					                            	player.GlobalID, 1)); // intensity 
					break;
				case SpellType.HookShot:
					if (targetFoe != null) 
					{
						world.SpellEvents.CastSpell( 
						                            SpellEvent.Spell(
						                            	spellData, 
						                            	player.GlobalID, 
						                            	targetFoe.GlobalID, 1)); // intensity 
					}
					break;
				case SpellType.Taunt:
					if (targetFoe != null) 
					{
						world.SpellEvents.CastSpell( 
						                            SpellEvent.Spell(
						                            	spellData, 
						                            	player.GlobalID, 
						                            	targetFoe.GlobalID, 
						                            	character.CrewDiplomacyBonus)); // intensity
					}
					break;
				// Exploration:
				case SpellType.WindReader:
					// The exploration bonus goes in as intensity, but UpdateStats grants
					// WindReader a flat 0.25 speed whatever the intensity.
					world.SpellEvents.CastSpell( 
					                            SpellEvent.Spell(
					                            	spellData, 
					                            	player.GlobalID, 
					                            	player.GlobalID, 
					                            	character.CrewExplorationBonus)); // intensity 
					break;
				case SpellType.Farsight:
					world.SpellEvents.CastSpell( 
					                            SpellEvent.Spell(
					                            	spellData, 
					                            	player.GlobalID, 
					                            	player.GlobalID, 1)); // intensity 
					break;
				// Other:
				case SpellType.Repair:
		            // Repair uses the engineer bonus and Heal the medical bonus as intensity; both
		            // may target the player via the fallback above.
		            world.SpellEvents.CastSpell(
		                                        SpellEvent.Spell(
		                                        	spellData, 
		                                        	player.GlobalID, 
		                                        	targetFriend.GlobalID, 
		                                        	character.CrewEngineerBonus)); // intensity 
					break;
				case SpellType.Heal:
		            world.SpellEvents.CastSpell(
		                                        SpellEvent.Spell(
		                                        	spellData,
		                                        	player.GlobalID, 
		                                        	targetFriend.GlobalID, 
		                                        	character.CrewMedicalBonus)); // intensity 
		            break;
				case SpellType.Resist:
		            world.SpellEvents.CastSpell(
		                                        SpellEvent.Spell(
		                                        	spellData,
		                                        	player.GlobalID, 
		                                        	player.GlobalID, 1)); // intensity 
		            break;
				#endregion
			}
		}
		
		/// <summary>
		/// Is target within our range for our weapon type?
		/// </summary>
		public static bool InRange(NestType nestType, float distance)
		{
			// Strict comparison against the shared cap for every nest type, so exactly 150 is out
			// of range.
			return distance < MaxWeaponDist;
		}
		
		/// <summary>
		/// Calculates odds of hitting a target.
		/// </summary>
		/// <param name="distance">Distance shown in meters.</param>
		public static float CalcHitChance(NestType nestType, float distance, float baseDodge)
		{
			// defaults to infantry, most accurate
			float optimal = 25;
			// Defaults used by nest types the switch does not list: full odds up to 25, falling to
			// 0.75 at 25, to 0.25 at 100, then to the floor at MaxWeaponDist.
			float optimal2 = 0.75f;
			float min = 100;
			float min2 = 0.25f;
			// Share of the final odds given as a floor, so the result never drops below 0.2.
			float m2m = 0.2f;
			
			// override defaults for battleship cannons and mortars
			switch (nestType)
			{
				// Infantry nests hold 0.95 at 25 meters but fall off sooner, reaching 0.4 by 75.
				case NestType.InfantryNest:
					optimal = 25;
					optimal2 = 0.95f;
					min = 75;
					min2 = 0.4f;
					break;
				case NestType.Cannon:
					optimal = 100;
					optimal2 = 0.8f;
					min = 125;
					min2 = 0.4f;
					
					// baseDodge stretches both break points, e.g. 1.2 moves optimal to 120 and min
					// to 150.
					optimal *= baseDodge; // multplier >1
					min *= baseDodge;
					break;
				case NestType.Bombard:
					optimal = 50;
					optimal2 = 0.7f;
					// Bombard's middle band ends at MaxWeaponDist before baseDodge scaling.
					min = MaxWeaponDist;
					min2 = 0.4f;
					
					optimal *= baseDodge;
					min *= baseDodge;
					break;
			}
			
			// zero percent past max distance (because stuff gets cut off after max)
			float percentChance = 0;
			
			// increase accuracy when closest shots, then drop off from the optimum range
			if (distance < optimal)
			{
				float t = distance;
				t /= optimal;
				// With MathUtil.Lerp taking t first, this runs from 1 at distance 0 to optimal2 at
				// the optimal distance.
				percentChance = MathUtil.Lerp(t, 1, optimal2);
			}
			// best odds are at optimal level, drop off to min2
			else if (distance < min)
			{
				float t = distance - optimal;
				t /= (min - optimal);
				// Example for an infantry nest at 50: t is (50-25)/(75-25) = 0.5, giving halfway
				// from 0.95 to 0.4, which is 0.675.
				percentChance = MathUtil.Lerp(t, optimal2, min2);
			}
			// then, a sharp drop off to MaxWeaponDist
			else
			{
				float t = distance - min;
				t /= (MaxWeaponDist - min);
				// Past MaxWeaponDist t exceeds 1 and the lerp goes negative, which Saturate below
				// brings back to 0.
				percentChance = MathUtil.Lerp(t, min2, 0.0f);
			}
			
			// Keeps the raw odds in 0..1 before the floor is mixed in, so the result always lies
			// between 0.2 and 1.0.
			percentChance = MathUtil.Saturate(percentChance);
			
			// clamp minimum accuracy to 20%
			percentChance = percentChance * (1 - m2m) + m2m;
			
			// Continuing the infantry example, 0.675 * 0.8 + 0.2 gives 0.74.
			return percentChance;
		}
		
		/// <summary>
		/// Rebuilds every modifier from zero on each call by summing flat 0.25 steps from queued
		/// spells aimed at id, then clamps and writes all of them. A spell leaving the queue
		/// therefore loses its effect on the next call, and stacked copies add up, e.g. two
		/// Cannonades give 0.5.
		/// </summary>
		public static void UpdateStats(GlobalID id, Attackable attackable, bool inCombat)
		{
			// making this too complicated will be a problem, I think.
			// The basic premise is that the end-multipliers are capped
			// but addition/subtraction makes it easier for the player to keep track of
			
			var offenseCannonMod = 0.0f;
			var offenseRifleMod = 0.0f;
			var accuracyCannonMod = 0.0f; 
			var accuracyRifleMod = 0.0f;
			var defenseMod = 0.0f;
			var healthMod = 0.0f;
			var healMod = 0.0f;
			var repairMod = 0.0f;
			var speedMod = 0.0f;         // print speed, rotation, etc.
			var coolDownMod = 0.0f; // weap loading modifier
			
			bool unfurl = false;
			bool resisted = false;
			
			var spellList = attackable.SpellsActive;
			var spellListCount = attackable.SpellsActive.Count;
			
			for (int i = 0; i < spellListCount; ++i)
			{
				// Indexed read only; unlike ProcessIncomingSpells this pass leaves the queue
				// unchanged.
				var spell = spellList[i];
				
				if (spell.TargetID.ID == id.ID)
				{
					switch (spell.Type)
					{
			            // Damage and weapon-timing spells give no stat changes;
			            // ProcessIncomingSpells handles them.
			            case SpellType.Cannon:
			            	continue;
			            case SpellType.Bombard:
			            	continue;
			            case SpellType.SmallArms:
			            	continue;
			            case SpellType.Barrage:
			            	continue;
			            case SpellType.ReadyFire:
			            	continue;
			            case SpellType.MAX:
			            	continue;
			            case SpellType.Cannonade:
			            	offenseCannonMod += 0.25f;
			            	continue;
			            case SpellType.BlindSide:
			            	accuracyCannonMod -= 0.25f;
			            	continue;
			            case SpellType.TakeCover:
			            	defenseMod += 0.25f;
					        continue;
			            case SpellType.TakeAim:
					        accuracyRifleMod += 0.25f;
					        continue;
					    case SpellType.Parley:
					    	// Parley only disables weapons while inCombat is true; outside combat
					    	// it adds nothing.
					    	if (!inCombat) continue;
					        unfurl = true;
					        continue;
					    case SpellType.Deception:
					        accuracyCannonMod -= 0.25f;
					        accuracyRifleMod -= 0.25f;
					        continue;
					    case SpellType.BosunCall:
					        coolDownMod += 0.25f;
					        offenseCannonMod -= 0.25f;
					        offenseRifleMod -= 0.25f;
					        continue;
					    case SpellType.HookShot:
					        speedMod -= 0.25f;
					        continue;
					    case SpellType.Taunt:
					        offenseCannonMod += 0.25f;
					        offenseRifleMod += 0.25f;
					        defenseMod -= 0.25f;
							continue;
					    case SpellType.WindReader:
					    	// WindReader's speed bonus likewise applies only in combat.
					    	if (!inCombat) continue;
					        speedMod += 0.25f;
					        continue;
					    case SpellType.Farsight:
					        accuracyCannonMod += 0.25f;
					        continue;
					    case SpellType.Repair:
					    	// Repair and Heal add 4 per copy against a cap of 16, so up to four
					    	// copies stack.
					    	repairMod += 4;
					        continue;
					    case SpellType.Heal:
					    	healMod += 4;
					        continue;
					    // The only case that breaks out of the switch, so only Resist reaches the
					    // resisted flag below.
					    case SpellType.Resist:
					        break;
       					default:
        					continue;
					}
					resisted = true; // only falls through to here if not continue'd
				}
			}
			// Resist wipes buffs and debuffs alike and re-enables weapons, wherever it sits in the
			// queue relative to the other spells.
			if (resisted)
			{
				offenseCannonMod = 0;
				offenseRifleMod = 0;
				accuracyCannonMod = 0;
				accuracyRifleMod = 0;
				defenseMod = 0;
				healthMod = 0;
				healMod = 0;
				repairMod = 0;
				speedMod = 0;
				coolDownMod = 0;
				
				unfurl = false;
			}
			
			// clamp lowest value to ... -0.75 ... attackable doesn't care anymore, and doesn't need to.
			// level out max uppper boost so can't generate enormous stats
			
			attackable.HealthScaleModifier = 	MathUtil.Clamp(healthMod, -0.75f, 1.0f);
			attackable.DefenseScaleModifier = 	MathUtil.Clamp(defenseMod, -0.75f, 1.0f);
			
			// Heal and Repair have a higher ceiling to fit their larger +4 steps.
			attackable.HealScaleModifier = 		MathUtil.Clamp(healMod, -0.75f, 16f);
			attackable.RepairScaleModifier =	MathUtil.Clamp(repairMod, -0.75f, 16f);
			
			attackable.OffenseCannonScaleModifier = 	MathUtil.Clamp(offenseCannonMod, -0.75f, 1.0f);
			attackable.OffenseRifleScaleModifier = 	MathUtil.Clamp(offenseRifleMod, -0.75f, 1.0f);
			attackable.AccuracyCannonScaleModifier =	MathUtil.Clamp(accuracyCannonMod, -0.75f, 1.0f);
			attackable.AccuracyRifleScaleModifier = 	MathUtil.Clamp(accuracyRifleMod, -0.75f, 1.0f);
			
			attackable.CoolDownSpeedModifier = 	MathUtil.Clamp(coolDownMod, -0.75f, 1.0f);
			
			attackable.SpeedModifier = 	MathUtil.Clamp(speedMod, -0.75f, 1.0f);
			
			// Written on every call, so weapons come back as soon as no unresisted in-combat
			// Parley remains.
			attackable.DisabledWeapons = unfurl;
		}
	}
}
