/*
 * Builds and updates the water surface meshes. The constructor fills one shared index buffer for a
 * 64 by 64 cell grid of 65 by 65 vertices. It creates one chunk mesh per grid cell, each with its
 * own position, normal and color buffers, plus a depth mesh that reuses the middle chunk's buffers
 * under a separate material. Each frame, UpdateAll fetches the three water shaders and sets their
 * wave constants from the water system's Beaufort value, wave direction and distance to a town
 * dock. It then hands the water system's vertex arrays to each chunk, either inline or on
 * thread-pool workers.
 */
using System;
using Microsoft.Xna.Framework;
using ProjectBFramework;
using Microsoft.Xna.Framework.Graphics;
using System.Threading;
using System.Collections.Generic;

namespace ProjectB
{
	public class WaterGeometry
	{
		/// <summary>
		/// With GRIDWIDTH at 1 the grid holds one chunk, so every index into m_chunkGrid resolves
		/// to 0.
		/// </summary>
		public const int GRIDWIDTH = 			1;
		public const int WaterMid  =			32;
		public const int WaterEdge =			30;
		
		private const int CHUNKWIDTH = 			(64);
		private const int CHUNKWIDTHH = 		(CHUNKWIDTH/2);
		private const int CHUNKVERTWIDTH = 		(CHUNKWIDTH + 1);
		/// <summary>
		/// 65 × 65 = 4225 vertices per chunk, well below the 65536 a 16-bit index can address; 64 ×
		/// 64 × 2 = 8192 triangles and 24576 indices.
		/// </summary>
		private const int CHUNKVERTCOUNT = 		(CHUNKVERTWIDTH * CHUNKVERTWIDTH); // (CHUNKWIDTH+1) * (CHUNKWIDTH+1)
		private const int CHUNKTRIANGLECOUNT = 	(CHUNKWIDTH * CHUNKWIDTH) * 2;
		private const int CHUNKINDEXCOUNT   = 		(CHUNKTRIANGLECOUNT * 3);
		
		private const int CHUNKTRIANGLELODCOUNT =	(1280 * 2);
		private const int CHUNKINDEXLODCOUNT =   	(CHUNKTRIANGLELODCOUNT * 3);
		
		/// <summary>
		/// 64 × 3 = 192, so the half width, used for the time wrap and for the depth mesh bound, is
		/// 96.
		/// </summary>
		private const float CHUNKWIDTHF = 			(CHUNKWIDTH * 3);	private const float CHUNKWIDTHFINV = 1f/CHUNKWIDTHF;
		private const float CHUNKWIDTHHF = 			(CHUNKWIDTHF / 2);
		
		private WaterChunk[] m_chunkGrid;
		private IndexBuffer m_indexBuffer;
		
		private List<MeshEntity> m_meshes;
		public MeshEntity ZMesh;
		private EventPool m_events;
		public int LastUpdateProcessUpdate;
		
		public float ShaderAnimateTimeScale;
		public float m_waterSpeedTime;
		public Camera WaterCamera;
		
		public static readonly Vector3 WaterOffset = WaterSystem.WaterOffset;
		
