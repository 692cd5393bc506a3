using System;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace ProjectB
{
	public class WaterSystem
	{
		public const int GRIDWIDTH = 1;
		/// <summary>
		/// The grid is 64 cells (65 vertices) per side at WATERSCALE units per cell, so it spans 64
		/// * 3 = 192 units from -96 to +96 around its centre. WATERVERTCOUNT is 65 * 65 = 4225, and
		/// each inverse constant here is the reciprocal of its partner (1/3, 1/96, 1/150).
		/// </summary>
		public const int WATERCHUNKWIDTH = 64;
		public const int WATERPATCHWIDTH = 16;
		public const float WATERSCALE = 3.0f;
		public const int WATERVWIDTH = 65;
		public const int WATERVERTCOUNT = 4225;
		public const float WATERSCALEINV = 0.33333334f;
		public const float WATERCHUNKWIDTHF = 192.0f;
		public const float WATERWIDTHF = 192.0f;
		public const float WATERHWIDTHF = 96.0f;
		public const float WATERSTART = -96.0f;
		public const float WATEREND = 96.0f;
		public const int WATERPATCHVERTS = 256;
		public const int WATEREDGESTART = 2;
		private const int WATERQUERYVWIDTH = 65;
		private const int WATERQUERYVERTCOUNT = 4225;
		public const float WATERQUERYSCALE = 3.0f;
		/// <summary>
		/// FarDist is the horizontal distance at which FarDistInterp reaches 1. HarborDist is the
		/// distance from the dock beyond which the harbor factor no longer shrinks waves.
		/// </summary>
		private const float FarDist = 96.0f;
		private const float FarDistInv = 0.010416667f;
		private const float HarborDist = 150.0f;
		private const float HarborDistInv = 0.006666667f;

		/// <summary>
		/// Moves the patch origin half a grid back on X and Y, so patch cell 0 sits 96 units before
		/// the snapped centre stored in LastOffset.
		/// </summary>
		public static readonly Vector3 WaterOffset = new Vector3(-WATERHWIDTHF, -WATERHWIDTHF, 0.0f);
		public static readonly Vector3 WaterSpatialScale = new Vector3(WATERSCALE, WATERSCALE, 1.0f);
		public static readonly Vector3 WaterSpatialScaleInv = new Vector3(WATERSCALEINV, WATERSCALEINV, 1.0f);

		public static Vector3 DefaultNormal = Vector3.UnitZ;
		public static Color DefaultColor = new Color(0.75f, 1.0f, 0.0f, 1.0f);
		/// <summary>
		/// Offsets of each vertex from the grid centre, in row-major order. The constructor fills
		/// them and GenerateVertPositions adds them to midPos; because the array is static, every
		/// instance shares it.
		/// </summary>
		private static Vector2[] m_squarePos = new Vector2[((WATERCHUNKWIDTH + 1) * (WATERCHUNKWIDTH + 1))];
		private static Vector3[] m_vertDir = new Vector3[WATERVWIDTH];
		private static Vector3[] m_vertBottom = new Vector3[WATERVWIDTH];
		/// <summary>
		/// Per-vertex arrays indexed i + j * 65 and shared by the range methods. Entries outside
		/// the range a call covers keep their last values.
		/// </summary>
		private Vector3[] m_vertPositions = new Vector3[WATERVERTCOUNT];
		private Vector3[] m_normals = new Vector3[WATERVERTCOUNT];
		private Color[] m_colors = new Color[WATERVERTCOUNT];
		/// <summary>
		/// Per-vertex harbor factor in 0.1..1, smaller near the dock. GetHeight, SetFarDefaults and
		/// CalculateColors scale wave height and foam by it.
		/// </summary>
		private float[] m_harborIntensitiesInv = new float[WATERVERTCOUNT];
		private float[] m_terrainHeights = new float[WATERVERTCOUNT];
		/// <summary>
		/// Written by GetHeight and used as the base foam amount in CalculateColors; HeightDeltas
		/// exposes the same array.
		/// </summary>
		private float[] m_turbulence = new float[WATERVERTCOUNT];
		/// <summary>
		/// Largest wave sample per vertex from GetHeight, which CalculateColors writes into the
		/// alpha channel.
		/// </summary>
		private float[] m_peaks = new float[WATERVERTCOUNT];
		private float[] m_noise = new float[WATERVERTCOUNT];
		/// <summary>
		/// HeightPatchStart is (64 - 16) / 2 = 24, so the 16-cell simulated patch covers cells 24
		/// to 39 in the middle of each 65-wide row.
		/// </summary>
		public static int HeightPatchStart = (WATERCHUNKWIDTH - WATERPATCHWIDTH) / 2;
		public static int HeightPatchEnd = HeightPatchStart + WATERPATCHWIDTH;
		public static float FarUpdateDistance = WATERWIDTHF;
		public static float MidUpdateDistance = 40.0f;
		/// <summary>
		/// One-element scratch arrays that let GetSmoothHeight feed a single point through
		/// GetHeight. Every call reuses them, so one call must finish before the next starts.
		/// </summary>
		private VertToUpdate[] m_singleVertInfo = new VertToUpdate[1];
		private float[] m_singleTerrainHeight = new float[1];
		private float[] m_singleHarborIntensityInv = new float[1];
		private Vector3[] m_singlePos = new Vector3[1];
		private float[] m_singleTurbulence = new float[1];
		private float[] m_singlePeak = new float[1];
		/// <summary>
		/// Height and foam patches and their velocities, each 65 by 65 and indexed x + y * 65 in
		/// cells relative to FullWaterOffset. Update scrolls all four together.
		/// </summary>
		private float[] m_heightPatch;
		private float[] m_heightPatchVelocity;
		private float[] m_foamPatch;
		private float[] m_foamPatchVelocity;
		/// <summary>
		/// Snapped centre from the previous Update, used to count how many whole cells the centre
		/// has moved.
		/// </summary>
		private WorldLocation m_lastLocation;
		private Vector3 m_lastOffset;

		/// <summary>
		/// Scratch storage for the eight frustum corners. It is static, so GenerateVertPositions
		/// shares it across instances.
		/// </summary>
		private static Vector3[] BoundingPoints = new Vector3[8];

		public Camera WaterCamera;
		/// <summary>
		/// Edge points of the view footprint and normals pointing toward the side GenerateVertInfo
		/// keeps; only the left and right pairs are tested there.
		/// </summary>
		private Vector3 m_leftNorm, m_leftPos;
		private Vector3 m_rightNorm, m_rightPos;
		private Vector3 m_botNorm, m_botPos;
		private Vector3 m_midPos;

		/// <summary>
		/// Setting LastOffset also recomputes FullWaterOffset, the world position of patch cell 0
		/// that every world-to-cell mapping subtracts.
		/// </summary>
		public Vector3 LastOffset { get { return m_lastOffset; } set { m_lastOffset = value; FullWaterOffset = m_lastOffset + WaterOffset; } }
		private Vector3 FullWaterOffset {  get; set; }
		private Vector3 WorldWaterOffset {  get; set; }

		public float LastBeaufort;
		public float LastIntensityPercent;
		private WaterProcessor m_processor;
		private WaterGlobalInfo m_globalInfo;
		public int LastVertUpdateCount;
		public int LastUpdateProcessTime;


		private WaterLocalInfo m_localInfo;

		/// <summary>
		/// Set to the normalised wind on each Update; CalculateVertUpdateNormals tilts normals by
		/// their dot product with it.
		/// </summary>
		public Vector3 AdjWaveDir;
		public Vector3 WindDirection;
		TextureSampler m_waveSampler;

		public WaterSystem(GameManager game)
		{
			m_vertPositions = new Vector3[WATERVERTCOUNT];
			m_squarePos = new Vector2[WATERVERTCOUNT];
			float vy = WATERSTART;

			// Row j, column i holds (-96 + 3i, -96 + 3j). For example, index 0 is (-96, -96),
			// index 64 is (96, -96) and index 65 is (-96, -93).
			for (int j = 0; j < WATERVWIDTH; j++) {
				float vx = WATERSTART;
				for (int i = 0; i < WATERVWIDTH; i++) {
					m_squarePos[i + j * WATERVWIDTH] = new Vector2(vx, vy);
					vx += WATERSCALE;
				}
				vy += WATERSCALE;
			}


			float vertPosY = WATERSTART;
			for (int x = 0; x < WATERVWIDTH; x++) {
				float vertPosX = WATERSTART;
				for (int z = 0; z < WATERVWIDTH; z++) {
					// Each noise sample is scaled by 0.1 and raised by 0.9, so a sample of 0
					// stores 0.9 and a sample of 1 stores 1.0; the outer loop variable is the row.
					float noiseValue = MathUtil.PerlinTile(vertPosX, vertPosY, 0.1f);

					m_noise[z + x * WATERVWIDTH] = noiseValue * 0.1f + 0.9f;
					vertPosX += WATERSCALE;
				}
				vertPosY += WATERSCALE;
			}
			m_foamPatch = new float[(WATERCHUNKWIDTH + 1) * (WATERCHUNKWIDTH + 1)];
			m_foamPatchVelocity = new float[(WATERCHUNKWIDTH + 1) * (WATERCHUNKWIDTH + 1)];
			m_heightPatch = new float[(WATERCHUNKWIDTH + 1) * (WATERCHUNKWIDTH + 1)];
			m_heightPatchVelocity = new float[(WATERCHUNKWIDTH + 1) * (WATERCHUNKWIDTH + 1)];
			// Until the first Update sets LastOffset, patch cell 0 sits at (-96, -96).
			FullWaterOffset = WaterOffset;
			m_lastOffset = Vector3.Zero;
			m_lastLocation = new WorldLocation();
			m_processor = new WaterProcessor();
			LastVertUpdateCount = 0;
			LastUpdateProcessTime = 0;
			AdjWaveDir = Vector3.Zero;
			WindDirection = Vector3.Zero;
			m_waveSampler = new TextureSampler(game.AssetDB, new Handle<Texture2D>("tb_wave_procedural"));
			WaterCamera = new Camera();
		}

		/// <summary>
		/// Reflects the local info Update last computed, not the separate info that GetSmoothHeight
		/// builds for its own location.
		/// </summary>
		public float LargeWaveHeight { get { return m_localInfo.largeWaveHeight; } }

		/// <summary>
		/// These return the live arrays, not copies, so callers see and can change the shared
		/// state.
		/// </summary>
		public Vector3[] VertPositions { get { return m_vertPositions; } }
		public float[] HeightAdjust { get { return m_heightPatch; } }
		public float[] HeightDeltas { get { return m_turbulence; } }

		public Vector3[] Normals { get { return m_normals; } }
		public Color[] Colors { get { return m_colors; } }

		public void Update(RunTime runTime, World world, int gameTick, SectionType type, WorldLocation center, bool updateAll, bool activateThreading)
		{
			// The normalised wind feeds AdjWaveDir below, and the Beaufort and wind-percent values
			// are kept for callers.
			WindDirection = world.EnvironmentSystem.Wind;
			MathUtil.Normalize(ref WindDirection);
			LastBeaufort = world.EnvironmentSystem.BeaufortScale;
			LastIntensityPercent = world.EnvironmentSystem.WindSpeedPercent;

			// WaterCamera mirrors the world camera's position and facing, so the frustum used to
			// place the grid matches the view. GenerateVertPositions also resets every vertex Z to
			// 0, so heights must be computed again after this call.
			Vector3 camPos = world.WorldCamera.Position;
			WaterCamera.Position = camPos;
			WaterCamera.LookAt(camPos + world.WorldCamera.Direction, world.WorldCamera.Up);
			GenerateVertPositions(m_vertPositions, WaterCamera, out m_leftNorm, out m_leftPos, out m_rightNorm, out m_rightPos, out m_botNorm, out m_botPos, out m_midPos);

			AdjWaveDir = WindDirection;

			LastVertUpdateCount = 0;

			// Each scroll phase is the fractional part of weather time divided by a period. With
			// fTime = 75, 75 / 30 = 2.5 gives a quick phase of 0.5, 75 / 160 gives 0.46875, and 75
			// / 20 gives a shore phase of 0.75.
			float fTime = (float)runTime.SyncWeatherTime;
			m_globalInfo.m_weatherTime = fTime;
			float wt = fTime / 30.0f;
			wt -= (int)wt;
			m_globalInfo.m_interpWindQuick = wt;
			wt = fTime / 160.0f;
			wt -= (int)wt;
			m_globalInfo.m_interpWind = wt;
			wt = fTime / 20.0f;
			wt -= (int)wt;
			m_globalInfo.m_interpShore = wt;
			// Scale factors for the texture lookups in GetHeight; texRescale divides world
			// positions by the section width.
			m_globalInfo.m_quickWaveTexScale = 1.0f / 0.2f;
			m_globalInfo.m_largeWaveTexScale = 3.0f;
			m_globalInfo.m_islandWaveTexScale = 1.0f / 8.0f;
			float rescale = WorldLocation.SectionWidthInv;
			m_globalInfo.m_texRescale = 1.0f * rescale;

			CalculateLocalInfo(ref m_localInfo, world, ref center);

			// The centre is snapped to the 3-unit grid and compared with last frame's snapped
			// centre. sI and sJ count the whole cells moved, with the opposite sign: with off.X =
			// -6 the loop runs at 4.5 and 1.5, giving sI = 2, and with off.X = +3 it gives sI =
			// -1.
			int sI = 0, sJ = 0;
			Vector3 snappedPos = center.PositionInSection;
			snappedPos.X = MathUtil.Snap(snappedPos.X, WATERSCALE, WATERSCALEINV);
			snappedPos.Y = MathUtil.Snap(snappedPos.Y, WATERSCALE, WATERSCALEINV);
			snappedPos.Z = 0.0f;
				WorldLocation wl = center;
				wl.PositionInSection = snappedPos;
				Vector3 off = m_lastLocation.RelativePositionWrap(wl);
				
				// A tolerance of half a cell, so offsets under 1.5 units count as no move and an
				// offset of 3 counts as exactly one cell.
				float epsilon = 1.5f;
				if (off.X < -epsilon) {
					for (float vx = -off.X - epsilon; vx > 0.0f; vx -= WATERSCALE) {
						sI++;
					}
				} else if (off.X > epsilon) {
					for (float vx = off.X - epsilon; vx > 0.0f; vx -= WATERSCALE) {
						sI += -1;
					}
				}
				if (off.Y < -epsilon) {
					for (float vy = -off.Y - epsilon; vy > 0.0f; vy -= WATERSCALE) {
						sJ++;
					}
				} else if (off.Y > epsilon) {
					for (float vy = off.Y - epsilon; vy > 0.0f; vy -= WATERSCALE) {
						sJ += -1;
					}
				}
			// Storing the new snapped centre moves FullWaterOffset, so the scrolled patch data
			// stays on the same world positions.
			LastOffset = snappedPos;
			m_lastLocation = wl;
			int dMinI = 0, dMinJ = 0;
			int dMaxI = WATERCHUNKWIDTH, dMaxJ = WATERCHUNKWIDTH;
			// Scrolls each patch so that new[row][col] = old[row - sJ][col - sI]. When a shift is
			// positive, the walk starts at the high end and steps down (vi or vj = -1), so each
			// source cell is read before it is overwritten. The rows and columns copied number 64
			// minus twice the size of the shift; with sJ = 1, rows 63 down to 2 are filled from
			// rows 62 down to 1. Cells the copy doesn't reach keep their previous values.
			if (sI != 0 || sJ != 0) {
				int rj = dMinJ + sJ;
				rj = MathUtil.Clamp(rj, 0, WATERCHUNKWIDTH);
				int rh = dMaxJ - dMinJ + sJ * 2;
				int vj = 1;
				if (sJ > 0) {
					rh = dMaxJ - dMinJ - sJ * 2;
					rj = dMaxJ - sJ;
					rj = MathUtil.Clamp(rj, 0, WATERCHUNKWIDTH);
					vj = -1;
				}
				int ri = dMinI + sI;
				ri = MathUtil.Clamp(ri, 0, WATERCHUNKWIDTH);
				int lh = dMaxI - dMinI + sI * 2;
				int vi = 1;
				if (sI > 0) {
					lh = dMaxI - dMinI - sI * 2;
					ri = dMaxI - sI;
					ri = MathUtil.Clamp(ri, 0, WATERCHUNKWIDTH);
					vi = -1;
				}
				int cj = rj;
				// The same copy is repeated for foam velocity, foam, height and height velocity;
				// all four must use the same shifts to stay aligned.
				for (int a = 0; a < rh; a++) {
					int ti = ri;
					int patchPos = cj * (WATERCHUNKWIDTH + 1);
					int oldPatchPos = (cj - sJ) * (WATERCHUNKWIDTH + 1);
					for (int b = 0; b < lh; b++) {
						int oldI = ti - sI + oldPatchPos;
						int newI = ti + patchPos;
						m_foamPatchVelocity[newI] = m_foamPatchVelocity[oldI];
						ti += vi;
					}
					cj += vj;
				}
				cj = rj;
				for (int a = 0; a < rh; a++) {
					int ti = ri;
					int patchPos = cj * (WATERCHUNKWIDTH + 1);
					int oldPatchPos = (cj - sJ) * (WATERCHUNKWIDTH + 1);
					for (int b = 0; b < lh; b++) {
						int oldI = ti - sI + oldPatchPos;
						int newI = ti + patchPos;
						m_foamPatch[newI] = m_foamPatch[oldI];
						ti += vi;
					}
					cj += vj;
				}
				cj = rj;
				for (int a = 0; a < rh; a++) {
					int ti = ri;
					int patchPos = cj * (WATERCHUNKWIDTH + 1);
					int oldPatchPos = (cj - sJ) * (WATERCHUNKWIDTH + 1);
					for (int b = 0; b < lh; b++) {
						int oldI = ti - sI + oldPatchPos;
						int newI = ti + patchPos;
						m_heightPatch[newI] = m_heightPatch[oldI];
						ti += vi;
					}
					cj += vj;
				}
				cj = rj;
				for (int a = 0; a < rh; a++) {
					int ti = ri;
					int patchPos = cj * (WATERCHUNKWIDTH + 1);
					int oldPatchPos = (cj - sJ) * (WATERCHUNKWIDTH + 1);
					for (int b = 0; b < lh; b++) {
						int oldI = ti - sI + oldPatchPos;
						int newI = ti + patchPos;
						m_heightPatchVelocity[newI] = m_heightPatchVelocity[oldI];
						ti += vi;
					}
					cj += vj;
				}
			}
			// The processor receives the full 0..64 range on each axis, since dMin and dMax are
			// not narrowed above.
			m_processor.Update(this, runTime, world, type, center, activateThreading, dMinI, dMaxI, dMinJ, dMaxJ);
		}

		private static void CalculateLocalInfo(ref WaterLocalInfo wli, World world, ref WorldLocation center)
		{
			// Builds per-location wave settings from the section type, the wind and any dock.
			Vector3 sectionCenterOffset = center.SectionPosInSectionUnits;

			SectionType sectionType = world.Map.GetSectionType(center.SectionIdxI, center.SectionIdxJ);
			wli.isIsland = WorldMap.IsIsland(sectionType);
			wli.closestIslandPos = Vector2.Zero;
			Vector3 globalOffset = center.SectionPosInSectionUnits * WorldLocation.SectionWidth;
			wli.globalOffset = new Vector2(globalOffset.X, globalOffset.Y);

			Vector2 harborPos = Vector2.Zero;
			// Only island sections look for a dock. Without one, harborPos stays at zero and the
			// harbor factor is measured from that point.
			if (wli.isIsland) {
				Building theDock = world.CurrentSector.Town.GetBuilding(center.PositionInSection, BuildingTypes.Dock);
				if (theDock != null) {
					Vector3 dockPos = theDock.Prop.Spatial.Position;
					harborPos = new Vector2(dockPos.X, dockPos.Y);
				}
			}
			wli.harborPos = harborPos;

			wli.windWaveScaleOffset = new Vector2(sectionCenterOffset.X, sectionCenterOffset.Y);

			Vector3 waveDir = world.EnvironmentSystem.Wind;
			Vector2 waveDirRaw = new Vector2(waveDir.X, waveDir.Y);
			Vector2 waveDirNorm = waveDirRaw;
			MathUtil.Normalize(ref waveDirNorm);
			wli.windDir = waveDirNorm;
			// windDirSide is windDir rotated 90 degrees counter-clockwise, giving the across-wind
			// texture axis used in GetHeight.
			wli.windDirSide = new Vector2(-waveDirNorm.Y, waveDirNorm.X);

			// Example with Beaufort 4 and wind percent 0.5: small = 4 * 1.5 * 0.3 + 1 = 2.8, large
			// = 4 * 0.25 * 1.5 * 0.75 + 0.5 = 1.625, outer = 1.8, outerFoam = 0.2 and
			// largeWavePercent = 0.25.
			float windSpeedPercent = world.EnvironmentSystem.WindSpeedPercent;
			float beaufortScale = world.EnvironmentSystem.BeaufortScale;
			float smallWaveHeight = beaufortScale * (1.0f + windSpeedPercent) * (0.2f + windSpeedPercent * 0.2f) + 1.0f;
			float largeWaveHeight = beaufortScale * windSpeedPercent * windSpeedPercent * (1.0f + windSpeedPercent) * 0.75f + 0.5f;
			float outerWaveHeight = beaufortScale * 0.2f + 1.0f;
			wli.smallWaveHeight = smallWaveHeight;
			wli.largeWaveHeight = largeWaveHeight;
			wli.outerWaveHeight = outerWaveHeight;
			wli.outerFoam = windSpeedPercent * 0.4f;
			wli.islandWaveHeight = outerWaveHeight;

			float largeWavePercent = windSpeedPercent * windSpeedPercent;
			wli.largeWavePercent = largeWavePercent;
		}

		private static void GenerateVertPositions(Vector3[] positions, Camera cam, out Vector3 leftNorm, out Vector3 leftPos, out Vector3 rightNorm, out Vector3 rightPos, out Vector3 botNorm, out Vector3 botPos, out Vector3 midPos)
		{
			// In an XNA frustum, corners 4 to 7 are the far-plane corners. Each of the two upper
			// directions is averaged with the opposite lower corner, and the two lower corner rays
			// are cut at the ground plane z = 0 to find where the view meets the water.
			cam.BoundingFrustum.GetCorners(BoundingPoints);
			Vector3 camPos = cam.Position;
			Vector3 topRightDir = BoundingPoints[4] - camPos;
			Vector3 topLeftDir = BoundingPoints[5] - camPos;
			Vector3 botRightDir = BoundingPoints[6] - camPos;
			Vector3 botLeftDir = BoundingPoints[7] - camPos;
			topRightDir = (topRightDir + botLeftDir) * 0.5f;
			topLeftDir = (topLeftDir + botRightDir) * 0.5f;
			MathUtil.Normalize(ref topLeftDir);
			MathUtil.Normalize(ref topRightDir);
			MathUtil.Normalize(ref botRightDir);
			MathUtil.Normalize(ref botLeftDir);
			Plane horiz = new Plane(Vector3.UnitZ, 0.0f);
			float? topLeftEnd = new Ray(camPos, botRightDir).Intersects(horiz);
			float? topRightEnd = new Ray(camPos, botLeftDir).Intersects(horiz);
			// A lower ray that misses the plane keeps unit length.
			if (topLeftEnd.HasValue | topRightEnd.HasValue) {
				botRightDir = botRightDir * (topLeftEnd.HasValue ? topLeftEnd.Value : 1.0f);
				botLeftDir = botLeftDir * (topRightEnd.HasValue ? topRightEnd.Value : 1.0f);
			}
			Vector3 camForwardFlat = cam.Direction;
			camForwardFlat.Z = 0.0f;
			MathUtil.Normalize(ref camForwardFlat);
			Vector3 wxoff = botRightDir - botLeftDir;
			float wxleng = wxoff.Length();
			MathUtil.Normalize(ref wxoff);
			// When the midpoint of the two lower footprint vectors, pushed 6 units forward, lies
			// ahead along the flat forward direction, the lower edge is rebuilt. The new edge has
			// the same width and is centred 6 units behind the camera.
			if (Vector3.Dot((botRightDir + botLeftDir) * 0.5f - camPos + camForwardFlat * WATERSCALE * 2.0f, camForwardFlat) > 0.0f) {
				botLeftDir = (-wxoff * wxleng) * 0.5f - camForwardFlat * WATERSCALE * 2.0f;
				botRightDir = (wxoff * wxleng) * 0.5f - camForwardFlat * WATERSCALE * 2.0f;
			}
			// All four directions are flattened to z = 0 and the upper ones are stretched to 300
			// units. They are then made absolute by adding the flattened camera position.
			camPos.Z = 0.0f;
			topRightDir.Z = 0.0f;
			topLeftDir.Z = 0.0f;
			botRightDir.Z = 0.0f;
			botLeftDir.Z = 0.0f;
			float distTopLeft = 300.0f;
			MathUtil.Normalize(ref topRightDir);
			MathUtil.Normalize(ref topLeftDir);
			topRightDir = topRightDir * distTopLeft;
			topLeftDir = topLeftDir * distTopLeft;

			topLeftDir += camPos;
			topRightDir += camPos;
			botLeftDir += camPos;
			botRightDir += camPos;
			// leftNorm is cross(side, up) and rightNorm is the negated cross product, so both face
			// the kept side. Each side midpoint is moved 9 units (three cells) against its normal,
			// which widens the region GenerateVertInfo accepts.
			rightPos = (topLeftDir + botRightDir) * 0.5f;
			leftPos = (topRightDir + botLeftDir) * 0.5f;
			Vector3 botLeftDif = topRightDir - botLeftDir;
			MathUtil.Normalize(ref botLeftDif);
			Vector3 botRightDif = topLeftDir - botRightDir;
			MathUtil.Normalize(ref botRightDif);
			leftNorm = Vector3.Cross(botLeftDif, Vector3.UnitZ);
			Vector3 leftNormOff = leftNorm * WATERSCALE * 3.0f;
			leftPos -= leftNormOff;
			rightNorm = -Vector3.Cross(botRightDif, Vector3.UnitZ);
			Vector3 rightNormOff = rightNorm * WATERSCALE * 3.0f;
			rightPos -= rightNormOff;
			botPos = (botLeftDir + botRightDir) * 0.5f;
			Vector3 norm = botLeftDir - botRightDir;
			MathUtil.Normalize(ref norm);
			botNorm = Vector3.Cross(norm, Vector3.UnitZ);
			// The grid centre is placed 90 units ahead of the near edge's midpoint along the flat
			// forward direction and snapped with the 3-unit scale. The grid then spans midPos - 96
			// to midPos + 96 on each axis.
			Vector3 botNormOffset = camForwardFlat * 90.0f;
			midPos = botNormOffset + botPos;
			MathUtil.Snap(ref midPos, WATERSCALE, WATERSCALEINV, ref midPos);
			// Writes every vertex with Z = 0; the range methods add heights later.
			int vs = 0;
			int ve = WATERCHUNKWIDTH;
			for (int j = vs; j <= ve; j++) {
				for (int i = vs; i <= ve; i++) {
					int index = i + j * WATERVWIDTH;
					Vector2 off = m_squarePos[index];
					Vector3 neww = new Vector3(midPos.X + off.X, midPos.Y + off.Y, 0.0f);
					positions[index] = neww;
				}
			}
		}

		/// <summary>
		/// For island sections the factor is (distance / 150)^4, capped at 1 and mapped into
		/// 0.1..1. A vertex 75 units from the dock gets 0.0625 * 0.9 + 0.1 = 0.15625, and one 150
		/// or more units away gets 1. Other sections get 1 everywhere. Ranges are inclusive, and
		/// vertex positions must already be placed for this frame.
		/// </summary>
		public void GenerateHarborIntensities(int minI, int maxI, int minJ, int maxJ)
		{
			float[] vs = m_harborIntensitiesInv;
			if (m_localInfo.isIsland) {
				Vector3[] poss = m_vertPositions;
				Vector3 close = new Vector3(m_localInfo.harborPos.X, m_localInfo.harborPos.Y, 0.0f);
				for (int i = minJ; i <= maxJ; i++) {
					int j = i * WATERVWIDTH;
					for (int x = minI; x <= maxI; x++) {
						int ty = x + j;
						Vector3 dir = poss[ty] - close;
						float distClose = dir.Length();
						float fractClose = distClose * HarborDistInv;
						fractClose *= fractClose;
						fractClose *= fractClose;
						if (fractClose > 1.0f) {
							fractClose = 1.0f;
						}
						fractClose = fractClose * 0.9f + 0.1f;
						vs[ty] = fractClose;
					}
				}
			} else {
				for (int j = minJ; j <= maxJ; j++) {
					int i = j * WATERVWIDTH;
					for (int x = minI; x <= maxI; x++) {
						int ty = x + i;
						vs[ty] = 1.0f;
					}
				}
			}
		}

		/// <summary>
		/// Splits the inclusive range into vertices to simulate and vertices that get far defaults,
		/// so each output array needs room for (maxI - minI + 1) * (maxJ - minJ + 1) entries. A
		/// vertex is simulated when its horizontal distance to the camera is under 96 units and it
		/// lies on the kept side of both footprint edges, or when it is within 6 units of the
		/// camera on any side.
		/// </summary>
		public void GenerateVertInfo(VertToUpdate[] vertsToUpdate, VertToUpdate[] vertsToDefault, int minI, int maxI, int minJ, int maxJ, out int vertUpdateCount, out int vertDefaultCount)
		{
			vertUpdateCount = 0;
			vertDefaultCount = 0;
			VertToUpdate vtu = new VertToUpdate();

			Vector3 viewPos = WaterCamera.Position;
			viewPos.Z = 0.0f;
			// Compared as a squared distance, so the value becomes 36.
			float minDistWithoutView = 6.0f;
			minDistWithoutView = minDistWithoutView * minDistWithoutView;
			float farDistInv = FarDistInv;
			Vector3 leftPos = m_leftPos;
			Vector3 leftNorm = m_leftNorm;
			Vector3 rightPos = m_rightPos;
			Vector3 rightNorm = m_rightNorm;
			for (int j = minJ; j <= maxJ; j++) {
				vtu.J = j;
				for (int i = minI; i <= maxI; i++) {
					vtu.I = i;
					int index = i + j * WATERVWIDTH;
					vtu.Idx = index;
					Vector3 vertPos = m_vertPositions[index];
					vtu.VertPos = vertPos;
					vertPos.Z = 0.0f;
					Vector3 viewDelta = vertPos - viewPos;
					vtu.ViewDir = viewDelta;
					float viewDist = viewDelta.Length();
					vtu.ViewDist = viewDist;
					// FarDistInterp is distance / 96, so 48 units gives 0.5. Values above 1 mark
					// vertices beyond the simulated range, which SetFarDefaults pushes outward.
					float farDistInterp = viewDist * farDistInv;
					vtu.FarDistInterp = farDistInterp;
					float viewDirOffsetX = vertPos.X - viewPos.X;
					float viewDirOffsetY = vertPos.Y - viewPos.Y;
					bool closeToCamera = farDistInterp < 1.0f;
					Vector3 leftOff = vertPos - leftPos;
					closeToCamera &= (leftOff.X * leftNorm.X + leftOff.Y * leftNorm.Y) > 0.0f;
					Vector3 rightOff = vertPos - rightPos;
					closeToCamera &= (rightOff.X * rightNorm.X + rightOff.Y * rightNorm.Y) > 0.0f;
					closeToCamera |= (viewDirOffsetX * viewDirOffsetX + viewDirOffsetY * viewDirOffsetY) < minDistWithoutView;
					if (closeToCamera) {
						vertsToUpdate[vertUpdateCount] = vtu;
						vertUpdateCount++;
					} else {
						vertsToDefault[vertDefaultCount] = vtu;
						vertDefaultCount++;
					}
				}
			}
		}

		/// <summary>
		/// Caches the terrain height for each listed vertex. GetHeight and CalculateColors read
		/// these values, so this must run first for the same vertices.
		/// </summary>
		public void UpdateTerrainHeights(World world, VertToUpdate[] vertInfos, int vertCount)
		{
			for (int i = 0; i < vertCount; i++) {
				VertToUpdate vertInfo = vertInfos[i];
				Vector3 vertPos = vertInfo.VertPos;
				float terrainHeight = world.GetTerrainHeight(vertPos);
				m_terrainHeights[vertInfo.Idx] = terrainHeight;
			}
		}

		public void CalculateVertPositions(VertToUpdate[] vertInfos, int vertCount)
		{
			// GetHeight overwrites Z with the procedural wave height; the loop below then samples
			// the ripple patch bilinearly at the same spot and adds it on top.
			GetHeight(ref m_globalInfo, ref m_localInfo, m_waveSampler, vertCount, vertInfos, m_terrainHeights, m_harborIntensitiesInv, m_vertPositions, m_turbulence, m_peaks);
			
			for (int i = 0; i < vertCount; i++) {
				Vector3	position = vertInfos[i].VertPos;
				int index = vertInfos[i].Idx;
				float simulatedHeight = GetHeightSimulated(position.X, position.Y);
				m_vertPositions[index].Z += simulatedHeight;
			}
		}

		/// <summary>
		/// Vertices beyond 96 units are pushed outward: their offset from the camera is scaled by 1
		/// + 2 * (FarDistInterp - 1). At 1.5, a vertex 144 units away moves to 288, with less of
		/// the push as the harbor factor drops.
		/// </summary>
		public void SetFarDefaults(VertToUpdate[] vertInfos, int vertCount)
		{
			float wh = m_localInfo.outerWaveHeight;
			Vector3 viewPos = WaterCamera.Position;
			viewPos.Z = 0.0f;
			for (int i = 0; i < vertCount; i++) {
				VertToUpdate vertInfo = vertInfos[i];
				Vector3 position = vertInfo.VertPos;
				position.Z = 0.0f;
				int index = vertInfo.Idx;
				float farFade = vertInfo.FarDistInterp;
				float harborIntensity = m_harborIntensitiesInv[index];
				if (farFade > 1.0f) {
					Vector3 ra = position - viewPos;
					ra *= 1.0f + 2.0f * (farFade - 1.0f);
					position = position * (1.0f - harborIntensity) + (viewPos + ra) * harborIntensity;
				}
				// Far vertices get a flat height equal to outerWaveHeight scaled by the harbor
				// factor.
				position.Z = wh * harborIntensity;
				m_vertPositions[index] = position;

			}
			// Only the green (foam) channel is written. With outerFoam 0.2 and a factor of 1 it is
			// 0.2 * 255 = 51; with a factor of 0.1 it is (0.02 + 0.09) * 255, about 28.
			float fo = m_localInfo.outerFoam;
			for (int i = 0; i < vertCount; i++) {
				int index = vertInfos[i].Idx;
				float harborIntensity = m_harborIntensitiesInv[index];
				float fp = (1.0f - harborIntensity) * fo * 0.5f;
				m_colors[index].G = (byte)((fo * harborIntensity + fp) * 255);
			}
			for (int i = 0; i < vertCount; i++) {
				m_normals[vertInfos[i].Idx] = new Vector3() { X = 0.0f, Y = 0.0f, Z = 1.0f };
			}
		}

		public void CalculateColors(VertToUpdate[] vertsToUpdate, int vertUpdateCount)
		{
			float fo = m_localInfo.outerFoam;
			for (int v = 0; v < vertUpdateCount; v++) {
				VertToUpdate vtu = vertsToUpdate[v];
				int idx = vtu.Idx;
				float height = m_vertPositions[idx].Z;
				float terHeight = m_terrainHeights[idx];
				float diffHeight = height - terHeight;
				float foam = m_turbulence[idx];
				float harborIntensity = m_harborIntensitiesInv[idx];
				float harborFoam = (1.0f - harborIntensity) * fo * 0.25f;
				// Shallowness comes from water height above terrain. The open-water version maps 2
				// units to 1 and 17 units to 0, and the harbor version maps 1 unit to 1 and 33
				// units to 0; the two are blended by the harbor factor and clamped to 0..1.
				float shallow = 1.0f - (diffHeight - 2.0f) * 0.06666667f;
				float shallowHarbor = 1.0f - (diffHeight - 1.0f) * 0.03125f;
				shallow = shallow * harborIntensity + (1.0f - harborIntensity) * shallowHarbor;
				if (shallow > 1.0f) {
					shallow = 1.0f;
				} else if (shallow < 0.0f) {
					shallow = 0.0f;
				}
				// Turbulence fades toward outerFoam by the square of FarDistInterp, and shallow
				// water adds extra foam. The nearest foam-patch cell is then added with the
				// opposite fade; only the upper bound is clamped.
				float diffDist = vtu.FarDistInterp;
				diffDist *= diffDist;
				float diffDistNeg = 1.0f - diffDist;
				foam = foam * diffDistNeg + fo * diffDist;
				foam = (0.5f + foam) * shallow * shallow * harborIntensity + foam;
				foam = foam * harborIntensity + harborFoam;
				foam += GetFoamDirect(vtu.VertPos.X, vtu.VertPos.Y) * diffDistNeg;
				if (foam > 1.0f) {
					foam = 1.0f;
				}
				// Packs foam into green, shallowness into blue and peak into alpha, each
				// multiplied by 255; red is 0.
				m_colors[idx] = new Color() { R = 0, G = (byte)(foam * 255.0f), B = (byte)(shallow * 255.0f), A = (byte)(m_peaks[idx] * 255.0f) };
			}
		}


		private static void GetHeight(ref WaterGlobalInfo wi, ref WaterLocalInfo wli, TextureSampler waveSampler, int vertCount, VertToUpdate[] vertInfos, float[] terrainHeights,  float[] harborIntensityInv, Vector3[] points, float[] turbulences, float[] peaks)
		{
			// The local named smallWaveHeight holds outerWaveHeight, the target that the far fade
			// blends toward.
			float smallWaveHeight = wli.outerWaveHeight;

			float percentLarger = wli.largeWavePercent;

			for (int i = 0; i < vertCount; i++) {
				VertToUpdate vertInfo = vertInfos[i];

				int idx = vertInfo.Idx;
				Vector2 vert = new Vector2(vertInfo.VertPos.X, vertInfo.VertPos.Y);

				float drag = 0.0f;
				float slope = 0.0f;

				// World position plus the section offsets, divided by the section width, is
				// rotated into a wind frame. tux0 runs across the wind and tuv0 runs along it,
				// negated; the time phases scroll both lookups along the wind.
				Vector2 tux = (vert + wli.globalOffset + wli.windWaveScaleOffset) * wi.m_texRescale;
				float tux0 = tux.X * wli.windDirSide.X + tux.Y * wli.windDirSide.Y;
				float tuv0 = -(tux.X * wli.windDir.X + tux.Y * wli.windDir.Y);
				Vector4 sampleQuick;
				// The quick and large lookups use 5x and 3x coordinate scales, and channel Z of
				// the large sample blends between two channels of the quick sample.
				waveSampler.SampleLinearY(tux0 * wi.m_quickWaveTexScale, tuv0 * wi.m_quickWaveTexScale + wi.m_interpWindQuick, out sampleQuick);
				Vector4 sampleLarge;
				waveSampler.SampleLinearY(tux0 * wi.m_largeWaveTexScale, tuv0 * wi.m_largeWaveTexScale + wi.m_interpWind, out sampleLarge);
				var valueA = sampleQuick.Z;
				var valueB = sampleLarge.Y;
				// With largeWavePercent p, valueB leans on large.Y in strong wind and on large.X *
				// quick.Y in calm. surface adds valueA squared to valueB * p squared.
				valueB = valueB * percentLarger + (1.0f - percentLarger) * sampleLarge.X * sampleQuick.Y;
				valueA = valueA * sampleLarge.Z + (1.0f - sampleLarge.Z) * sampleQuick.X;
				var surface = valueA * valueA;
				var biggerWaves2 = valueB * percentLarger * percentLarger;
				surface += biggerWaves2;
				float dependHeight = 0.0f;
				Vector2 cpq = vert - wli.closestIslandPos;
				float cpqDist = cpq.Length();
				float groundHeight = terrainHeights[idx];
				// Drag maps terrain height into 0..1: -32 or lower gives 0, -16 gives 0.5, and 0
				// or higher gives 1. It fades wind waves out and the shore wave in over shallow
				// ground.
				drag = (groundHeight + 32.0f) * 0.03125f;
				if (drag < 0.0f) {
					drag = 0.0f;
				} else if (drag > 1.0f) {
					drag = 1.0f;
				}
				// The shore wave is sin raised to the eighth power of (distance from
				// closestIslandPos / 8 + shore phase * 2 pi), which gives narrow crests.
				// CalculateLocalInfo sets closestIslandPos to zero.
				float uo = cpqDist * wi.m_islandWaveTexScale + wi.m_interpShore * MathUtil.TwoPi;
				dependHeight = MathUtil.FastSin(uo);
				dependHeight *= dependHeight;
				dependHeight *= dependHeight;
				dependHeight *= dependHeight;
				float dragNeg = 1.0f - drag;
				float dependHeightAdj = dependHeight * drag;
				float dependHeight2 = dependHeightAdj + (valueB + valueA) * (0.5f + dependHeightAdj * 0.5f);
				dependHeight2 *= wli.islandWaveHeight;
				float wdh = (valueA * wli.smallWaveHeight + valueB * wli.largeWaveHeight) * dragNeg;

				float peak = MathUtil.Max(valueA, valueB);
				peak = MathUtil.Max(peak, dependHeightAdj);
				peaks[idx] = peak;
				float deepWaters = wdh + dependHeight2;
				float deepWaters2 = deepWaters * 0.5f + groundHeight * 0.5f;
				deepWaters = deepWaters * (1.0f - slope) + deepWaters2 * slope;

				float waterTurb = surface * dragNeg;
				float peakDep = dependHeight * dependHeightAdj;

				// Turbulence is the wind-wave surface term in deep water plus the squared
				// shore-wave term.
				float realTurb = waterTurb + peakDep * peakDep;
				float harborIntensity = harborIntensityInv[idx];

				// Height blends toward outerWaveHeight by FarDistInterp squared (a weight of 0.25
				// at 48 units) and is then scaled by the harbor factor. Z is overwritten, not
				// added to.
				float farFade = vertInfo.FarDistInterp;
				farFade *= farFade;
				float farFadeNeg = 1.0f - farFade;
				deepWaters = deepWaters * farFadeNeg + smallWaveHeight * farFade;
				deepWaters *= harborIntensity;
				points[idx].Z = deepWaters;
				turbulences[idx] = realTurb;
			}
		}

		public void CalculateVertUpdateNormals(VertToUpdate[] vertsToUpdate, int vertUpdateCount)
		{
			Vector3 dir = AdjWaveDir;
			for (int v = 0; v < vertUpdateCount; v++) {
				VertToUpdate vtu = vertsToUpdate[v];
				int i = vtu.I;
				int j = vtu.J;
				int index = vtu.Idx;
				// At the grid edge, neighbour indices fall back to the vertex itself. The matching
				// differences become zero vectors, so their cross products drop out.
				int jaddi = j + 1;
				int jsubi = j - 1;
				if (jaddi >= WATERVWIDTH) {
					jaddi = j;
				} else if (jsubi < 0) {
					jsubi = j;
				}
				int isubi = i - 1;
				int iaddi = i + 1;
				if (iaddi >= WATERVWIDTH) {
					iaddi = i;
				} else if (isubi < 0) {
					isubi = i;
				}
				int jtimes = j * WATERVWIDTH;
				Vector3 me = m_vertPositions[i + jtimes];
				Vector3 top = m_vertPositions[i + jaddi * WATERVWIDTH] - me;
				Vector3 bot = m_vertPositions[i + jsubi * WATERVWIDTH] - me;
				Vector3 right = m_vertPositions[iaddi + jtimes] - me;
				Vector3 left = m_vertPositions[isubi + jtimes] - me;
				Vector3 normalSum;
				// Summing the four cross products around the vertex combines the normals of the
				// four surrounding triangles. On flat grid spacing, right (3,0,0) crossed with top
				// (0,3,0) gives (0,0,9), which points up.
				Vector3.Cross(ref right, ref top, out normalSum);
				Vector3 adj;
				Vector3.Cross(ref top, ref left, out adj);
				normalSum += adj;
				Vector3.Cross(ref left, ref bot, out adj);
				normalSum += adj;
				Vector3.Cross(ref bot, ref right, out adj);
				normalSum += adj;
				MathUtil.Normalize(ref normalSum);
				// Z is multiplied by (1 - dot(normal, wind)) / 2, so with a dot of 0.2 it keeps
				// 0.4 of its value and the renormalised normal leans further sideways. A perfectly
				// vertical normal comes back unchanged.
				float dotDirDev = normalSum.X * dir.X + normalSum.Y * dir.Y + normalSum.Z * dir.Z;
				float dotDirDevAdj = (1.0f - dotDirDev) * 0.5f;
				normalSum.Z *= dotDirDevAdj;
				float distInterp = vtu.FarDistInterp;
				distInterp *= distInterp;
				// Distant vertices blend toward straight up by FarDistInterp squared.
				normalSum = normalSum * (1.0f - distInterp) + distInterp * new Vector3() { X = 0.0f, Y = 0.0f, Z = 1.0f };
				MathUtil.Normalize(ref normalSum);
				m_normals[index] = normalSum;
			}
		}

		/// <summary>
		/// Evaluates the procedural height at one location through GetHeight, using freshly
		/// computed local info and the time phases from the last Update; the ripple patch is not
		/// added. When local is false, FarDistInterp stays 0 and no far fade applies.
		/// </summary>
		public float GetSmoothHeight(World world, ref WorldLocation loc, bool local)
		{
			VertToUpdate info = new VertToUpdate();
			Vector3 viewPos = WaterCamera.Position;
			viewPos.Z = 0.0f;
			Vector3 pos = loc.PositionInSection;
			info.VertPos = pos;
			info.ViewDir = pos - viewPos;
			info.ViewDist = info.ViewDir.Length();
			if (local) {
				// Saturate caps the ratio at 1, and the 0.9999 factor keeps the far weight just
				// below full.
				info.FarDistInterp = MathUtil.Saturate(info.ViewDist * FarDistInv) * 0.9999f;
			}
			m_singleVertInfo[0] = info;
			m_singlePos[0] = pos;
			m_singleTerrainHeight[0] = world.GetTerrainHeight(pos);
			WaterLocalInfo wli = new WaterLocalInfo();
			CalculateLocalInfo(ref wli, world, ref loc);
			Vector3 harborPos = new Vector3(wli.harborPos.X, wli.harborPos.Y, 0.0f);
			// Repeats the harbor formula from GenerateHarborIntensities; non-island sections
			// ignore the result and use 1.
			float distAway = (pos - harborPos).Length();
			float fractAway = distAway * HarborDistInv;
			fractAway *= fractAway;
			fractAway *= fractAway;
			if (fractAway > 1.0f) {
				fractAway = 1.0f;
			}
			fractAway = fractAway * 0.9f + 0.1f;
			if (wli.isIsland) {
				m_singleHarborIntensityInv[0] = fractAway;
			} else {
				m_singleHarborIntensityInv[0] = 1.0f;
			}
			GetHeight(ref m_globalInfo, ref wli, m_waveSampler, 1, m_singleVertInfo, m_singleTerrainHeight, m_singleHarborIntensityInv, m_singlePos, m_singleTurbulence, m_singlePeak);
			return m_singlePos[0].Z;
		}

		public Vector3 GetComputedNormal(World world, ref WorldLocation loc)
		{
			// Samples the smooth height at loc, one unit along +Y and one unit along +X, then
			// crosses the +X edge with the +Y edge. On flat water that is cross(X, Y) = +Z, so the
			// result points up.
			WorldLocation locTop = loc;
			WorldLocation locBot = loc;
			locBot.PositionInSection += Vector3.UnitY;
			WorldLocation locLeft = loc;
			locLeft.PositionInSection += Vector3.UnitX;
			Vector3 top = locBot.PositionInSection;
			Vector3 bot = locTop.PositionInSection;
			Vector3 left = locLeft.PositionInSection;
			top.Z = GetSmoothHeight(world, ref locBot, false);
			bot.Z = GetSmoothHeight(world, ref locTop, false);
			left.Z = GetSmoothHeight(world, ref locLeft, false);
			Vector3 rayTop = top - bot;
			MathUtil.Normalize(ref rayTop);
			Vector3 rayLeft = left - bot;
			MathUtil.Normalize(ref rayLeft);
			Vector3 ray;
			Vector3.Cross(ref rayLeft, ref rayTop, out ray);
			MathUtil.Normalize(ref ray);
			return ray;
		}

		public float GetFoamSimulated(float x, float y)
		{
			// World x and y map to cell coordinates by subtracting FullWaterOffset and dividing by
			// 3; with FullWaterOffset.X = -66, x = -60 gives 2. Indices are clamped to 0..63 so
			// the +1 neighbour stays inside the 65-wide row, and the upper row is weighted by the
			// fraction in y.
			x = (x - FullWaterOffset.X) * WATERSCALEINV;
			y = (y - FullWaterOffset.Y) * WATERSCALEINV;
			int ix1 = MathUtil.Clamp((int)x, 0, WATERCHUNKWIDTH - 1);
			int ix2 = ix1 + 1;
			int iy1 = MathUtil.Clamp((int)y, 0, WATERCHUNKWIDTH - 1);
			int iy2 = iy1 + 1;
			float distRight = x - (int)x;
			float distLeft = 1.0f - distRight;
			float distBot = y - (int)y;
			float hTopLeft = m_foamPatch[ix1 + iy2 * (WATERCHUNKWIDTH + 1)];
			float hTopRight = m_foamPatch[ix2 + iy2 * (WATERCHUNKWIDTH + 1)];
			float hBotLeft = m_foamPatch[ix1 + iy1 * (WATERCHUNKWIDTH + 1)];
			float hBotRight = m_foamPatch[ix2 + iy1 * (WATERCHUNKWIDTH + 1)];
			float hLeft = hTopLeft * distLeft + hTopRight * distRight;
			float hRight = hBotLeft * distLeft + hBotRight * distRight;
			float height = hLeft * distBot + hRight * (1.0f - distBot);
			return height;
		}

		public float GetFoamDirect(float x, float y)
		{
			// Reads the nearest cell instead of blending: adding 0.5 before truncation rounds, so
			// 2.6 reads cell 3. Indices are clamped to 0..63.
			x = (x - FullWaterOffset.X) * WATERSCALEINV;
			y = (y - FullWaterOffset.Y) * WATERSCALEINV;
			int ix = MathUtil.Clamp((int)(x + 0.5f), 0, WATERCHUNKWIDTH - 1);
			int iy = MathUtil.Clamp((int)(y + 0.5f), 0, WATERCHUNKWIDTH - 1);
			float c = m_foamPatch[ix + iy * (WATERCHUNKWIDTH + 1)];
			return c;
		}

		public float GetHeightSimulated(float x, float y)
		{
			// Uses the same bilinear lookup as GetFoamSimulated, over the height patch.
			x = (x - FullWaterOffset.X) * WATERSCALEINV;
			y = (y - FullWaterOffset.Y) * WATERSCALEINV;
			int ox = (int)x;
			int oy = (int)y;
			int ix1 = MathUtil.Clamp(ox, 0, WATERCHUNKWIDTH - 1);
			int ix2 = ix1 + 1;
			int iy1 = MathUtil.Clamp(oy, 0, WATERCHUNKWIDTH - 1);
			int iy2 = iy1 + 1;
			float distRight = x - ox;
			float distLeft = 1.0f - distRight;
			float distBot = y - oy;
			float hTopLeft = m_heightPatch[ix1 + iy2 * (WATERCHUNKWIDTH + 1)];
			float hTopRight = m_heightPatch[ix2 + iy2 * (WATERCHUNKWIDTH + 1)];
			float hBotLeft = m_heightPatch[ix1 + iy1 * (WATERCHUNKWIDTH + 1)];
			float hBotRight = m_heightPatch[ix2 + iy1 * (WATERCHUNKWIDTH + 1)];
			float hLeft = hTopLeft * distLeft + hTopRight * distRight;
			float hRight = hBotLeft * distLeft + hBotRight * distRight;
			float height = hLeft * distBot + hRight * (1.0f - distBot);
			return height;
		}

		public float GetHeightDirect(float x, float y)
		{
			// Reads the height of the nearest cell, rounding in the same way as GetFoamDirect.
			x = (x - FullWaterOffset.X) * WATERSCALEINV;
			y = (y - FullWaterOffset.Y) * WATERSCALEINV;
			int ix = MathUtil.Clamp((int)(x + 0.5f), 0, WATERCHUNKWIDTH - 1);
			int iy = MathUtil.Clamp((int)(y + 0.5f), 0, WATERCHUNKWIDTH - 1);
			float c = m_heightPatch[ix + iy * (WATERCHUNKWIDTH + 1)];
			return c;
		}

		/// <summary>
		/// Runs one step of a damped wave on the central 16 by 16 patch. The range is clamped to
		/// 1..14 relative to the patch and shifted by HeightPatchStart, which keeps a one-cell
		/// border so all four neighbours exist. All velocities are updated before any height moves,
		/// so every cell sees neighbours from the same step.
		/// </summary>
		public void UpdateHeightPatch(RunTime runTime, int minI, int maxI, int minJ, int maxJ)
		{
			float ft = runTime.FrameTime;
			float ftFast = ft * WATERSCALEINV;
			int i1 = MathUtil.Clamp(minI, 1, WATERPATCHWIDTH - 2);
			int i2 = MathUtil.Clamp(maxI, 1, WATERPATCHWIDTH - 2);
			int j1 = MathUtil.Clamp(minJ, 1, WATERPATCHWIDTH - 2);
			int j2 = MathUtil.Clamp(maxJ, 1, WATERPATCHWIDTH - 2);
			for (int j = j1; j <= j2; j++) {
				int jt = (j + HeightPatchStart) * (WATERCHUNKWIDTH + 1);
				for (int i = i1; i <= i2; i++) {
					int ti = i + HeightPatchStart;
					int index = ti + jt;
					float thisHeight = m_heightPatch[index];
					float surroundSum = m_heightPatch[index - (WATERCHUNKWIDTH + 1)] + m_heightPatch[index + (WATERCHUNKWIDTH + 1)] + m_heightPatch[index + 1] + m_heightPatch[index - 1];
					surroundSum *= 0.25f;
					float diffHeight = surroundSum - thisHeight;
					// Velocity gains the gap to the neighbour average times frameTime / 3 and is
					// capped at plus or minus 4. With a gap of 0.3 and a frameTime of 0.02, it
					// gains 0.002.
					float diffInterp = diffHeight * ftFast;
					float targVelo = m_heightPatchVelocity[index];
					targVelo += diffInterp;
					m_heightPatchVelocity[index] = MathUtil.Clamp(targVelo, -4.0f, 4.0f);
				}
			}
			// Heights advance by velocity times ten frame times.
			float rt = ft * 10.0f;
			for (int j = j1; j <= j2; j++) {
				int jt = (j + HeightPatchStart) * (WATERCHUNKWIDTH + 1);
				for (int i = i1; i <= i2; i++) {
					int ti = i + HeightPatchStart;
					int index = ti + jt;
					float thisHeight = m_heightPatch[index];
					thisHeight = thisHeight + m_heightPatchVelocity[index] * rt;
					m_heightPatch[index] = thisHeight;
				}
			}
			// Damping multiplies every height in the range by 1 - frameTime / 2 (0.99 at 0.02
			// seconds). Here the bounds are read as full-grid indices, not shifted into the patch.
			float atten = 1.0f - ft * 0.5f;
			for (int j = minJ; j <= maxJ; j++) {
				int jt = j * (WATERCHUNKWIDTH + 1);
				for (int i = minI; i <= maxI; i++) {
					m_heightPatch[i + jt] *= atten;
				}
			}
		}

		/// <summary>
		/// Applies the same spreading scheme to foam, with velocity capped at plus or minus 0.25, a
		/// step of one frame time and foam floored at 0. Both foam and velocity are damped by 1 -
		/// frameTime / 4 over the unshifted range.
		/// </summary>
		public void UpdateFoamPatch(RunTime runTime, int minI, int maxI, int minJ, int maxJ)
		{
			float ft = runTime.FrameTime;
			float ftFast = runTime.FrameTime * WATERSCALEINV;
			float atten = 1.0f - ft * 0.25f;
			int i1 = MathUtil.Clamp(minI, 1, WATERPATCHWIDTH - 2);
			int i2 = MathUtil.Clamp(maxI, 1, WATERPATCHWIDTH - 2);
			int j1 = MathUtil.Clamp(minJ, 1, WATERPATCHWIDTH - 2);
			int j2 = MathUtil.Clamp(maxJ, 1, WATERPATCHWIDTH - 2);
			for (int j = j1; j <= j2; j++) {
				int jt = (j + HeightPatchStart) * (WATERCHUNKWIDTH + 1);
				for (int i = i1; i <= i2; i++) {
					int ti = i + HeightPatchStart;
					int index = ti + jt;
					float thisHeight = m_foamPatch[index];
					float surroundSum = m_foamPatch[index - (WATERCHUNKWIDTH + 1)] + m_foamPatch[index + (WATERCHUNKWIDTH + 1)] + m_foamPatch[index + 1] + m_foamPatch[index - 1];
					surroundSum *= 0.25f;
					float diffHeight = surroundSum - thisHeight;
					float diffInterp = diffHeight * ftFast;
					float targVelo = m_foamPatchVelocity[index];
					targVelo += diffInterp;
					if (targVelo > 0.25f) {
						targVelo = 0.25f;
					} else if (targVelo < -0.25f) {
						targVelo = -0.25f;
					}
					m_foamPatchVelocity[index] = targVelo;
				}
			}
			float rt = ft;
			for (int j = j1; j <= j2; j++) {
				int jt = (j + HeightPatchStart) * (WATERCHUNKWIDTH + 1);
				for (int i = i1; i <= i2; i++) {
					int ti = i + HeightPatchStart;
					int index = ti + jt;
					float thisHeight = m_foamPatch[index];
					thisHeight = thisHeight + m_foamPatchVelocity[index] * rt;
					if (thisHeight < 0.0f) {
						thisHeight = 0.0f;
					}
					m_foamPatch[index] = thisHeight;
				}
			}
			for (int j = minJ; j <= maxJ; j++) {
				int jt = j * (WATERCHUNKWIDTH + 1);
				for (int i = minI; i <= maxI; i++) {
					m_foamPatch[i + jt] *= atten;
					m_foamPatchVelocity[i + jt] *= atten;
				}
			}
		}

		private int GetIndex(float x, float y)
		{
			// Truncates to the cell at or below x and y and clamps to 0..64; the 65 row stride
			// matches the patches.
			int a = MathUtil.Clamp((int)((x - FullWaterOffset.X) * WATERSCALEINV), 0, WATERCHUNKWIDTH);
			int b = MathUtil.Clamp((int)((y - FullWaterOffset.Y) * WATERSCALEINV), 0, WATERCHUNKWIDTH);
			int c = a + b * WATERVWIDTH;
			return c;
		}

		private int GetNearestIndex(float x, float y)
		{
			// Rounds to the closest cell on each axis through GetNearestI and GetNearestJ.
			int a = GetNearestI(x);
			int b = GetNearestJ(y);
			int c = a + b * WATERVWIDTH;
			return c;
		}

		public int GetNearestI(float x)
		{
			// Returns the closest patch column to world x, clamped to 0..64. With
			// FullWaterOffset.X = -66, x = -58.9 maps to 2.37, which rounds to 2.
			int a = MathUtil.Clamp((int)((x - FullWaterOffset.X) * WATERSCALEINV + 0.5f), 0, WATERCHUNKWIDTH);
			return a;
		}

		public int GetNearestJ(float y)
		{
			int b = MathUtil.Clamp((int)((y - FullWaterOffset.Y) * WATERSCALEINV + 0.5f), 0, WATERCHUNKWIDTH);
			return b;
		}

		public float GetPositionX(int i)
		{
			// Reverses the column mapping: column 2 with FullWaterOffset.X = -66 sits at -60.
			return (WATERSCALE * i) + FullWaterOffset.X;
		}

		public float GetPositionY(int j)
		{
			return (WATERSCALE * j) + FullWaterOffset.Y;
		}

		public float GetNearestIIntensity(float x)
		{
			// Returns 1 at a cell centre, falling linearly to 0 halfway between cells; a cell
			// coordinate of 2.25 gives 0.5 and 2.5 gives 0.
			float rx = (x - FullWaterOffset.X) * WaterSpatialScaleInv.X;
			return 1.0f - MathUtil.Abs((rx - (int)(rx + 0.5f)) * 2.0f);
		}

		public float GetNearestJIntensity(float y)
		{
			float ry = (y - FullWaterOffset.Y) * WaterSpatialScaleInv.Y;
			return 1.0f - MathUtil.Abs((ry - (int)(ry + 0.5f)) * 2.0f);
		}

		/// <summary>
		/// Raises foam in the 3 by 3 cells around the nearest cell to finalHeight * (1 - distance /
		/// maxDist) and never lowers it. With maxDist 6 and finalHeight 1, a cell 3 units away that
		/// holds less than 0.5 is set to 0.5. The centre is clamped to 1..63 so every neighbour
		/// index stays inside the patch.
		/// </summary>
		public void SetFoam(float x, float y, float maxDist, float finalHeight)
		{
			Vector2 v = new Vector2(x, y);
			int ix = MathUtil.Clamp(GetNearestI(x), 1, WATERCHUNKWIDTH - 1);
			int iy = MathUtil.Clamp(GetNearestJ(y), 1, WATERCHUNKWIDTH - 1);
			float farInv = 1.0f / maxDist;
			for (int i = -1; i <= 1; i++) {
				int ty = iy + i;
				for (int j = -1; j <= 1; j++) {
					int tx = ix + j;
					Vector2 pos = new Vector2(GetPositionX(tx), GetPositionY(ty));
					float distance = (pos - v).Length();
					if (distance < maxDist) {
						float interp = 1.0f - distance * farInv;
						float newHeight = finalHeight * interp;
						int index = tx + ty * (WATERCHUNKWIDTH + 1);
						float height = m_foamPatch[index];
						float finalHt = newHeight;
						if (finalHt > height) {
							m_foamPatch[index] = finalHt;
						}
					}
				}
			}
		}

		/// <summary>
		/// Grows foam toward the falloff target by at most rate * falloff per call, while cells
		/// already above 1 jump straight to a higher target. A target above the current value by
		/// less than the step leaves the cell unchanged: with foam 0.2 and a step of 0.05, a target
		/// of 0.5 gives 0.25 but a target of 0.22 leaves 0.2.
		/// </summary>
		public void AddFoamRateAround(float x, float y, float maxDist, float finalHeight, float rate)
		{
			Vector2 v = new Vector2(x, y);
			int ix = MathUtil.Clamp(GetNearestI(x), 1, WATERCHUNKWIDTH - 1);
			int iy = MathUtil.Clamp(GetNearestJ(y), 1, WATERCHUNKWIDTH - 1);
			float farInv = 1.0f / maxDist;
			for (int i = -1; i <= 1; i++) {
				int ty = iy + i;
				for (int j = -1; j <= 1; j++) {
					int tx = ix + j;
					Vector2 pos = new Vector2(GetPositionX(tx), GetPositionY(ty));
					float distance = (pos - v).Length();
					if (distance < maxDist) {
						float interp = 1.0f - distance * farInv;
						float newHeight = finalHeight * interp;
						float delta = rate * interp;
						int index = tx + ty * (WATERCHUNKWIDTH + 1);
						float height = m_foamPatch[index];
						if (height > 1.0f && newHeight > height) {
							float finalHt = newHeight;
							m_foamPatch[index] = finalHt;
						} else if (newHeight > height + delta) {
							float finalHt = height + delta;
							m_foamPatch[index] = finalHt;
						}
					}
				}
			}
		}

		/// <summary>
		/// Moves foam toward finalHeight by at most rate * falloff, up or down. A cell above 1 is
		/// first reset to the larger of finalHeight and 1; for example, foam 0.8 with target 0.2
		/// and a step of 0.1 becomes 0.7.
		/// </summary>
		public void SetFoamRateAround(float x, float y, float maxDist, float finalHeight, float rate)
		{
			Vector2 v = new Vector2(x, y);
			int ix = MathUtil.Clamp(GetNearestI(x), 1, WATERCHUNKWIDTH - 1);
			int iy = MathUtil.Clamp(GetNearestJ(y), 1, WATERCHUNKWIDTH - 1);
			float farInv = 1.0f / maxDist;
			for (int i = -1; i <= 1; i++) {
				int ty = iy + i;
				for (int j = -1; j <= 1; j++) {
					int tx = ix + j;
					Vector2 pos = new Vector2(GetPositionX(tx), GetPositionY(ty));
					float distance = (pos - v).Length();
					if (distance < maxDist) {
						float interp = 1.0f - distance * farInv;
						float delta = rate * interp;
						int index = tx + ty * (WATERCHUNKWIDTH + 1);
						float height = m_foamPatch[index];
						if (height > 1.0f) {
							height = finalHeight > 1.0f ? finalHeight : 1.0f;
						}
						float heightDiff = finalHeight - height;
						float finalHt = height + MathUtil.Clamp(heightDiff, -delta, delta);
						m_foamPatch[index] = finalHt;
					}
				}
			}
		}

		/// <summary>
		/// Pushes the nearest cell toward finalHeight and its eight neighbours toward the opposite
		/// sign, -finalHeight * 0.45 / distance, so a neighbour 3 units away targets -0.15 *
		/// finalHeight. Height and velocity each move by at most rate, which is first scaled by 1 -
		/// distance / 6, measured from the point to the centre cell and floored at 0. The centre is
		/// clamped to 2..62.
		/// </summary>
		public void SetDisplacementAround(float x, float y, float finalHeight, float rate)
		{
			Vector2 v = new Vector2(x, y);
			int ix = MathUtil.Clamp(GetNearestI(x), 2, WATERCHUNKWIDTH - 2);
			int iy = MathUtil.Clamp(GetNearestJ(y), 2, WATERCHUNKWIDTH - 2);
			float farInv = WATERSCALEINV;
			Vector2 pos2 = new Vector2(GetPositionX(ix), GetPositionY(iy));
			float distFinal = (pos2 - v).Length();
			rate *= MathUtil.Saturate(1.0f - distFinal * farInv * 0.5f);
			for (int i = -1; i <= 1; i++) {
				int ty = iy + i;
				for (int j = -1; j <= 1; j++) {
					int tx = ix + j;
					int index = tx + ty * (WATERCHUNKWIDTH + 1);
					// In each cell, velocity is steered toward the remaining height gap rather
					// than toward zero.
					if (i == 0 & j == 0) {
						float height = m_heightPatch[index];
						float heightChange = finalHeight - height;
						float velo = m_heightPatchVelocity[index];
						float veloChange = heightChange - velo;
						m_heightPatch[index] = height + MathUtil.Clamp(heightChange, -rate, rate);
						m_heightPatchVelocity[index] = velo + MathUtil.Clamp(veloChange, -rate, rate);
					} else {
						Vector2 pos = new Vector2(GetPositionX(tx), GetPositionY(ty));
						float distance = (pos - v).Length();
						float interp = 0.15f / (distance * farInv);
						float height = m_heightPatch[index];
						float heightChange = -finalHeight * interp - height;
						float velo = m_heightPatchVelocity[index];
						float veloChange = heightChange - velo;
						m_heightPatch[index] = height + MathUtil.Clamp(heightChange, -rate, rate);
						m_heightPatchVelocity[index] = velo + MathUtil.Clamp(veloChange, -rate, rate);
					}
				}
			}
		}

		/// <summary>
		/// Within maxDist, height moves toward finalHeight by at most rate * falloff, and velocity
		/// moves toward targetVel by at most velRate * falloff, where falloff = 1 - distance /
		/// maxDist. The centre is clamped to 2..62.
		/// </summary>
		public void SetHeightRateAround(float x, float y, float maxDist, float finalHeight, float rate, float targetVel, float velRate)
		{
			Vector2 v = new Vector2(x, y);
			int ix = MathUtil.Clamp(GetNearestI(x), 2, WATERCHUNKWIDTH - 2);
			int iy = MathUtil.Clamp(GetNearestJ(y), 2, WATERCHUNKWIDTH - 2);
			float farInv = 1.0f / maxDist;
			for (int i = -1; i <= 1; i++) {
				int ty = iy + i;
				for (int j = -1; j <= 1; j++) {
					int tx = ix + j;
					int index = tx + ty * (WATERCHUNKWIDTH + 1);
					Vector2 pos = new Vector2(GetPositionX(tx), GetPositionY(ty));
					float distance = (pos - v).Length();
					if (distance < maxDist) {
						float interp = 1.0f - distance * farInv;
						float canDo = rate * interp;
						float height = m_heightPatch[index];
						float heightChange = finalHeight - height;
						m_heightPatch[index] = height + MathUtil.Clamp(heightChange, -canDo, canDo);
						float canDoVel = velRate * interp;
						float velo = m_heightPatchVelocity[index];
						float veloChange = targetVel - velo;
						m_heightPatchVelocity[index] = velo + MathUtil.Clamp(veloChange, -canDoVel, canDoVel);
					}
				}
			}
		}
	}
}
