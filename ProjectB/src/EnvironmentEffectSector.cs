/*
 * Keeps a grid of spatials (one at the current width) with a per-spatial timer for cloud effects.
 * Update(Vector3) places the grid around a point at cloud height. Restart clears each spatial's
 * environment particles and primes its timer. Update(RunTime, World) advances the timers, and
 * whenever one passes CloudRefreshTime it recomputes a haze- and distance-based density and then
 * zeroes that timer.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectB
{
	public class EnvironmentEffectSector
	{
		private const int SpatialWidth = 1;
		private const int SpatialCount = SpatialWidth;

		private List<Spatial> m_spatials;
		private List<float> m_lastUpdate;

		private const float CloudHeight = 0;
		private Handle<ParticleType> CloudPrt = new Handle<ParticleType>("prt_cloud");
		private const float CloudRefreshTime = 30.0f;
		public EnvironmentEffectSector()
		{
			m_spatials = new List<Spatial>(SpatialCount);
			m_lastUpdate = new List<float>(SpatialCount);
			for (int i = 0; i < SpatialCount; i++)
			{
				var spatial = new Spatial();
				spatial.Position = new Vector3();
				m_spatials.Add(spatial);
				m_lastUpdate.Add(0);
			}
		}
		public void Update(Vector3 pos)
		{
			float sectionSpacing = WorldLocation.SectionWidth / SpatialWidth;
			// Offset shifts each cell half a spacing in from the section's negative edge.
			float offset = -WorldLocation.SectionHalfWidth + (sectionSpacing / 2);

			for (int i = 0; i < SpatialWidth; i++)
			{
				float y = i * sectionSpacing + offset;
				for (int j = 0; j < SpatialWidth; j++)
				{
					float x = j * sectionSpacing + offset;
					m_spatials[j + i].Position = new Vector3(x, y, CloudHeight ) + pos;
				}
			}
		}

		public void Restart(World world)
		{
			for (int i = 0; i < SpatialCount; i++)
			{
				world.EnvironmentParticles.RemoveParticles(m_spatials[i]);
				// Because the refresh check is strictly greater, a timer primed to exactly this
				// value refreshes on the second timed Update, not the first.
				m_lastUpdate[i] = CloudRefreshTime;
			}
		}

		public void Update(RunTime runTime, World world)
		{
			float haze = MathUtil.Saturate(world.EnvironmentSystem.RainPower + world.EnvironmentSystem.Foginess);
			
			float overhaze = haze * 0.5f + 0.5f;
			Vector3 worldPos = world.WorldOffset.PositionInSection;
			
			const float invFadeDistance = 1.0f / 1500.0f;

			for (int i = 0; i < SpatialCount; i++)
			{
				if (m_lastUpdate[i] > CloudRefreshTime)
				{
					var distToWorld = (worldPos - m_spatials[i].Position).Length();
					// Distance is scaled so 1500 units maps to 1, then squared: 750 units gives
					// 0.25, so fDec = 0.25*haze + 0.75*overhaze.
					var distToWorldDec = MathUtil.Saturate(distToWorld * invFadeDistance);
					distToWorldDec *= distToWorldDec;
					var fDec = haze * distToWorldDec + overhaze * (1 - distToWorldDec);

					var ovDen = fDec;
					ovDen = ovDen * 0.6f + 0.4f;
					m_lastUpdate[i] = 0;
				}
				else
				{
					m_lastUpdate[i] += runTime.FrameTime;
				}
			}
		}
	}
}