		public WaterGeometry(BufferFactory bufferFactory)
		{
			ShaderAnimateTimeScale = 1;
			
			{
				// create index buffer
				IndexBuffer indexBuffer = bufferFactory.CreateIndexBuffer(CHUNKINDEXCOUNT);
				ushort[] index = new ushort[CHUNKINDEXCOUNT];

				int indexPos = 0;
				int i,j;
				for(i=0;i<CHUNKWIDTH;++i)
				for(j=0;j<CHUNKWIDTH;++j)
				{
					// Cell row i uses vertex rows i and i+1, each vertex row starting at
					// CHUNKVERTWIDTH × row; x and y are the left and right columns of the cell.
					int x = j;
					int y = j+1;
					int zPos = CHUNKVERTWIDTH*i;
					int zPosSkip = CHUNKVERTWIDTH * (i+1);
					
					ushort pos0 = (ushort)(x+zPosSkip);
					ushort pos1 = (ushort)(y+zPosSkip);
					ushort pos2 = (ushort)(x+zPos);
					ushort pos3 = (ushort)(y+zPos);

					// The two triangles of a cell share the diagonal from pos0 to pos3. For cell
					// (0,0), pos0=65, pos1=66, pos2=0 and pos3=1, giving triangles (1,0,65) and
					// (65,66,1).
					index[indexPos] = pos3; indexPos++;
					index[indexPos] = pos2; indexPos++;
					index[indexPos] = pos0; indexPos++;
					
					index[indexPos] = pos0; indexPos++;
					index[indexPos] = pos1; indexPos++;
					index[indexPos] = pos3; indexPos++;
				}
				indexBuffer.SetData(index);
				m_indexBuffer = indexBuffer;
			}
			
			m_meshes = new List<MeshEntity>();
			m_chunkGrid = new WaterChunk[GRIDWIDTH*GRIDWIDTH];
			
			{	
				// Create terrain chunk grid meshes
				int i,j;
				for(i=0;i<GRIDWIDTH;++i)
				for(j=0;j<GRIDWIDTH;++j)
				{
					 Vector3 offset = Vector3.Zero;
					 Mesh mesh = new Mesh(WaterMaterial);

					// create buffers, then swap
					mesh.PositionBuffer = bufferFactory.CreatePositionBuffer(CHUNKVERTCOUNT);
					mesh.NormalBuffer = bufferFactory.CreateNormalBuffer(CHUNKVERTCOUNT);
					mesh.ColorBuffer = bufferFactory.CreateColorBuffer(CHUNKVERTCOUNT);

					// All chunks share one index buffer because every chunk has the same vertex
					// layout.
					mesh.IndexBuffer = m_indexBuffer;

					mesh.FinalizeBinding();
					mesh.PrimitiveCount = CHUNKTRIANGLECOUNT;
					WaterChunk waterChunk = new WaterChunk(mesh,offset);
					// The sum i+j is the same index GetChunk reads with; here it is 0 for the only
					// chunk.
					m_chunkGrid[i+j] = waterChunk;
					m_meshes.Add(waterChunk.MeshEntity);

					waterChunk.MeshEntity.ForceAlpha = true;
				}
			}

			
			{	
				// With one chunk, Length/2 is 0. The depth mesh therefore draws the surface
				// chunk's own buffers with the mat_waterz material and sees every vertex update
				// made to that chunk.
				Mesh terrainMesh = m_chunkGrid[m_chunkGrid.Length/2].MeshEntity.Mesh;
				Mesh mesh = new Mesh(WaterZMaterial);
				// grab buffer from standard mesh - quicker
				mesh.PositionBuffer = terrainMesh.PositionBuffer;
				mesh.NormalBuffer = terrainMesh.NormalBuffer;
				mesh.ColorBuffer = terrainMesh.ColorBuffer;
				mesh.IndexBuffer = terrainMesh.IndexBuffer;
				mesh.FinalizeBinding();
				mesh.PrimitiveCount = CHUNKTRIANGLECOUNT;
				ZMesh = new MeshEntity(mesh);
			}
	
			m_waterSpeedTime = 0;
			m_events = new EventPool();
			WaterCamera = new Camera();
			LastUpdateProcessUpdate = 0;
		}
		
		public void ReadjustPositions(Vector3 offset)
		{
			// The depth mesh and every chunk mesh get the same position, since all chunks are
			// built with a zero offset.
			ZMesh.Spatial.Position = offset;
			
			int meshCount = Meshes.Count;
			for(int k = 0; k < meshCount; k ++)
				Meshes[k].Spatial.Position = offset;
		}
		
		private WaterChunk GetChunk(int i,int j)
		{
			return m_chunkGrid[i+j];
		}
		
		public List<MeshEntity> Meshes
		{
			get { return m_meshes; }
		}

