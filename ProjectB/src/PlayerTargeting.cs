/*
 * Tracks the player's current foe and friend and picks new ones. Both targets and a four-slot
 * history of earlier picks are held through WeakReference, so an object the garbage collector has
 * reclaimed reads back as null. Update drops targets that drift beyond MaxTargetingDistance and
 * compacts the history. FindTarget scores nearby candidates inside a view cone, lowers the score
 * of recent picks so that repeated calls cycle through targets, and records the winners in the
 * history.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class PlayerTargeting
    {
        /// <summary>
        /// Compared squared, against 62,500, in both Update and FindTarget.
        /// </summary>
        public const float MaxTargetingDistance = 250;
        private const int MaxPrevTargets = 4;

        /// <summary>
        /// Slot 0 holds the newest pick; FindTarget shifts older picks toward the end, and
        /// CompressPreviousTargetList packs the live ones to the front.
        /// </summary>
        private WeakReference[] m_previousTargets;//caches the previous targets selected.
        private WeakReference m_curFoe;
        private WeakReference m_curFriend;

        /// <summary>
        /// Only the foe counts; a friend alone leaves this false.
        /// </summary>
        public bool HasTarget { get { return m_curFoe.Target != null; } }// hostile and neutral will trigger the hud, target box, and new enemy icons
        public Targetable Friend
        {
            get { return (Targetable)m_curFriend.Target; }
            set { m_curFriend.Target = value; }
        }
        public Targetable Foe
        {
            get { return (Targetable)m_curFoe.Target; }
            set { m_curFoe.Target = value; }
        }

        public void ReleaseTarget()
        {
            m_curFoe.Target = null;
            m_curFriend.Target = null;
        }

        public PlayerTargeting(PropFactory factory)
        {
            // Every slot gets a WeakReference up front, so later code can read .Target without
            // checking the references themselves for null.
            m_curFriend = new WeakReference(null);
            m_curFoe = new WeakReference(null);
            m_previousTargets = new WeakReference[MaxPrevTargets];

            for (int i = 0; i < MaxPrevTargets; ++i)
            {
                m_previousTargets[i] = new WeakReference(null);
            }
        }

        public void Update(World world)
        {
            if (Foe != null)
            {
                WorldLocation enemyLoc = Foe.Location;
                // Distance uses the wrapping relative position measured from the player's ship.
                Vector3 relPos = enemyLoc.RelativePositionWrap(world.Player.Ship.Location);
                if (relPos.LengthSquared() > MaxTargetingDistance * MaxTargetingDistance)
                {
                    Foe = null;
                }
            }
            if (Friend != null)
            {
                Vector3 relPos = Friend.Location.RelativePositionWrap(world.Player.Ship.Location);
                if (relPos.LengthSquared() > MaxTargetingDistance * MaxTargetingDistance)
                {
                    Friend = null;
                }
            }

            CompressPreviousTargetList();
        }

        /// <summary>
        /// Compress the list of previous targets into the front of the list and return the number of valid pre vious targets
        /// </summary>
        public int CompressPreviousTargetList()
        {
            // Example: [A, null, B, A] first drops the later A, then moves B into slot 1, giving
            // [A, B, null, null] and a return of 2.
            int numValidPrevTargets = 0;
            for (int i = 0; i < MaxPrevTargets; ++i)
            {
                // Find the fist null
                if (m_previousTargets[i].Target == null)
                {
                    // Search after the first null for a non null
                    object nextFilledTarget = null;
                    for (int nextTarget = i + 1; nextTarget < MaxPrevTargets; ++nextTarget)
                    {
                        if (m_previousTargets[nextTarget].Target != null)
                        {
                            nextFilledTarget = m_previousTargets[nextTarget].Target;
                            // Clearing the source slot keeps the moved target from appearing
                            // twice.
                            m_previousTargets[nextTarget].Target = null;
                            break;
                        }
                    }

                    // If there is no valid target behind this one then we are done processing valid targets
                    if (nextFilledTarget == null)
                    {
                        // Nothing live remains after this slot, so the rest of the list is already
                        // empty.
                        break;
                    }

                    // Increment the number of valid previous targets, and move a non null target into the first null spot
                    ++numValidPrevTargets;
                    m_previousTargets[i].Target = nextFilledTarget;
                }
                else
                {
                    // We have a valid target, increment the num valid targets, and check for matching targets later in the list
                    for (int j = i + 1; j < MaxPrevTargets; ++j)
                    {
                        // Remove any other reference to this object in the previous target list
                        if (m_previousTargets[i].Target == m_previousTargets[j].Target)
                        {
                            m_previousTargets[j].Target = null;
                        }
                    }
                    ++numValidPrevTargets;
                }
            }

            return numValidPrevTargets;
        }

        public void FindTarget(World world, Vector3 viewDir, bool targetFriend, bool targetFoe, bool targetNeutral,
            bool setTargetBias, bool usePrevTargetBias, bool resetOnBiasCycle)
        {
            // Compacting first makes slots 0 to numValidPreviousTargets − 1 the live ones, which
            // the bias loop below relies on.
            int numValidPreviousTargets = CompressPreviousTargetList();
            IList<Targetable> targets = world.AllLocalTargetables;
            PlayerInstance player = world.Player;
            int len = targets.Count;
            float MaxValueFoe = 0;
            float MaxValueFriend = 0;
            Targetable MaxFoe = null;
            Targetable MaxFriend = null;
            bool foundPreviousMaxFriend = false;
            bool foundPreviousMaxFoe = false;
            WorldLocation shipPos = player.Ship.Location;
            float maxTargetDistSquared = MaxTargetingDistance * MaxTargetingDistance;
            for (int i = 0; i < len; ++i)
            {
                Targetable target = targets[i];
                // The player is never its own target.
                if (target != player)
                {
                    // An enemy is any other faction, and Neutral counts only when targetNeutral is
                    // set; with targetNeutral alone, the opposing faction still qualifies.
                    bool isAnEnemy = (targetFoe || targetNeutral) && (
                            (player.Faction != target.Faction) &&
                            (targetNeutral || (target.Faction != Faction.Neutral))
                        );
                    bool isAFriend = (targetFriend && (player.Faction == target.Faction));
                    if (isAnEnemy || isAFriend)
                    {
                        Vector3 relPos = shipPos.RelativePositionWrap(target.Location);
                        if (relPos.LengthSquared() < maxTargetDistSquared)
                        {
                            Vector3 curForw = relPos;
                            MathUtil.Normalize(ref curForw);
                            float dot = Vector3.Dot(viewDir, curForw);
                            // For a unit-length viewDir, this keeps targets within about 45.6
                            // degrees of the view direction.
                            if (dot > 0.7f)
                            {
                                bool isPrev = false;
                                if (usePrevTargetBias)
                                {
                                    // The multiplier is 0.5 for a target in slot 0 and rises 0.125
                                    // per slot passed, so slot 3 gives 0.875; a target not in the
                                    // history gets 0.5 + 0.125 × the valid count, which is 1.0
                                    // when all four slots are live. E.g. a history target in slot
                                    // 1 with dot 0.9 scores 0.5625 and loses to a fresh one at
                                    // 0.8.
                                    float prevFactor = 0.5f;
                                    for (int j = 0; j < numValidPreviousTargets; ++j)
                                    {
                                        if (m_previousTargets[j].Target == target)
                                        {
                                            isPrev = true;
                                            break;
                                        }

                                        prevFactor += 0.5f / MaxPrevTargets;
                                    }
                                    dot *= prevFactor;
                                }

                                // The strict > with a start of 0 means a tie keeps the earlier
                                // candidate in list order, and with no candidate the target ends
                                // up null.
                                if (isAnEnemy && dot > MaxValueFoe)
                                {
                                    foundPreviousMaxFoe = isPrev;
                                    MaxValueFoe = dot;
                                    MaxFoe = target;
                                }
                                if (isAFriend && dot > MaxValueFriend)
                                {
                                    foundPreviousMaxFriend = isPrev;
                                    MaxValueFriend = dot;
                                    MaxFriend = target;
                                }
                            }
                        }
                    }
                }
            }

            // Only when resetOnBiasCycle is set, the cycle restarts with no target if the winner
            // is already in the history or if all four history slots hold live targets.
            bool shouldResetOnCycle = resetOnBiasCycle && (foundPreviousMaxFriend || foundPreviousMaxFoe || numValidPreviousTargets == MaxPrevTargets);
            if (shouldResetOnCycle)
            {
                Foe = null;
                Friend = null;
            }
            else
            {
                Foe = MaxFoe;
                Friend = MaxFriend;
            }

            if (setTargetBias)
            {
                if (usePrevTargetBias && !shouldResetOnCycle)
                {
                    // Each push shifts the history down one slot and drops slot 3; when both
                    // friend and foe are pushed, the foe ends up in slot 0 and the friend in slot
                    // 1.
                    if (targetFriend && MaxFriend != null)
                    {
                        for (int i = MaxPrevTargets - 1; i > 0; --i)
                        {
                            m_previousTargets[i].Target = m_previousTargets[i - 1].Target;
                        }
                        m_previousTargets[0].Target = MaxFriend;
                    }
                    if (targetFoe && MaxFoe != null)
                    {
                        for (int i = MaxPrevTargets - 1; i > 0; --i)
                        {
                            m_previousTargets[i].Target = m_previousTargets[i - 1].Target;
                        }
                        m_previousTargets[0].Target = MaxFoe;
                    }
                }
                else
                {
                    // Without bias, or after a reset, the whole history is cleared so the next
                    // call starts fresh.
                    for (int i = 0; i < MaxPrevTargets; ++i)
                    {
                        m_previousTargets[i].Target = null;
                    }
                }
            }
        }
    }
}
