/*
 * Holds shared UI colors, tint vectors and font groups as static fields. UpdateColor moves the
 * animated hover and pressed colors back and forth between two fixed colors, and SelectColor hands
 * out whichever one is current. These are mutable statics, so every caller sees the same values,
 * and the animation advances only when UpdateColor is called.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
	public class Palette
	{
		public static Color Hover1 = new Color(0.5f, 0.05f, 0.05f, 0.9f);
		public static Color Hover2 = new Color(0.4f, 0.2f, 0.05f, 0.9f);
		public static Color HoverAnimated = new Color(0.5f, 0.5f, 0.5f, 0.9f);

		public static Color Pressed1 = new Color(0.5f, 0.3f, 0.05f, 0.9f);
		public static Color Pressed2 = new Color(0.05f, 0.05f, 0.05f, 0.9f);
		public static Color PressedAnimated = new Color(0.5f, 0.5f, 0.5f, 0.9f);

		public static Color Inactive = new Color(0.3f, 0.1f, 0.05f, 0.9f);
		public static Color Disabled = new Color(0.25f, 0.25f, 0.25f, 0.5f);

		public static Color Title = new Color(0.7f, 0.2f, 0.05f, 0.9f);
		public static Color Description = new Color(0.1f, 0.1f, 0.1f, 0.7f);

		public static Color Warn = new Color(1.0f, 0.1f, 0.0f, 0.9f);

		public static Vector4 AlphaV = new Vector4(1f, 0.25f, 0f, 1f);
		public static Vector4 BetaV = new Vector4(0f, 0.5f, 1f, 1f);
		public static Vector4 NeutralV = new Vector4(1f, 1f, 0.25f, 1f);

		public static FontGroup Font = new FontGroup(new Handle<SpriteFont>("fnt_game8"), new Handle<SpriteFont>("fnt_game16"), new Handle<SpriteFont>("fnt_game32"));
		public static FontGroup FontModern = new FontGroup(new Handle<SpriteFont>("fnt_modern8"), new Handle<SpriteFont>("fnt_modern16"), new Handle<SpriteFont>("fnt_modern32"));

		private static float m_selectColorTime = 0;

		/// <summary>
		/// Returns the animated color only, so the result changes as UpdateColor advances time.
		/// </summary>
		public static Color SelectColor(bool press)
		{
			if (press != true)
			{
				return HoverAnimated;
			}
			else
			{
				return PressedAnimated;
			}
		}

		/// <summary>
		/// s = |sin(1.5t)| repeats every 2.09 s, moving from Hover1 at 0 to Hover2 at 1 and back.
		/// </summary>
		public static void UpdateColor(float frameTime)
		{
			float time = m_selectColorTime + frameTime;
			float s = MathUtil.Abs(MathUtil.Sin(time * 1.5f));
			HoverAnimated = Color.Lerp(Hover1, Hover2, s);
			PressedAnimated = Color.Lerp(Pressed1, Pressed2, s);
			m_selectColorTime = time;
		}
	}
}