		//////////////////////////
		// Update Terrain
		//////////////////////////
		private static Handle<Material> WaterMaterial = new Handle<Material>("mat_water");
		private static Handle<Material> WaterZMaterial = new Handle<Material>("mat_waterz");
		
		private static Handle<string> WaterSpeedTimeShaderConst =  new Handle<string>("WaterSpeedTime");
		private static Handle<string> WaterIntensityShaderConst =  new Handle<string>("WaterIntensity");
		private static Handle<string> TimeScaleRipShaderConst =  new Handle<string>("TimeScaleRip");
		private static Handle<string> WaveDirConst =  new Handle<string>("WaveDir");
		
		private static Handle<Effect> WaterFX = new Handle<Effect>("fx_water");
		private static Handle<Effect> WaterGBufferFX = new Handle<Effect>("fx_gbuffer_water");
		private static Handle<Effect> WaterZFX = new Handle<Effect>("fx_z_water");
		
		private static Handle<Effect>[] WaterEffects = new Handle<Effect>[] { WaterFX, WaterGBufferFX, WaterZFX };
		private static Shader[] WaterShaders = new Shader[WaterEffects.Length];
		
		public void UpdateAll(RunTime runTime, AssetDB db, ProjectB.World world, WaterSystem water, bool activateThreading)
		{
			// Shader handles are looked up again on every call into the static array, which is
			// shared by all WaterGeometry instances.
			for (int i = 0; i < WaterShaders.Length; i++)
				WaterShaders[i] = db.Get(WaterEffects[i]);

			// Update Shader
			UpdateShader(runTime, world, water, WaterShaders);
			
			// Update datas
			Update(water, 0,CHUNKVERTWIDTH, 0,CHUNKVERTWIDTH , activateThreading);
			// WaterCamera copies the water system's camera position and orientation after the
			// vertex data has been handed to the chunks.
			WaterCamera.Position = water.WaterCamera.Position;
			WaterCamera.LookAt(water.WaterCamera.Position + water.WaterCamera.Direction,water.WaterCamera.Up);

			// The depth mesh bound follows the world camera with radius 96, so it is centred on
			// the viewer rather than on the chunk.
			ZMesh.Bound.Center = world.WorldCamera.Position;
			ZMesh.Bound.Radius = CHUNKWIDTHHF;
		}

		private void UpdateShader(RunTime runTime, ProjectB.World world, WaterSystem water, Shader[] shaders)
		{
			// ShaderAnimateTimeScale starts at 1, so water time advances at a quarter rate by
			// default.
			float timeScale = ShaderAnimateTimeScale * 0.25f;

			// Adjust the beaufort for location
			float beaufortAdj = 1f;
			Town town = world.CurrentSector.Town;
			// beaufortAdj stays 1 outside towns or when no dock is found. Near a dock it takes
			// (dist × 0.01) squared, clamps it to 1, then maps it onto 0.5 to 1. A dock 50 units
			// away gives 0.5² = 0.25, so 0.625; a dock 100 units or more away gives 1.
			if (town.TownSize > 0)
			{
				WorldLocation dockLoc = town.Location;
				Building b = town.GetBuilding(world.WorldOffset.PositionInSection, BuildingTypes.Dock);
				if (b != null)
				{
					dockLoc.PositionInSection = town.GetBuilding(world.WorldOffset.PositionInSection, BuildingTypes.Dock).Spatial.Position;
					float dist = world.WorldOffset.RelativePositionWrap(dockLoc).Length();
					dist *= 0.01f;
					beaufortAdj = MathUtil.Saturate(dist * dist) * 0.5f + 0.5f;
				}
			}
			float beaufort = water.LastBeaufort * beaufortAdj;
			// The clamp keeps the speed factor between 4 and 8 whatever LastBeaufort is, including
			// 0 or values above 8.
			beaufort = MathUtil.Clamp(beaufort, 4f, 8f); 
			
			//////////////////////////////////
			// Update Shader
			float waterSpeedTime = m_waterSpeedTime + (runTime.FrameTime * beaufort * timeScale);
			// Time grows by frame time × beaufort × timeScale and wraps at 96. At 1/60 s, beaufort
			// 8 and timeScale 0.25, each frame adds about 0.033.
			if (waterSpeedTime >= CHUNKWIDTHHF)
			{
				waterSpeedTime %= CHUNKWIDTHHF;
			}
			m_waterSpeedTime = waterSpeedTime;

			Vector2 waveDir = new Vector2(water.AdjWaveDir.X, water.AdjWaveDir.Y);
			MathUtil.Normalize(ref waveDir);

			// Intensity maps 4 to 8 onto 0 to 1 and is then scaled by beaufortAdj again. A clamped
			// beaufort of 6 near a dock 50 units away gives 0.5 × 0.625 = 0.3125.
			beaufort = MathUtil.Saturate((beaufort - 4f) / 4f);
			for (int i = 0; i < shaders.Length; ++i)
			{
				shaders[i].SetValue(WaterIntensityShaderConst, beaufort * beaufortAdj);
				shaders[i].SetValue(TimeScaleRipShaderConst, ShaderAnimateTimeScale);
				shaders[i].SetValue(WaterSpeedTimeShaderConst, waterSpeedTime);
				shaders[i].SetValue(WaveDirConst, waveDir);
			}
		}

