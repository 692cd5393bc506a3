/*
 * Collects the math used across the framework. It has a locked global xorshift generator plus
 * stateless seeded variants, string hashing, tiling 2-D gradient noise, scalar clamps and wraps,
 * and vector helpers for a Z-up, +Y-forward frame. Seeded calls pass their seed or chain state
 * through Hash before mapping it into a range, so nearby seeds give unrelated results. The noise
 * table is built on first use and published with volatile accesses.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Scalar, vector and random helpers. Z is up, +Y forward, +X right.
    /// Lerp and SmoothStep take the amount first.
    /// </summary>
    public static class MathUtil
    {
        public const float Pi = MathHelper.Pi;
        public const float PI = MathHelper.Pi;
        public const float TwoPi = MathHelper.TwoPi;
        public const float Deg2Rad = MathHelper.Pi / 180f;
        public const float DegsToRad = MathHelper.Pi / 180f;

        public static readonly Quaternion ForwardRot = Quaternion.Identity;
        /// <summary>
        /// These rotations turn the +Y forward axis about Z: RightRot sends it to +X, LeftRot to -X
        /// and BackRot to -Y.
        /// </summary>
        public static readonly Quaternion RightRot = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -MathHelper.PiOver2);
        public static readonly Quaternion LeftRot = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.PiOver2);
        public static readonly Quaternion BackRot = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.Pi);
        public static readonly Quaternion FrontHalfRoll = Quaternion.CreateFromAxisAngle(Vector3.UnitX, -MathHelper.PiOver2);
        public static readonly Quaternion BackHalfRoll = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathHelper.PiOver2);
        public static readonly Quaternion RightHalfRoll = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathHelper.PiOver2);
        public static readonly Quaternion LeftHalfRoll = Quaternion.CreateFromAxisAngle(Vector3.UnitY, -MathHelper.PiOver2);

        #region Random

        /// <summary>Small deterministic PRNG state for seeded generation.</summary>
        public struct SeedChain
        {
            internal uint m_state;

            /// <summary>
            /// The seed is hashed so that adjacent seeds start far apart. Next then adds a fixed
            /// odd step, which cycles through every 32-bit state before repeating, and hashes each
            /// state.
            /// </summary>
            public SeedChain(int seed)
            {
                m_state = Hash((uint)seed);
            }

            internal uint Next()
            {
                m_state += 0x9E3779B9u;
                return Hash(m_state);
            }
        }

        private static readonly object m_randLock = new object();
        /// <summary>
        /// Must stay non-zero, because xorshift32 maps zero to zero forever.
        /// </summary>
        private static uint m_randState = 0x2545F491u;

        /// <summary>Integer hash (lowbias32); decorrelates consecutive inputs.</summary>
        private static uint Hash(uint x)
        {
            x ^= x >> 16;
            x *= 0x7FEB352Du;
            x ^= x >> 15;
            x *= 0x846CA68Bu;
            x ^= x >> 16;
            return x;
        }

        private static uint NextGlobal()
        {
            lock (m_randLock)
            {
                // xorshift32
                uint x = m_randState;
                x ^= x << 13;
                x ^= x >> 17;
                x ^= x << 5;
                m_randState = x;
                return x;
            }
        }

        /// <summary>
        /// Maps r into [min, max] inclusive by remainder, with the span computed in long so max -
        /// min + 1 cannot overflow. Example: min -5, max 5 gives span 11, and the result is r % 11
        /// added to -5. Reversed bounds return min.
        /// </summary>
        private static int RangeInt(uint r, int min, int max)
        {
            if (max < min)
            {
                return min;
            }
            long range = (long)max - min + 1;
            return (int)(min + (long)(r % (ulong)range));
        }

        private static float RangeFloat(uint r, float min, float max)
        {
            // Keeps the top 24 bits of r and scales them by 2^-24, giving a fraction in [0, 1)
            // that a float holds exactly, which then moves min toward max.
            return min + (max - min) * ((r >> 8) * (1.0f / 16777216.0f));
        }

        public static void RandSeed(uint seed)
        {
            lock (m_randLock)
            {
                // The seed is mixed before use. If the mix comes out zero, the fixed start value
                // is used, since a zero xorshift state never changes.
                uint s = Hash(seed ^ 0x5BD1E995u);
                m_randState = s != 0 ? s : 0x2545F491u;
            }
        }

        /// <summary>50% true.</summary>
        public static bool Rand()
        {
            return (NextGlobal() & 0x80000000u) != 0;
        }

        public static float Rand(float min, float max)
        {
            return RangeFloat(NextGlobal(), min, max);
        }

        /// <summary>Uniform int in [min, max], max inclusive.</summary>
        public static int Rand(int min, int max)
        {
            return RangeInt(NextGlobal(), min, max);
        }

        /// <summary>Pure function of seed; max inclusive.</summary>
        public static int Rand(int seed, int min, int max)
        {
            // Multiplying and offsetting the seed before Hash spreads consecutive seeds. Rand(7,
            // 0, 9) always returns the same value and never touches the shared state.
            return RangeInt(Hash((uint)seed * 0x9E3779B9u + 0x632BE5ABu), min, max);
        }

        /// <summary>Pure function of seed.</summary>
        public static float Rand(int seed, float min, float max)
        {
            return RangeFloat(Hash((uint)seed * 0x9E3779B9u + 0x632BE5ABu), min, max);
        }

        /// <summary>
        /// Advances the chain passed by ref; passing a copy instead would replay the same numbers.
        /// </summary>
        public static int Rand(ref SeedChain chain, int min, int max)
        {
            return RangeInt(chain.Next(), min, max);
        }

        public static float Rand(ref SeedChain chain, float min, float max)
        {
            return RangeFloat(chain.Next(), min, max);
        }

        public static float RandSign()
        {
            return Rand() ? 1f : -1f;
        }

        #endregion

        #region Hash and noise

        /// <summary>FNV-1a 32-bit hash of the string's UTF-16 chars (low byte then high byte).</summary>
        public static uint FNV(string s)
        {
            // Starts from the FNV-1a 32-bit offset basis and multiplies by the FNV prime after
            // each XOR. Chars up to 0xFF feed one byte, so ASCII names hash as in byte-wise
            // FNV-1a, while wider chars also feed their high byte.
            uint h = 2166136261u;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                h = (h ^ (uint)(c & 0xFF)) * 16777619u;
                if (c > 0xFF)
                {
                    h = (h ^ (uint)(c >> 8)) * 16777619u;
                }
            }
            return h;
        }

        private static int[] m_perm;

        /// <summary>Builds the noise permutation table from a fixed seed (once).</summary>
        public static void PerlinPrecompute()
        {
            // Two threads may both see null and build the table, but the fixed seed makes both
            // tables identical, so whichever write lands last is equivalent.
            if (Volatile.Read(ref m_perm) != null)
            {
                return;
            }
            // 512 entries hold the permutation twice, so lookups such as p[a + 1] reach at most
            // index 511 without wrapping.
            int[] p = new int[512];
            for (int i = 0; i < 256; i++)
            {
                p[i] = i;
            }
            SeedChain sc = new SeedChain(1234567);
            // A Fisher-Yates shuffle driven by a fixed SeedChain, so the table, and therefore the
            // noise, is the same every run.
            for (int i = 255; i > 0; i--)
            {
                int j = Rand(ref sc, 0, i);
                int t = p[i];
                p[i] = p[j];
                p[j] = t;
            }
            for (int i = 0; i < 256; i++)
            {
                p[256 + i] = p[i];
            }
            Volatile.Write(ref m_perm, p);
        }

        private static float Grad(int hash, float x, float y)
        {
            // The low three bits pick one of eight gradients, four diagonal and four axis-aligned,
            // and the code returns its dot product with the offset (x, y).
            switch (hash & 7)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                case 3: return -x - y;
                case 4: return x;
                case 5: return -x;
                case 6: return y;
                default: return -y;
            }
        }

        private static float Fade(float t)
        {
            // Computes 6t^5 - 15t^4 + 10t^3, which runs from 0 to 1 with zero first and second
            // derivatives at both ends, so cells join smoothly; Fade(0.5) = 0.5.
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        /// <summary>2-D improved Perlin noise at (x*scale, y*scale), about [-1,1], tiling every 256 units.</summary>
        public static float PerlinTile(float x, float y, float scale)
        {
            PerlinPrecompute();
            int[] p = Volatile.Read(ref m_perm);
            x *= scale;
            y *= scale;
            float fx = (float)Math.Floor(x);
            float fy = (float)Math.Floor(y);
            // Masking with 255 wraps the cell index, which makes the pattern repeat every 256
            // scaled units. Negative cells wrap too: -1 & 255 = 255.
            int xi = (int)fx & 255;
            int yi = (int)fy & 255;
            x -= fx;
            y -= fy;
            float u = Fade(x);
            float v = Fade(y);
            int a = p[xi] + yi;
            int b = p[xi + 1] + yi;
            float n00 = Grad(p[a], x, y);
            float n10 = Grad(p[b], x - 1f, y);
            float n01 = Grad(p[a + 1], x, y - 1f);
            float n11 = Grad(p[b + 1], x - 1f, y - 1f);
            // Blends the corners along x with u, then the two rows along y with v. At integer
            // points every offset is zero, so the noise there is 0.
            float nx0 = n00 + u * (n10 - n00);
            float nx1 = n01 + u * (n11 - n01);
            return nx0 + v * (nx1 - nx0);
        }

        #endregion

        #region Scalars

        public static float Clamp(float v, float min, float max)
        {
            // The upper bound is applied first, so if min > max the result is min: Clamp(5, 3, 1)
            // gives 3.
            if (v > max)
            {
                v = max;
            }
            if (v < min)
            {
                v = min;
            }
            return v;
        }

        public static int Clamp(int v, int min, int max)
        {
            if (v > max)
            {
                v = max;
            }
            if (v < min)
            {
                v = min;
            }
            return v;
        }

        public static Vector2 Clamp(Vector2 v, float min, float max)
        {
            return new Vector2(Clamp(v.X, min, max), Clamp(v.Y, min, max));
        }

        public static void Clamp(ref Vector3 v, float min, float max, ref Vector3 result)
        {
            result.X = Clamp(v.X, min, max);
            result.Y = Clamp(v.Y, min, max);
            result.Z = Clamp(v.Z, min, max);
        }

        public static float Saturate(float v)
        {
            return Clamp(v, 0f, 1f);
        }

        public static void Saturate(ref Vector4 v)
        {
            v.X = Saturate(v.X);
            v.Y = Saturate(v.Y);
            v.Z = Saturate(v.Z);
            v.W = Saturate(v.W);
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static int Min(int a, int b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }

        public static float Abs(float v)
        {
            return v < 0f ? -v : v;
        }

        public static int Abs(int v)
        {
            return v < 0 ? -v : v;
        }

        public static void Abs(ref Vector3 v)
        {
            v.X = Abs(v.X);
            v.Y = Abs(v.Y);
            v.Z = Abs(v.Z);
        }

        public static float Sign(float v)
        {
            return v > 0f ? 1f : (v < 0f ? -1f : 0f);
        }

        public static float Sin(float v)
        {
            return (float)Math.Sin(v);
        }

        public static float Cos(float v)
        {
            return (float)Math.Cos(v);
        }

        public static float Sqrt(float v)
        {
            // Negative input and NaN both return 0 rather than NaN.
            return v > 0f ? (float)Math.Sqrt(v) : 0f;
        }

        public static float Acos(float v)
        {
            // The clamp lets a dot product that rounds to 1.0000001 still give 0 instead of NaN.
            return (float)Math.Acos(Clamp(v, -1f, 1f));
        }

        public static float Asin(float v)
        {
            return (float)Math.Asin(Clamp(v, -1f, 1f));
        }

        /// <summary>Cheap sine (parabolic approximation), any input range.</summary>
        public static float FastSin(float x)
        {
            // Wraps x into [-Pi, Pi). For example, 3Pi/2 gives floor(1.25) = 1 and becomes -Pi/2.
            x -= TwoPi * (float)Math.Floor((x + Pi) / TwoPi);
            // This parabola equals sin at 0, ±Pi/2 and ±Pi, and the next line blends in y|y| to
            // reduce the error between those points.
            float y = (4f / Pi) * x - (4f / (Pi * Pi)) * x * Abs(x);
            return 0.225f * (y * Abs(y) - y) + y;
        }

        /// <summary>a + (b - a) * t; amount first, unclamped.</summary>
        public static float Lerp(float t, float a, float b)
        {
            return a + (b - a) * t;
        }

        /// <summary>3t^2 - 2t^3 of a saturated t.</summary>
        public static float SmoothStep(float t)
        {
            t = Saturate(t);
            // Example: t = 0.25 gives 0.0625 * 2.5 = 0.15625.
            return t * t * (3f - 2f * t);
        }

        public static float SmoothStep(float t, float a, float b)
        {
            return Lerp(SmoothStep(t), a, b);
        }

        /// <summary>Wraps v into [min, max], both inclusive.</summary>
        public static int Cycle(int v, int min, int max)
        {
            if (max < min)
            {
                return min;
            }
            // The span is computed in long so a full int range cannot overflow. C# % keeps the
            // dividend's sign, so a negative remainder is shifted up: Cycle(-1, 0, 9) gives r =
            // -1, then 9.
            long range = (long)max - min + 1;
            long r = ((long)v - min) % range;
            if (r < 0)
            {
                r += range;
            }
            return (int)(min + r);
        }

        /// <summary>Wraps v into [min, max).</summary>
        public static float Cycle(float v, float min, float max)
        {
            float range = max - min;
            if (range <= 0f)
            {
                return min;
            }
            // Example: Cycle(-0.5, 0, 2) gives r = -0.5, then 1.5.
            float r = (v - min) % range;
            if (r < 0f)
            {
                r += range;
            }
            return min + r;
        }

        public static float Snap(float v, float cell, float inv)
        {
            // Expects inv = 1 / cell, so the caller does the division once. Snap(7.3, 0.5, 2) =
            // floor(15.1) * 0.5 = 7.5, and halves round up: -0.25 with cell 0.5 snaps to 0.
            return (float)Math.Floor(v * inv + 0.5f) * cell;
        }

        public static void Snap(ref Vector3 v, float cell, float inv, ref Vector3 result)
        {
            result.X = Snap(v.X, cell, inv);
            result.Y = Snap(v.Y, cell, inv);
            result.Z = Snap(v.Z, cell, inv);
        }

        /// <summary>Flat map index of cell sub inside the quadrant whose top-left index is quadIdx.</summary>
        public static int SubIdx(int mapW, int quadIdx, int quadW, int sub)
        {
            // Example: map width 8, quadrant width 4, top-left index 20 and sub 5 give column 1,
            // row 1, so the index is 20 + 1 + 8 = 29.
            return quadIdx + sub % quadW + (sub / quadW) * mapW;
        }

        #endregion

        #region Vectors

        /// <summary>In-place normalise; near-zero vectors become zero.</summary>
        public static void Normalize(ref Vector3 v)
        {
            float len = v.Length();
            // The threshold avoids dividing by a zero or tiny length, and a zero result lets
            // callers detect the degenerate case, as CreateRotation does.
            if (len > 1e-8f)
            {
                v *= 1f / len;
            }
            else
            {
                v = Vector3.Zero;
            }
        }

        public static void Normalize(ref Vector2 v)
        {
            float len = v.Length();
            if (len > 1e-8f)
            {
                v *= 1f / len;
            }
            else
            {
                v = Vector2.Zero;
            }
        }

        public static bool IsValid(Vector3 v)
        {
            return float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
        }

        public static bool IsValid(Quaternion q)
        {
            return float.IsFinite(q.X) && float.IsFinite(q.Y) && float.IsFinite(q.Z) && float.IsFinite(q.W);
        }

        /// <summary>Rotation mapping local +Y to forward and +Z to (about) up.</summary>
        public static Quaternion CreateRotation(ref Vector3 forward, Vector3 up)
        {
            Vector3 fwd = forward;
            Normalize(ref fwd);
            // A zero forward falls back to +Y, the identity's forward.
            if (fwd == Vector3.Zero)
            {
                fwd = Vector3.UnitY;
            }
            Vector3 right = Vector3.Cross(fwd, up);
            // When forward is parallel to up, the cross product vanishes, so a substitute up is
            // used: world Z, or world Y if forward is near vertical.
            if (right.LengthSquared() < 1e-8f)
            {
                right = Vector3.Cross(fwd, Math.Abs(fwd.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitY);
            }
            Normalize(ref right);
            // Rebuilding up from right and forward keeps the axes orthonormal even when the given
            // up is not perpendicular to forward.
            Vector3 upN = Vector3.Cross(right, fwd);
            Matrix m = Matrix.Identity;
            // Each row holds where one local axis goes: row 1 is +X (right), row 2 is +Y (forward)
            // and row 3 is +Z (up).
            m.M11 = right.X; m.M12 = right.Y; m.M13 = right.Z;
            m.M21 = fwd.X; m.M22 = fwd.Y; m.M23 = fwd.Z;
            m.M31 = upN.X; m.M32 = upN.Y; m.M33 = upN.Z;
            Quaternion q = Quaternion.CreateFromRotationMatrix(m);
            q.Normalize();
            return q;
        }

        /// <summary>Angle of v counter-clockwise from +X.</summary>
        public static float EulerRotationCCW(ref Vector3 v)
        {
            // Atan2 ignores Z, so (0, 1, 5) gives Pi/2, the heading of +Y.
            return (float)Math.Atan2(v.Y, v.X);
        }

        /// <summary>Turns v toward dir by amt (0..1), keeping its length.</summary>
        public static void Redirect(float amt, ref Vector3 v, ref Vector3 dir, ref Vector3 result)
        {
            float len = v.Length();
            Vector3 nv = v;
            Vector3 nd = dir;
            Normalize(ref nv);
            Normalize(ref nd);
            // amt is saturated, so 0 keeps v's direction and 1 takes dir's. If the two are
            // opposite, amt 0.5 yields zero, and so does a zero v.
            Vector3 r = Vector3.Lerp(nv, nd, Saturate(amt));
            Normalize(ref r);
            result = r * len;
        }

        #endregion
    }
}
