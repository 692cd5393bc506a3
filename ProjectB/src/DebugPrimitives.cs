using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Static class to display debug primitives. Used for debugging.
    /// Only displayed on Debug builds.
    /// </summary>
    class DebugPrims
    {
        public static PropFactory Factory = null;

        public static List<PropEntity> Ents = null;
        
        public static void Initialize(PropFactory factory)
        {
            Factory = factory;
            // Initialize must run before any Create or Push call; until then Factory and Ents are
            // null.
            Ents = new List<PropEntity>(10);
        }

        /// <summary>
        /// Create a new box at the given position.
        /// </summary>
        /// <param name="pos"></param>
        [Conditional("DEBUG")]
        public static void CreateBox(Vector3 pos)
        {
            PropEntity prop = Factory.Create(new Handle<Prop>("prp_def"));
            prop.Spatial.Position = pos;
            prop.Tint = new Vector4(0.5f, 0.5f, 0.5f, 0.75f);
            Ents.Add(prop);
        }

        /// <summary>
        /// Create a box of the given rotation at the given position.
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="rot"></param>
        [Conditional("DEBUG")]
        public static void CreateBox(Vector3 pos, Quaternion rot)
        {
            PropEntity prop = Factory.Create(new Handle<Prop>("prp_def"));
            prop.Spatial.Rotation = rot;
            prop.Spatial.Position = pos;
            prop.Tint = new Vector4(0.5f, 0.5f, 0.5f, 0.75f);
            Ents.Add(prop);
        }

        /// <summary>
        /// Create a line from the start to the end position.
        /// </summary>
        /// <param name="posStart"></param>
        /// <param name="posEnd"></param>
        [Conditional("DEBUG")]
        public static void CreateLine(Vector3 posStart, Vector3 posEnd)
        {
            PropEntity prop = Factory.Create(new Handle<Prop>("prp_def"));
            // Set position to midpoint
            prop.Spatial.Position = (posStart + posEnd) * 0.5f;

            // Set rotation
            Vector3 lookDir = posEnd - posStart;
            // The length is read before normalizing because it becomes the Y scale, stretching the
            // box from start to end.
            float dist = lookDir.Length();
            MathUtil.Normalize(ref lookDir);

            Vector3 upDir = Vector3.UnitZ;
            // Near-parallel up and look vectors make the cross products below collapse toward
            // zero, so an absolute dot above 0.9 switches the reference to UnitY.
            if (MathUtil.Abs(Vector3.Dot(upDir, lookDir)) > 0.9f)
                upDir = Vector3.UnitY;

            // Recalculate the up dir to look at dir to be orthonormal
            upDir = Vector3.Cross(lookDir, upDir);
            // Crossing twice leaves an up vector perpendicular to the look direction, lying in the
            // plane of the look direction and the chosen reference.
            upDir = Vector3.Cross(upDir, lookDir);
            MathUtil.Normalize(ref upDir);

            prop.Spatial.Rotation = MathUtil.CreateRotation(ref lookDir, upDir);

            // Set scale
            prop.Spatial.Scale = new Vector3(0.125f, dist, 0.125f);
            prop.Tint = new Vector4(0.5f, 0.5f, 0.5f, 0.75f);
            Ents.Add(prop);
        }

        /// <summary>
        /// Push all the current debug entries into the renderer and clean up the entries.
        /// </summary>
        /// <param name="renderer"></param>
        /// <param name="flush"></param>
        [Conditional("DEBUG")]
        public static void Push(Renderer renderer, bool flush)
        {
            for (int e = 0; e < Ents.Count; e++)
            {
                renderer.PushNoCull(Ents[e], true);
            }

            // Without flush, entries stay in the list and are pushed again on the next call.
            if (flush)
                Ents.Clear();
        }
    }
}