		//////////////////////////////////////////////////
		public void Update(WaterSystem water,int minI,int maxI,int minJ,int maxJ, bool activateThreading)
		{
			// Converts the vertex range to chunk indices. For 0 to 65, i1 = 65/64 = 1, clamped to
			// GRIDWIDTH-1 = 0, so only chunk (0,0) is visited, with bounds 0 to 65.
			int distI = (maxI-minI);
			int i0 = minI / CHUNKWIDTH;
			int i1 = (distI / CHUNKWIDTH) + i0; i1=MathUtil.Min(i1,GRIDWIDTH-1);
			int distJ = (maxJ-minJ);
			int j0 = minJ / CHUNKWIDTH;
			int j1 = (distJ / CHUNKWIDTH) + j0; j1=MathUtil.Min(j1,GRIDWIDTH-1);

			for (int j = j0; j <= j1; ++j)
			for (int i = i0; i <= i1; ++i)
			{
				WaterChunk waterChunk = GetChunk(i,j);
					
				// set bounds to update
				int minI2 = (i*CHUNKWIDTH);
				int minJ2 = (j*CHUNKWIDTH);
				int maxI2 = minI2 + CHUNKVERTWIDTH;
				int maxJ2 = minJ2 + CHUNKVERTWIDTH;

				waterChunk.SetUpdateBounds(minI2,minJ2,maxI2,maxJ2,CHUNKVERTWIDTH);  

				// transfer some params
				waterChunk.HeightIntensity = ((water.LastBeaufort) + 0.01f) * 0.99f;
				waterChunk.WindDir = water.WindDirection;
				waterChunk.MeshEntity.Bound.Center = water.LastOffset;
				waterChunk.MeshEntity.Bound.Radius = 136.31999f;

				// The chunk keeps references to the water system's arrays rather than copies, and
				// the Set methods assign those arrays straight to the mesh.
				waterChunk.VertPosData = water.VertPositions;
				waterChunk.HeightAdjustData = water.HeightAdjust;
				waterChunk.NormalData = water.Normals;
				waterChunk.HeightDeltaData = water.HeightDeltas;
				waterChunk.ColorData = water.Colors;
				
				if(activateThreading)
				{
					// Each chunk receives three events from m_events before its three workers are
					// queued, so each worker finds an event in its field to signal when it
					// finishes.
					m_events.NextEventWait(ref waterChunk.PositionUpdateEvent);
					m_events.NextEventWait(ref waterChunk.NormalUpdateEvent);
					m_events.NextEventWait(ref waterChunk.ColorUpdateEvent);
					System.Threading.ThreadPool.QueueUserWorkItem(waterChunk.SetMeshPositions);
					System.Threading.ThreadPool.QueueUserWorkItem(waterChunk.SetMeshNormals);
					System.Threading.ThreadPool.QueueUserWorkItem(waterChunk.SetMeshColors);
									 
				}else
				{
					// Without threading the event fields are null, so the Set methods only assign
					// the data.
					waterChunk.SetMeshPositions(null);
					waterChunk.SetMeshNormals(null);
					waterChunk.SetMeshColors(null);
				}
				waterChunk.MeshEntity.Visible = true;
			}
			
			// Waiting happens once, after every chunk's workers have been queued, so all chunks
			// can update together before Update returns.
			m_events.Wait();
		}
		

		
		// Water chunk object
		private class WaterChunk
		{
			private MeshEntity m_meshEnt;
			private Vector3		m_offset;
			
