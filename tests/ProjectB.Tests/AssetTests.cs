/*
 * Checks assets and content in the running game, which the shared harness starts. It checks that
 * the listed props, materials and particles resolve by handle, and that the prop factory attaches
 * a material and bounds and falls back on an unknown name. It also checks that a sound cue is set
 * while playing and cleared on stop, and that the loot box manager finds, hands out and removes
 * the nearest box, including one read back from an exported packet. Each test calls Start first,
 * because xUnit runs the collection's tests in any order and Start returns at once once the game
 * is already playing.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace ProjectB.Tests
{
    /// <summary>
    /// The assets the running game loaded (asset_def, asset_all), props, sounds and loot boxes.
    /// </summary>
    [Collection("Game")]
    public class AssetTests
    {
        /// <summary>
        /// Injected by xUnit from the "Game" collection fixture, so every test class in that
        /// collection drives the same GameManager.
        /// </summary>
        private readonly GameHarness m_harness;

        public AssetTests(GameHarness harness)
        {
            m_harness = harness;
        }

        [Fact]
        public void EachListedPropMaterialAndParticleIsFoundByItsHandle()
        {
            m_harness.Start();
            GameManager game = m_harness.Game;
            // Both lists are read from the content pipeline and checked as one sequence; a name
            // listed in both is simply checked twice.
            AssetData[] assets = game.Content.Load<AssetData[]>("asset_def")
                .Concat(game.Content.Load<AssetData[]>("asset_all")).ToArray();
            // The default material is used as a yardstick: a listed material other than mat_def
            // that comes back as this very object counts as not found.
            Material fallback = game.AssetDB.Get(new Handle<Material>("mat_def"));

            foreach (AssetData asset in assets)
            {
                string name = asset.AssetName;
                switch (asset.AssetType)
                {
                    case "prop":
                        // Types other than prop, material and particle fall through the switch
                        // unchecked.
                        Assert.Equal(name, game.AssetDB.Get(new Handle<Prop>(name)).Name);
                        break;
                    case "material":
                        Material material = game.AssetDB.Get(new Handle<Material>(name));
                        Assert.True(material != null && (name == "mat_def" || material != fallback), name);
                        break;
                    case "particle":
                        Assert.True(game.AssetDB.Get(new Handle<ParticleType>(name)) != null, name);
                        break;
                }
            }
            // Without this, lists holding none of the three types would let the loop pass without
            // checking anything; Distinct then OrderBy puts the types in alphabetical order to
            // match the expected array.
            Assert.Equal(new[] { "material", "particle", "prop" },
                assets.Select(a => a.AssetType).Where(t => t == "prop" || t == "material" || t == "particle").Distinct().OrderBy(t => t));
        }

        [Fact]
        public void PropFromTheFactoryCarriesItsMaterialAndBounds()
        {
            m_harness.Start();
            GameManager game = m_harness.Game;

            PropEntity tree = game.PropFactory.Create(new Handle<Prop>("prp_tree"));
            PropEntity unknown = game.PropFactory.Create(new Handle<Prop>("prp_no_such_thing"));

            Assert.Equal(new Handle<Material>("mat_tree"), tree.Prop.Material);
            Assert.NotNull(game.AssetDB.Get(tree.Prop.Material));
            // The radius is compared exactly, so the prop's bound must come out as 4 with no
            // rounding.
            Assert.Equal(4f, tree.Bound.Radius);
            // A handle naming no loaded prop still yields an entity, and it must carry the prp_def
            // prop.
            Assert.Equal("prp_def", unknown.Prop.Name);
        }

        [Fact]
        public void SoundPlayedByNamePlaysUntilStopped()
        {
            m_harness.Start();
            SoundManager sounds = m_harness.Game.Sounds;
            // The sound is named through a string handle; StopSound takes the same handle, not the
            // cue, and must still clear the cue the ref argument was given.
            Handle<string> market = m_harness.Game.Strings.Add("snd_market");
            CueHandle cue = new CueHandle();

            sounds.PlaySound(market, sounds.VOLUME_2D, true, ref cue);
            Assert.NotNull(cue.Cue);
            sounds.StopSound(market);

            Assert.Null(cue.Cue);
        }

        [Fact]
        public void LootBoxNearestTheShipGivesItsContentsOnceAndSurvivesAPacket()
        {
            m_harness.Start();
            GameManager game = m_harness.Game;
            LootBoxManager boxes = new LootBoxManager(game.PropFactory);
            // DefaultLoot is read twice and both copies are filled; the last assert then requires
            // that neither fill reached DefaultLoot itself, so each read must give an independent
            // box and LootCount array.
            LootBox near = LootBox.DefaultLoot;
            near.Location = new WorldLocation(40, new Vector3(10f, 0f, 0f));
            near.LootCount[(int)Loot.Spices] = 3;
            LootBox far = LootBox.DefaultLoot;
            far.Location = new WorldLocation(40, new Vector3(300f, 0f, 0f));
            far.LootCount[(int)Loot.Ore] = 5;
            // The near box reaches the manager only through Export and the BinaryReader overload
            // of AddLootBox, so matching counts later prove the packet round trip.
            System.IO.MemoryStream packet = new System.IO.MemoryStream();
            near.Export(new System.IO.BinaryWriter(packet));
            packet.Position = 0;
            boxes.AddLootBox(far);
            boxes.AddLootBox(new System.IO.BinaryReader(packet));
            // Both boxes share location 40; the ship sits 10 units from the near box and 300 from
            // the far one.
            WorldLocation ship = new WorldLocation(40, Vector3.Zero);

            Assert.True(boxes.IsNearLootBox(ship));
            Assert.Equal(near.LootCount, boxes.GetLootBox(ship).LootCount);
            boxes.RemoveNearestLootBox(ship);
            Assert.False(boxes.IsNearLootBox(ship));
            // After the near box is removed the ship is no longer near any box, yet GetLootBox
            // still returns the far one, so it picks the nearest box whatever its distance.
            Assert.Equal(far.LootCount, boxes.GetLootBox(ship).LootCount);
            Assert.True(LootBox.DefaultLoot.IsEmpty);
        }
    }
}
