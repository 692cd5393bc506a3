/*
 * Packs a Vector3 into three XNA HalfSingle values of 16 bits each. It moves them through binary
 * streams as three UInt16 values in X, Y, Z order, and Import reads exactly what Export writes.
 * Converting from Vector3 reduces each component to half-float range and precision.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace ProjectB
{
    /// <summary>
    /// Vector3 stored as three half floats (6 bytes on the wire).
    /// </summary>
    public struct HalfVector3
    {
        public HalfSingle X;
        public HalfSingle Y;
        public HalfSingle Z;

        public HalfVector3(Vector3 v)
        {
            X = new HalfSingle(v.X);
            Y = new HalfSingle(v.Y);
            Z = new HalfSingle(v.Z);
        }

        public void Import(BinaryReader reader)
        {
            X.PackedValue = reader.ReadUInt16();
            Y.PackedValue = reader.ReadUInt16();
            Z.PackedValue = reader.ReadUInt16();
        }

        public void Export(BinaryWriter writer)
        {
            writer.Write(X.PackedValue);
            writer.Write(Y.PackedValue);
            writer.Write(Z.PackedValue);
        }

        public Vector3 ToVector3()
        {
            return new Vector3(X.ToSingle(), Y.ToSingle(), Z.ToSingle());
        }
    }
}
