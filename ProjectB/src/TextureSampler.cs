/*
 * Loads a texture's pixels once into a color array and a parallel array of float vectors, then
 * samples the vector array with coordinates that wrap so the texture repeats. SamplePoint picks
 * the texel a coordinate falls in, SampleLinear blends four neighbours, and SampleLinearY blends
 * two vertical neighbours in double precision. Sampling relies on the width, height and vector
 * array that the constructor fills.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace ProjectB
{
	class TextureSampler
	{
		public Color[] m_colors;
		public Vector4[] m_values;
		//this implementation assumes a square texture
		public int m_width;
		public int m_height;
		
		public TextureSampler(AssetDB assets, Handle<Texture2D> handle)
		{
			// GetTextureColor sets m_width and m_height through its out parameters before the
			// vector array is built.
			m_colors = GetTextureColor(assets, handle, out m_width, out m_height);
			int length = m_colors.Length;
			m_values = new Vector4[length];
			for (int i = 0; i < length; i++)
			{
				// Each color is converted to a 0..1 vector once here, so sampling does no per-call
				// conversion.
				m_values[i] = m_colors[i].ToVector4();
			}
		}

		public Color[] GetTextureColor(AssetDB assets, Handle<Texture2D> handle, out int width, out int height)
		{
			Texture2D texturePointer = assets.Get(handle);
			Color[] colors = new Color[texturePointer.Width * texturePointer.Height];
			width = texturePointer.Width;
			height = texturePointer.Height;
			texturePointer.GetData(colors);
			return colors;
		}

		public Vector4 SamplePoint(float x, float y)
		{
			// Subtracting the floor wraps a coordinate into [0,1), so -0.25 becomes 0.75.
			x -= (float)Math.Floor(x);
			y -= (float)Math.Floor(y);
			float xWeight = x * m_width;
			int x0 = (int)xWeight;
			float yWeight = y * m_height;
			int y0 = (int)yWeight;
			return m_values[x0 + m_height * y0];
		}

		public Vector4 SampleLinear(float x, float y)
		{
			x -= (float)Math.Floor(x);
			y -= (float)Math.Floor(y);
			float xWeight = x * m_width;
			int x0 = (int)xWeight;
			// xt is the blend weight toward x1: with width 4 and x 0.6, xWeight is 2.4, x0 is 2
			// and xt is 0.4.
			float xt = xWeight - x0;
			int x1 = x0 + 1;
			if (x1 >= m_width)
			{
				// The last column blends with column 0.
				x1 = 0;
			}
			float yWeight = y * m_height;
			int y0 = (int)yWeight;
			float yt = yWeight - y0;
			int y1 = y0 + 1;
			if (y1 >= m_width)
			{
				y1 = 0;
			}
			//pre compute these indices, which are multipled by width
			int y0width = m_height * y0;
			int y1width = m_height * y1;
			//sample x axis
			Vector4 sample0 = m_values[x0 + y0width];
			Vector4 sample1 = m_values[x0 + y1width];
			Vector4 sample2 = m_values[x1 + y0width];
			Vector4 sample3 = m_values[x1 + y1width];
			//lerp axis
			Vector4 sample02 = (sample2 - sample0) * xt + sample0;
			Vector4 sample13 = (sample3 - sample1) * xt + sample1;
			//yaxis lerp and return
			return (sample13 - sample02) * yt + sample02;
		}

		public void SampleLinearY(double x, double y, out Vector4 sample)
		{
			if (x > 0)
			{
				x -= (int)x;
			}
			else
			{
				// Non-positive input is shifted up by the truncated value minus one: -0.25 becomes
				// 0.75, but -1.0 becomes 1.0.
				x -= ((int)x - 1);
			}
			if (y > 0)
			{
				y -= (int)y;
			}
			else
			{
				y -= ((int)y - 1);
			}
			//this implementation assumes texture is repeating, rather than clamping
			int h = m_height;
			double xWeight = x * m_width;
			int x0 = (int)xWeight;
			// A wrapped value of 1.0 gives an index equal to the width, which is moved back to 0
			// here.
			if (x0 >= m_width)
			{
				x0 = 0;
			}
			double yWeight = y * h;
			int y0 = (int)yWeight;
			double yt = yWeight - y0;
			int y1 = y0 + 1;
			if (y0 >= h)
			{
				y0 -= h;
			}
			if (y1 >= h)
			{
				y1 -= h;
			}
			//pre compute these y multiples
			int y0width = h * y0;
			int y1width = h * y1;
			Vector4 sample0 = m_values[x0 + y0width];
			Vector4 sample1 = m_values[x0 + y1width];
			float fyt = (float)yt;
			sample = new Vector4
			{
				X = (sample1.X - sample0.X) * fyt + sample0.X,
				Y = (sample1.Y - sample0.Y) * fyt + sample0.Y,
				Z = (sample1.Z - sample0.Z) * fyt + sample0.Z,
				W = (sample1.W - sample0.W) * fyt + sample0.W,
			};
		}
	}
}