			private int m_minI;
			private int m_minJ;
			private int m_maxI;
			private int m_maxJ;
			private int m_arrayWidth;
			/// <summary>
			/// Update hands each event in, and the method that signals it clears it, so these
			/// fields are null between updates.
			/// </summary>
			public ManualResetEvent PositionUpdateEvent;
			public ManualResetEvent NormalUpdateEvent;
			public ManualResetEvent ColorUpdateEvent;



			public float		HeightIntensity;
			public Vector3      WindDir;

			public Vector3[]	VertPosData;
			public float[]		HeightAdjustData;
			public Vector3[]	NormalData;
			public Color[]		ColorData;
			public float[]		HeightDeltaData;
			
			private Vector3[] PositionTemp = new Vector3[CHUNKVERTCOUNT];
			private Vector3[] NormalTemp = new Vector3[CHUNKVERTCOUNT];
			private Color[] ColorTemp = new Color[CHUNKVERTCOUNT];

			public WaterChunk(Mesh mesh, Vector3 offset)
			{
				m_meshEnt = new MeshEntity(mesh);
				m_meshEnt.Spatial.Position = offset;
				m_offset = offset;
				PositionUpdateEvent = null;
				NormalUpdateEvent = null;
				ColorUpdateEvent = null;
				VertPosData = null;
				HeightAdjustData = null;
				NormalData = null;
				ColorData = null;
			}

			public void SetUpdateBounds(int minI, int minJ,int maxI, int maxJ, int arrayWidth)
			{
				m_minI = minI;
				m_minJ = minJ;
				m_maxI = maxI;
				m_maxJ = maxJ;
				m_arrayWidth = arrayWidth;
			}
			
			public MeshEntity MeshEntity
			{
				get { return m_meshEnt; }
			}
			
			/// <summary>
			/// The event is moved to a local and the field cleared before Set, so once the waiter
			/// wakes the chunk holds no stale event for the next NextEventWait. The obj argument is
			/// thread-pool state and is not read.
			/// </summary>
			public void SetMeshPositions(Object obj)
			{
				m_meshEnt.Mesh.Positions = VertPosData;
				if(PositionUpdateEvent!=null)
				{
					ManualResetEvent positionEvent = PositionUpdateEvent;
					PositionUpdateEvent = null;
					positionEvent.Set();
				}
			}
			public void SetMeshNormals(Object obj)
			{
				m_meshEnt.Mesh.Normals = NormalData;
				if(NormalUpdateEvent!=null)
				{
					ManualResetEvent normalEvent = NormalUpdateEvent;
					NormalUpdateEvent = null;
					normalEvent.Set();
				}
			}
			public void SetMeshColors(Object obj)
			{
				m_meshEnt.Mesh.Colors = ColorData;
				if(ColorUpdateEvent!=null)
				{
					ManualResetEvent colorEvent = ColorUpdateEvent;
					ColorUpdateEvent = null;
					colorEvent.Set();
				}
			}
		}
	}
}
