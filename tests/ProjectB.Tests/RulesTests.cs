/*
 * Checks the game's rules without running the game. Each test builds a map, location, crew member,
 * captain, ship side or rectangle directly, calls its methods and compares the results with worked
 * values. The tests share no state. The helper IslandNames turns a generated map into an ordered
 * list of island names, so two maps can be compared by their names as well as by their section
 * types.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace ProjectB.Tests
{
    /// <summary>
    /// The game's pure rules: the world map, locations, crew, loot, collision bounds, tags and prices.
    /// </summary>
    public class RulesTests
    {
        private static List<string> IslandNames(WorldMap map)
        {
            // Walks every section index in order and names only the islands, so the list depends
            // on both the layout and the seed, and its order follows section index.
            return Enumerable.Range(0, WorldMap.MapSectionCount)
                .Where(i => WorldMap.IsIsland(map.Map[i]))
                .Select(i => SectorName.GetName(i, map.Map[i]))
                .ToList();
        }

        [Fact]
        public void SameSeedGivesSameMapAndNamesAndAnotherSeedOthers()
        {
            WorldMap map = new WorldMap();
            map.GenerateMap(7);
            // Copied so that regenerating the same WorldMap below cannot change the values being
            // compared.
            List<SectionType> first = new List<SectionType>(map.Map);
            List<string> firstNames = IslandNames(map);

            map.GenerateMap(8);
            List<SectionType> other = new List<SectionType>(map.Map);
            List<string> otherNames = IslandNames(map);

            // Seed 7 on the same object must reproduce the first map and names exactly, so nothing
            // left over from the seed-8 run may affect generation.
            map.GenerateMap(7);
            Assert.Equal(first, map.Map);
            Assert.Equal(firstNames, IslandNames(map));
            Assert.NotEqual(first, other);
            Assert.NotEqual(firstNames, otherNames);
            Assert.Contains(SectionType.GeneratedIslandAlpha, first);
            // Faction1Base and Faction2Base are section indices. Base1 belongs to Alpha and BaseA
            // to Beta, as the layout test also checks.
            Assert.Equal(SectionType.Base1, map.Map[map.Faction1Base]);
            Assert.Equal(SectionType.BaseA, map.Map[map.Faction2Base]);
        }

        [Fact]
        public void LayoutParsesToSixteenBySixteenWithTheBasesWhereDrawn()
        {
            List<SectionType> layout = WorldMapLayoutParser.ParseWorldMapLayout(WorldMapLayoutParser.WorldMapLayout);

            // Indices are row * 16 + column. For example, 14 is row 0, column 14, and 7 * 16 + 7 =
            // 119 is row 7, column 7.
            Assert.Equal(WorldMap.MapSectionCount, layout.Count);
            Assert.Equal(SectionType.Base2, layout[14]);
            Assert.Equal(SectionType.GreatStorm, layout[15]);
            Assert.Equal(SectionType.BaseA, layout[7 * 16 + 7]);
            Assert.Equal(SectionType.Base1, layout[8 * 16 + 8]);
            Assert.Equal(SectionType.BaseB, layout[15 * 16 + 1]);
            Assert.Equal(Faction.Alpha, WorldMap.FactionFromSection(SectionType.Base1));
            Assert.Equal(Faction.Beta, WorldMap.FactionFromSection(SectionType.BaseA));
        }

        [Fact]
        public void DiscoveryRevealsTheHomeWatersAndExploresOnlyTheOwnBase()
        {
            WorldMap map = new WorldMap();
            map.GenerateMap(7);
            // Beta's base is Faction2Base, so only that section counts as explored. Alpha's base
            // is revealed without being explored, and corner section 0 stays hidden.
            map.InitDiscovery(Faction.Beta);

            Assert.True(map.Revealed[map.Faction1Base]);
            Assert.True(map.Explored[map.Faction2Base]);
            Assert.False(map.Explored[map.Faction1Base]);
            Assert.False(map.Revealed[0]);
        }

        [Fact]
        public void LocationMovedAcrossSectionBordersWrapsRoundTheWorld()
        {
            // Column 15 is the last of the 16, so any step east must wrap to column 0.
            WorldLocation loc = new WorldLocation(15, 3, Vector3.Zero);

            // Moving 600 in X and -700 in Y crosses one border on each axis. X wraps column 15 to
            // 0, negative Y steps J from 3 to 4, and each crossing shifts the position by one
            // 1024-unit section, giving (-424, 324, 2). The call returns true because the section
            // changed.
            Assert.True(loc.UpdateRelativePosAndSection(new Vector3(600f, -700f, 2f)));

            Assert.Equal(0, loc.SectionIdxI);
            Assert.Equal(4, loc.SectionIdxJ);
            Assert.Equal(new Vector3(600f - 1024f, -700f + 1024f, 2f), loc.PositionInSection);
            // A position already inside the section returns false. The argument replaces the
            // stored position rather than adding to it, since the neighbour check below expects
            // (10, 10, 0).
            Assert.False(loc.UpdateRelativePosAndSection(new Vector3(10f, 10f, 0f)));
            // Seen from column 15 of the same row, column 0 lies one section east across the wrap,
            // so X is 1024 + 10.
            Vector3 fromNeighbour = new WorldLocation(15, 4, Vector3.Zero).RelativePositionWrap(loc);
            Assert.Equal(new Vector3(1034f, 10f, 0f), fromNeighbour);
        }

        [Fact]
        public void LocationSurvivesAPacket()
        {
            WorldLocation loc = new WorldLocation(37, new Vector3(123.5f, -300.25f, 2f));
            MemoryStream stream = new MemoryStream();
            loc.Export(new BinaryWriter(stream));
            // The stream is rewound so the reader starts at the first byte that Export wrote.
            stream.Position = 0;

            WorldLocation read = new WorldLocation(new BinaryReader(stream));

            Assert.Equal(37, read.SectionIdx);
            Assert.Equal(loc.SectionPosInSectionUnits, read.SectionPosInSectionUnits);
            Assert.Equal(loc.PositionInSection, read.PositionInSection);
        }

        [Fact]
        public void CrewMemberIsGeneratedForTheLevelWithAFreeName()
        {
            CrewMember first = CrewMember.GenerateRandom(1234, new List<string>(), 5, 5);
            // The same seed must give the same level. The first name is passed in upper case as
            // taken and must still be avoided, so the taken-name check is expected to ignore case.
            CrewMember again = CrewMember.GenerateRandom(1234, new List<string> { first.Name.ToUpperInvariant() }, 5, 5);

            // For these arguments, every one of the five stats is expected to lie between 5 and
            // 10.
            foreach (int stat in new[] { first.Ferocity, first.Intelligence, first.Agility, first.Serenity, first.Guile })
            {
                Assert.InRange(stat, 5, 10);
            }
            Assert.Equal(first.Level, again.Level);
            Assert.NotEqual(first.Name, again.Name);
            Assert.Equal(CrewMember.MaxHealth, first.Health);
            Assert.InRange(first.Morale, 0.5f, 25f);
        }

        [Fact]
        public void CrewMemberGainsAStatPointPerFiftyExperience()
        {
            // A null list of taken names is accepted.
            CrewMember crew = CrewMember.GenerateRandom(99, null, 5, 5);
            int level = crew.Level;

            crew.AddExperience(30);
            crew.AddExperience(30);
            crew.AddExperience(100);

            // The 160 points bring three levels at one per 50, whether they arrive as 30s or as a
            // single 100. Experience keeps the whole total rather than the remainder.
            Assert.Equal(level + 3, crew.Level);
            Assert.Equal(160, crew.Experience);
        }

        [Fact]
        public void CrewMemberKnockedOutAtNoHealthUntilHealedPastAQuarter()
        {
            CrewMember crew = new CrewMember();
            crew.Morale = 50f;

            // Losing more than full health knocks the crew member out and costs 10 of the 50
            // morale.
            crew.ChangeHealth(-150);
            Assert.True(crew.KnockedOut);
            Assert.Equal(40f, crew.Morale);
            // Healing 20 is not enough to rise again, but 10 more is, so the threshold lies
            // between these two totals.
            crew.ChangeHealth(20);
            Assert.True(crew.KnockedOut);
            crew.ChangeHealth(10);
            Assert.False(crew.KnockedOut);
        }

        [Fact]
        public void LootRollGivesEveryTradeGoodAndNoWeapons()
        {
            HashSet<Loot> rolled = new HashSet<Loot>();
            // 500 rolls make it very unlikely that any of the 8 goods is missed, and the set keeps
            // each distinct value once.
            for (int i = 0; i < 500; i++)
            {
                rolled.Add(LootTable.RandomLoot());
            }

            Assert.Equal(8, rolled.Count);
            // Every roll must fall between Ore and Spices in enum order, a range the test expects
            // to hold the eight goods and no weapons.
            Assert.All(rolled, loot => Assert.InRange((int)loot, (int)Loot.Ore, (int)Loot.Spices));
        }

        [Fact]
        public void LootIsCheapestWhereItIsPlentiful()
        {
            WorldLocation home = new WorldLocation(8, 8, Vector3.Zero);
            WorldLocation far = new WorldLocation(0, 0, Vector3.Zero);

            // At section (8, 8) ore costs exactly half its base price, by integer division. At the
            // corner (0, 0) it costs more than base.
            Assert.Equal(LootTable.GetBasePrice(Loot.Ore) / 2, LootTable.GetPrice(Loot.Ore, ref home));
            Assert.True(LootTable.GetPrice(Loot.Ore, ref far) > LootTable.GetBasePrice(Loot.Ore));
        }

        [Fact]
        public void ShipBoundsOverlapARectangleOrNot()
        {
            // A pier 8 wide and 20 long, turned a quarter round: it runs along X from 90 to 110.
            OrientedRectangle pier = new OrientedRectangle(4f, 10f,
                Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.PiOver2), new Vector3(100f, 0f, 0f));
            Vector3 push;

            // A circle at y = 6 with radius 3 reaches down to y = 3, inside the pier's edge at y =
            // 4. The expected push points outward along +Y.
            Assert.True(pier.Intersects(new Vector3(100f, 6f, 0f), 3f, out push));
            Assert.Equal(1f, push.Y, 3);
            // A circle at x = 111.5 with radius 2 reaches back to 109.5, past the pier's end at
            // 110. The push is expected along +X.
            Assert.True(pier.Intersects(new Vector3(111.5f, 0f, 0f), 2f, out push));
            Assert.Equal(1f, push.X, 3);
            // A circle at y = 8 with radius 3 stops at y = 5, one unit short of the edge. The
            // circle at (113, 5) with radius 2 is about 3.16 from corner (110, 4), so it misses
            // too.
            Assert.False(pier.Intersects(new Vector3(100f, 8f, 0f), 3f, out push));
            Assert.False(pier.Intersects(new Vector3(113f, 5f, 0f), 2f, out push));
        }

        [Fact]
        public void TaggedTargetIsTaggedOnceAndForgottenAfterThreeMinutes()
        {
            Tagger tags = new Tagger();
            RunTime runTime = new RunTime();
            // The run time advances by 100. The tag must survive the first Tagger.Update and be
            // gone after the second, since 200 is past the three minutes.
            runTime.Update(100f);

            Assert.True(tags.Add(new GlobalID(5)));
            // Adding an ID that is already tagged returns false.
            Assert.False(tags.Add(new GlobalID(5)));
            tags.Update(runTime);
            Assert.True(tags.IsTagged(new GlobalID(5)));
            tags.Update(runTime);
            Assert.False(tags.IsTagged(new GlobalID(5)));
        }

        [Fact]
        public void PricesFollowTheGameValues()
        {
            // Levels 0, 1 and 2 need 1000, 1500 and 1750, so the steps halve from 500 to 250.
            Assert.Equal(new[] { 1000, 1500, 1750 }, new[] { 0, 1, 2 }.Select(GameValues.NextLevelExperience));
            Assert.Equal(50, GameValues.SpellCost(5, 0f));
            Assert.Equal(350, GameValues.SpellCost(6, 0f));
            // A bonus of 1 takes a quarter off and truncates: 350 * 0.75 = 262.5 gives 262, and
            // 451 * 0.75 = 338.25 gives 338.
            Assert.Equal(262, GameValues.SpellCost(6, 1f));
            Assert.Equal(451, GameValues.CrewCost(10, 9, 0f));
            Assert.Equal(338, GameValues.CrewCost(10, 9, 1f));
            Assert.Equal(50, GameValues.DrinkCost(4, 0f));
            // The trade price follows the same rule: 1000 * 0.75 = 750.
            Assert.Equal(750, GameValues.TradePrice(1000, 1f));
        }

        [Fact]
        public void ShipSideTakesDamageThroughItsArmourAndIsRepairedToFull()
        {
            // The side has 250 health and an armour value of 1.25 that divides incoming damage.
            ShipSideStats side = new ShipSideStats(250f, 1.25f);

            // 125 / 1.25 = 100 damage is taken and returned, leaving 150 health.
            Assert.Equal(100f, side.Damage(125f), 3);
            Assert.Equal(150f, side.Health, 3);
            // Damage is capped at the remaining health, so 1000 only removes the last 150.
            Assert.Equal(150f, side.Damage(1000f), 3);
            // Repair is capped at the full 250 however much is offered, which brings the side back
            // to 100 percent.
            Assert.Equal(250f, side.Repair(400f), 3);
            Assert.Equal(1f, side.HealthPercent, 3);
        }

        [Fact]
        public void NewCaptainHasACatamaranCrewedNestByNestWithUniqueNames()
        {
            Character captain = new Character(Guild.Explorer, "Ada", Faction.Alpha);

            // A new captain owns exactly one ship, a catamaran.
            ShipSpec ship = Assert.Single(captain.Ships);
            Assert.Equal(ShipClass.Catamaran, ship.Class);
            Assert.Equal(ship.NestCount, captain.CrewCount);
            // Crew IDs run 0 to NestCount - 1, one per nest in order.
            Assert.Equal(Enumerable.Range(0, ship.NestCount), ship.CrewMemberID);
            Assert.Equal(captain.CrewCount, captain.CrewNames.Distinct().Count());
            // The new crew includes a Doctor hero, while the test below shows there is no First
            // hero.
            Assert.True(captain.HeroExists(Character.CrewPositions.Doctor));
        }

        [Fact]
        public void CaptainKeepsAtMostEightShipsAndOneHeroPerCrewMember()
        {
            Character captain = new Character(Guild.Explorer, "Ada", Faction.Alpha);
            for (int i = 0; i < 10; i++)
            {
                // Ten galleons are offered, but only up to MaxShips are kept.
                captain.AddShip(ShipSpec.CreateShip(ShipClass.Galleon, null));
            }

            Assert.True(captain.SetHero(Character.CrewPositions.Doctor, 0));
            // An ID equal to CrewCount is one past the last crew member, so the call fails and
            // leaves First unset.
            Assert.False(captain.SetHero(Character.CrewPositions.First, captain.CrewCount));

            Assert.Equal(Character.MaxShips, captain.Ships.Count);
            Assert.False(captain.HeroExists(Character.CrewPositions.First));
            Assert.Equal(0, captain.HeroMemberID[(int)Character.CrewPositions.Doctor]);
        }

        [Fact]
        public void NestUpgradeTakesItsGunFromTheBankAndReturnsTheOldOne()
        {
            Character captain = new Character(Guild.Marauder, "Ada", Faction.Alpha);
            ShipSpec ship = captain.Ships[0];
            // The bank starts with one Armor and no Bombard for this guild.
            captain.LootBank(PlayerItems.Armor, 1);

            captain.SetNestType(ship, NestType.Armor, 3);
            // Without a Bombard in the bank this change is refused, and nest 0 stays an
            // InfantryNest.
            captain.SetNestType(ship, NestType.Bombard, 0);

            Assert.Equal(NestType.Armor, ship.NestTypes[3]);
            // Nest 3 held a cannon. The upgrade puts that cannon into the bank and uses up the one
            // Armor.
            Assert.Equal(1, captain.LootBank(PlayerItems.Cannon));
            Assert.Equal(0, captain.LootBank(PlayerItems.Armor));
            Assert.Equal(NestType.InfantryNest, ship.NestTypes[0]);
        }

        [Fact]
        public void BiggerShipsCarryMoreGunsAndCargoAndCostMore()
        {
            ShipSpec[] ships = new[] { ShipClass.Catamaran, ShipClass.Frigate, ShipClass.Galleon }
                .Select(c => ShipSpec.CreateShip(c, null)).ToArray();
            int[] prices = ships.Select(s => ShipSpec.ShipPrices[(int)s.Class]).ToArray();

            // Nest counts rise by two per class: 4, 6 and 8.
            Assert.Equal(new[] { 4, 6, 8 }, ships.Select(s => s.NestCount));
            Assert.True(prices[0] < prices[1] && prices[1] < prices[2]);
            Assert.True(ShipSpec.ShipCargoCapacity[(int)ShipClass.Catamaran] < ShipSpec.ShipCargoCapacity[(int)ShipClass.Galleon]);
            Character merchant = new Character(Guild.Merchant, "Ada", Faction.Alpha);
            // A merchant's trade bonus must bring even the cheapest ship below its list price.
            Assert.True(GameValues.TradePrice(prices[0], merchant.CaptainTradeBonus) < prices[0]);
        }
    }
}
