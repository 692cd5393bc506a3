/*
 * Converts vectors, quaternions and single floats to and from 16-bit half-precision forms for
 * compact storage. UnpackQuat renormalizes quaternions because half-precision rounding leaves them
 * slightly off unit length.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace ProjectB
{
    /// <summary>
    /// Half-precision packing for network and save data.
    /// </summary>
    public static class PackedData
    {
        public static HalfVector3 Pack(Vector3 v)
        {
            return new HalfVector3(v);
        }

        public static HalfVector4 Pack(Quaternion q)
        {
            return new HalfVector4(q.X, q.Y, q.Z, q.W);
        }

        public static Quaternion UnpackQuat(HalfVector4 packed)
        {
            Vector4 v = packed.ToVector4();
            Quaternion q = new Quaternion(v.X, v.Y, v.Z, v.W);
            // A quaternion near zero length cannot be normalized, so the identity rotation is used
            // instead.
            if (q.LengthSquared() > 1e-8f)
            {
                q.Normalize();
            }
            else
            {
                q = Quaternion.Identity;
            }
            return q;
        }

        public static void WriteHalf(BinaryWriter writer, float value)
        {
            // Writes only the two-byte packed bits, so ReadHalf must read them back as a UInt16.
            writer.Write(new HalfSingle(value).PackedValue);
        }

        public static float ReadHalf(BinaryReader reader)
        {
            HalfSingle h = new HalfSingle();
            h.PackedValue = reader.ReadUInt16();
            return h.ToSingle();
        }
    }
}
