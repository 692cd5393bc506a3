/*
 * Marks terrain around props and ship tracks by calling Terrain.LockAndColor with a circle centre,
 * a radius and an edge and inner colour, and snaps prop heights onto the terrain with
 * ClampToTerrain. The colours are built here, with the W component scaled by radius so larger
 * props and scorches get stronger edges. PropLockAndColor refreshes TerrainGeometry at the prop
 * after locking; the batch PropsLockAndColor does not.
 */
using System;
using System.Collections.Generic;

using ProjectB.Landmass;

using Vector2 = Microsoft.Xna.Framework.Vector2;
using Vector3 = Microsoft.Xna.Framework.Vector3;
using Vector4 = Microsoft.Xna.Framework.Vector4;



namespace ProjectB
{
	
	
	
	/// <summary>
	/// TerrainWorldUtility is meant to convert landmass.* to world.* forms.
	/// Or provide utility combined-use functions
	/// which work on both data forms.
	/// For example, locking terrain for prop placement and
	/// updating prop heights and other specific combined-use cases.
	/// </summary>
	public class TerrainWorldUtility
	{
		/// <summary>
		/// Edge W is 0.9 minus 0.2 per unit of radius, floored at 0.25: radius 1 gives 0.7, and
		/// radius 3.25 or more gives 0.25. The geometry update comes after the lock so the rebuilt
		/// mesh sees the new terrain state.
		/// </summary>
		public static void PropLockAndColor( Terrain terrain, TerrainGeometry terrainGeo, PropEntity propEntity )
		{
			var position = propEntity.Spatial.Position;
			var radius = propEntity.Bound.Radius;
			
			var darken = 0.9f - MathUtil.Min( 0.65f, radius * 0.2f );
			
			var edgeColour = new Vector4() {
				X = 0,
				Y = 0,
				Z = 0,
				W = darken,
			};
			
			var innerColour = new Vector4() {
				X = 0,
				Y = 0,
				Z = 0,
				W = 0.9f,
			};
			
			terrain.LockAndColor( position.X, position.Y, radius, 1, ref edgeColour, ref innerColour );
			terrainGeo.Update( terrain, position );
		}
		
		/// <summary>
		/// Delegates to PropsLockAndColor for the whole list.
		/// </summary>
		public static void LockAndColorAll(Terrain terrain, List<PropEntity> propEntities, bool colorTrack)
		{
			PropsLockAndColor(terrain, propEntities);
		}
		
		/// <summary>
		/// Steps of 0.25 are exact in binary floating point, so the loop stamps exactly five
		/// circles of radius 12 at s = 0, 0.25, 0.5, 0.75 and 1.
		/// </summary>
		public static void TrackEdgeLockAndColor(Terrain terrain, Vector3 start, Vector3 end)
		{
			var edge = new Vector4() {X=0.5f, Y=0, Z=0, W=0.8f};
			var track = new Vector4() {X=0.5f, Y=1, Z=1, W=0.9f};
			
			for (float s = 0; s <= 1.0f; s += 0.25f)
			{
				var p = Vector3.Lerp(start, end, s);
				terrain.LockAndColor(p.X, p.Y, 12, 2, ref edge, ref track);
			}
		}
		
		public static void TrackEdgeLock(Terrain terrain, Vector3 start, Vector3 end)
		{
			var edge = new Vector4() {X=0.5f, Y=0, Z=0, W=0.8f};
			// Same stamping as TrackEdgeLockAndColor, but with an all-zero inner colour.
			var track = new Vector4() {X=0f, Y=0, Z=0, W=0};
			
			for (float s = 0; s <= 1.0f; s += 0.25f)
			{
				var p = Vector3.Lerp(start, end, s);
				terrain.LockAndColor(p.X, p.Y, 12, 2, ref edge, ref track);
			}
		}
		
		public static void TrackEdgeUnlock(Terrain terrain, Vector3 start, Vector3 end)
		{
			for (float s = 0; s <= 1.0f; s += 0.25f)
			{
				var p = Vector3.Lerp(start, end, s);
				// skip; doesn't really matter if we unlock track
			}
		}
		
		/// <summary>
		/// Batch version with lighter darkening: edge W is 1 minus 0.2 per unit of radius, floored
		/// at 0.7, so radius 1 gives 0.8. It does not touch TerrainGeometry.
		/// </summary>
		public static void PropsLockAndColor(Terrain terrain, List<PropEntity> propEntities)
		{
			// i holds the cached count and j is the index.
			for (int i = propEntities.Count, j = 0; j < i; ++j)
			{
				var propEntity = propEntities[j];
				var position = propEntity.Spatial.Position;
				var radius = propEntity.Bound.Radius;
				
				var darken = 1f - MathUtil.Min(0.3f, radius * 0.2f);
				
				var edgeColour = new Vector4() {
					X = 0,
					Y = 0,
					Z = 0,
					W = darken,
				};
				
				var innerColour = new Vector4() {
					X = 0,
					Y = 0,
					Z = 0,
					W = 1.0f,
				};
				
				terrain.LockAndColor(position.X, position.Y, radius, 1, ref edgeColour, ref innerColour);
			}
		}
		
		public static void Scorch(Terrain terrain, Vector3 position, float radius)
		{
			
			// Radius 1 gives 0.6 - 0.5 * 0.55 = 0.325; radius 2 or more gives the lowest value,
			// 0.05. The inner X uses 1 - darken, so the two colours move in opposite directions.
			float darken = 0.6f - MathUtil.Min( 1.0f, radius * 0.5f ) * 0.55f;
			
			var edgeColour = new Vector4() {
				X = 1,
				Y = 0,
				Z = 0,
				W = darken,
			};
			
			var innerColour = new Vector4() {
				X = 1f-darken,
				Y = 0.9f,
				Z = 0.9f,
				W = 0.9f,
			};
			
			terrain.LockAndColor(position.X, position.Y, radius, 1, ref edgeColour, ref innerColour);
		}
		
		/// <summary>
		/// Vector3 is a struct, so the clamped local copy must be assigned back to Spatial.Position
		/// for the change to take effect.
		/// </summary>
		public static void UpdatePropHeights(PropWorld props, Terrain terrain)
		{
			var count = props.Count;
			var propEntities = props.PropEntities;
			
			for (int i = 0; i < count; i++)
			{
				var propEntity = propEntities[i];
				var pos = propEntity.Spatial.Position;
				terrain.ClampToTerrain(ref pos, ref pos);
				propEntity.Spatial.Position = pos;
			}
		}
		
		/// <summary>
		/// Only props within maxDistance of position, measured in 3D including height, are clamped.
		/// Squared values avoid a square root, and the boundary is inclusive.
		/// </summary>
		public static void UpdatePropHeights(PropWorld props, Terrain terrain, Vector3 position, float maxDistance)
		{
			var maxDistanceSqd = maxDistance*maxDistance;
			var count = props.Count;
			var propEntities = props.PropEntities;
			
			for (int i = 0; i < count; ++i)
			{
				var propEntity = propEntities[i];
				var pos = propEntity.Spatial.Position;
				
				var d = new Vector3
					{
						X = pos.X - position.X,
						Y = pos.Y - position.Y,
						Z = pos.Z - position.Z,
					};
				
				var distSqd = d.X*d.X + d.Y*d.Y + d.Z*d.Z;
				
				if (distSqd <= maxDistanceSqd)
				{
					terrain.ClampToTerrain(ref pos, ref pos);
					propEntity.Spatial.Position = pos;
				}
			}
		}
	}
}
