/*
 * Tracks per-side ship health as a fraction of HealthSpec; damage is divided by the defense value
 * and both damage and repair are clamped to the valid health range.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;

namespace ProjectB
{
    public struct ShipSideStats
    {
        public float HealthPercent;
        public float DefenseScaleModifier;
        public float HealthSpec;
        public float HealthTotal { get { return HealthSpec; } }
        /// <summary>
        /// Health is derived from the stored fraction and floored at 0.
        /// </summary>
        public float Health { get { return Math.Max(HealthPercent * HealthTotal, 0); } }
        public float DefenseSpec;
        public float DefenseScale { get { return DefenseSpec; } }

        public ShipSideStats(float health, float defense)
        {
            HealthSpec = health;
            DefenseSpec = defense;
            HealthPercent = 1.0f; //at full states
            DefenseScaleModifier = 0;
        }

        /// returns amount restored
        public float Repair(float hp)
        {
            float pre = Health;
            float post = hp + pre;
            // Clamped to [0, HealthTotal], so the return value is what was actually restored; e.g.
            // 80 hp at 50 of 100 restores 50.
            post = MathUtil.Clamp(post, 0, HealthTotal);
            float diff = post - pre;
            HealthPercent = post / HealthTotal;
            return diff;
        }

        /// returns damage given
        public float Damage(float dmg)
        {
            // Adding 1e-06 prevents a division by zero when DefenseSpec is 0. Example: with
            // DefenseSpec 2 and HealthSpec 100 at 50%, 10 damage becomes about 5, health drops to
            // about 45, and about 5 is returned.
            dmg = dmg / (DefenseScale + 1e-06f);
            float pre = Health;
            float post = pre - dmg;
            post = MathUtil.Clamp(post, 0, HealthTotal);
            float diff = post - pre;
            HealthPercent = post / HealthTotal;
            return -diff;
        }
    }
}
