/*
 * Declares two plain data structs for the water surface. WaterGlobalInfo holds values shared
 * across the whole surface: wind and shore interpolation weights, wave texture scales, a rescale
 * factor and a weather time. WaterLocalInfo holds values for one place: an island flag, nearby
 * island and harbor positions, wind direction and offsets, and the heights of several kinds of
 * wave.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using ProjectB;
using ProjectB.Hud;
using ProjectB.Input;
using ProjectB.Player;
using ProjectB.ProjectBMain;

namespace ProjectB
{
    /// <summary>
    /// Both structs are value types, so assigning or passing one copies all its fields.
    /// </summary>
    public struct WaterGlobalInfo
    {
        public float m_interpWindQuick;
        public float m_interpWind;
        public float m_interpShore;
        public float m_quickWaveTexScale;
        public float m_largeWaveTexScale;
        public float m_islandWaveTexScale;
        public float m_texRescale;
        public float m_weatherTime;
    }
    
    public struct WaterLocalInfo
    {
        public bool isIsland;
        public Vector2 closestIslandPos;
        public Vector2 harborPos;
        public Vector2 windWaveScaleOffset;
        public Vector2 windDir;
        public Vector2 windDirSide;
        public Vector2 globalOffset;
        public float largeWavePercent;
        public float islandWaveHeight;
        public float smallWaveHeight;
        public float largeWaveHeight;
        public float outerWaveHeight;
        public float outerFoam;
    }
}
