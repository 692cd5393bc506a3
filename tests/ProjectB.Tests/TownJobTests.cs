/*
 * Drives the town screens of a docked ship by key presses through the shared harness, and reads
 * the screens' private state by reflection to check where a menu has got to. AtSea brings the game
 * to a captain at sea with no overlay open, creating a captain through the menu when the profile
 * is still the default. Docked builds on AtSea: it refits and respawns the ship, then presses S
 * until the ship is docked with the town menu (QuestOverlay) up. Most tests record credit, cargo,
 * stock or crew, navigate with arrows and Enter, compare afterwards and call AtSea to leave.
 * Dispose restores trial mode after each test. A few tests call Character and Town directly
 * without any screen.
 */
using System;
using System.Reflection;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace ProjectB.Tests
{
    /// <summary>Docked at a friendly town (QuestOverlay, BazaarScreen, PlazaScreen, ShipLoadoutScreen).</summary>
    [Collection("Game")]
    public class TownJobTests : IDisposable
    {
        private readonly GameHarness m_harness;

        public TownJobTests(GameHarness harness)
        {
            m_harness = harness;
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test on its own instance; this undoes AtSea turning
            // trial mode off.
            Guide.IsTrialMode = true;
        }

        private GameManager Game
        {
            get { return m_harness.Game; }
        }

        private Character Captain
        {
            get { return Game.World.Player.Character; }
        }

        private Town Town
        {
            get { return Game.World.CurrentSector.Town; }
        }

        /// <summary>
        /// Reads a non-public instance field by name. GetField returns null for an unknown name,
        /// and the GetValue call then throws. Private fields declared on a base class are not found
        /// this way.
        /// </summary>
        internal static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// The quest overlay keeps each market screen in a private field: "m_bazaar", "m_plaza" or
        /// "m_shipYard".
        /// </summary>
        internal static Scenario Market(GameManager game, string name)
        {
            return (Scenario)Field(game.Scenarios.QuestOverlay, name);
        }

        private bool Open(string market)
        {
            // A market is open when its screen's public Closed field is false.
            return !(bool)Market(Game, market).GetType().GetField("Closed").GetValue(Market(Game, market));
        }

        /// <summary>
        /// A captain exists and is at sea with no overlay open: the menu's New Captain, then the sailing lesson's
        /// skip (Tutorialed, respawn at the nearest friendly port).
        /// </summary>
        internal static void AtSea(GameHarness harness)
        {
            GameManager game = harness.Game;
            harness.Start();
            // The trial nag would take the A presses meant for the markets; Dispose puts the trial back.
            Guide.IsTrialMode = false;
            // Only a default profile has no captain yet. Enter is pressed every 30 frames, up to
            // 20 times, until the on-screen keyboard appears.
            if (game.Profile.Default)
            {
                // the menu takes A once it has come up
                for (int i = 0; i < 20 && !Guide.IsVisible; ++i)
                {
                    harness.Frames(30);
                    harness.Press(Keys.Enter);
                }
                Assert.True(Guide.IsVisible);
                // Typing goes straight into the Guide's text input; '\r' with Enter submits the
                // name.
                foreach (char c in "Chandler")
                {
                    Guide.OnTextInput(c, Keys.None);
                }
                Guide.OnTextInput('\r', Keys.Enter);
                harness.Frames(5);
                // Three Downs then Enter pick the entry the menu offers after naming; the wait
                // ends once the profile is no longer the default.
                harness.Press(Keys.Down);
                harness.Press(Keys.Down);
                harness.Press(Keys.Down);
                harness.Press(Keys.Enter);
                harness.RunUntil(() => !game.Profile.Default, 30);
            }
            // Each round holds Back for 30 frames to close one overlay, up to 10 rounds, until
            // neither overlay is active.
            for (int i = 0; i < 10 && (game.Scenarios.QuestOverlayActive || game.Scenarios.OverlayActive); ++i)
            {
                harness.Hold(Keys.Back, 30);
                harness.Frames(5);
            }
            Assert.False(game.Scenarios.QuestOverlayActive);
            if (!game.World.Player.Character.Tutorialed)
            {
                // Skipping the lesson: marking it done and respawning with a null town sends the
                // ship to the nearest friendly port. The 150 frames let the respawn settle.
                game.World.Player.Character.Tutorialed = true;
                WorldUpdate.RespawnAtPort(game, game.World, null);
                harness.Frames(150);
            }
        }

        /// <summary>
        /// A sound ship at a friendly dock, whatever an earlier test left of it (fitted anew and redeployed, as the
        /// shipyard's Deploy does), and the town's markets open (QuestOverlay button).
        /// </summary>
        internal static void Docked(GameHarness harness)
        {
            GameManager game = harness.Game;
            AtSea(harness);
            Ship ship = game.World.Player.Ship;
            // Refitting with the ship's own spec repairs whatever an earlier test did to it before
            // the redeploy.
            ship.SetSpecs(game.PropFactory, ship.Spec, game.World.Cloth);
            WorldUpdate.RespawnAtPort(game, game.World, null);
            harness.Frames(10);
            // Up to four rounds of S until the ship docks. If S brought up something other than
            // the town menu and the ship isn't looting, Back clears it for the next try.
            for (int i = 0; i < 4 && ship.State != ShipState.Docked; ++i)
            {
                harness.Press(Keys.S);
                if (ship.State == ShipState.Looting)
                {
                    // flotsam of an earlier redeploy lies at the dock: take it aboard first
                    harness.Press(Keys.Enter);
                }
                else if (!game.Scenarios.QuestOverlayActive)
                {
                    harness.Press(Keys.Back);
                }
            }
            Assert.True(game.Scenarios.QuestOverlayActive);
            Assert.Equal(ShipState.Docked, ship.State);
        }

        /// <summary>Presses the key until the screen's field reads the wanted state (held keys scroll on).</summary>
        private void Reach(string market, string field, string state, Keys key)
        {
            object screen = Market(Game, market);
            // The field's ToString is compared, so state is an enum member's name such as
            // "Purchase" or a bool's "True". There are at most four taps before the assertion.
            for (int i = 0; i < 4 && Field(screen, field).ToString() != state; ++i)
            {
                // a one-frame tap: a longer hold scrolls a two-item list round to where it was
                m_harness.Hold(key, 1);
                m_harness.Frames(3);
            }
            Assert.Equal(state, Field(screen, field).ToString());
        }

        /// <summary>Moves the world clock an hour at a time (as time passes) until the town is in the wanted light.</summary>
        private void WaitFor(Func<EnvironmentSystem, bool> light)
        {
            EnvironmentSystem env = Game.World.EnvironmentSystem;
            long hour = TimeSpan.TicksPerHour;
            // Each round jumps the synced clock two hours past host time and waits for the
            // environment's light change to finish animating. 24 rounds cover two full days.
            for (int i = 0; i < 24 && !light(env); ++i)
            {
                Game.SetSync(Game.RunTime.HostTime.Ticks + 2 * hour);
                m_harness.Frames(2);
                m_harness.RunUntil(() => !Game.World.EnvRunTime.Animating, 60);
                m_harness.Frames(2);
            }
            Assert.True(light(env));
        }

        [Fact]
        public void ChoosesAMarketAndOpensIt()
        {
            Docked(m_harness);

            // From the town menu, Right then Enter opens the bazaar, Down then Enter the plaza,
            // and Left then Enter the shipyard. Back closes each market and returns to the menu.
            m_harness.Press(Keys.Right);
            m_harness.Press(Keys.Enter);
            Assert.True(Open("m_bazaar"));
            m_harness.Press(Keys.Back);
            Assert.False(Open("m_bazaar"));

            m_harness.Press(Keys.Down);
            m_harness.Press(Keys.Enter);
            Assert.True(Open("m_plaza"));
            m_harness.Press(Keys.Back);

            m_harness.Press(Keys.Left);
            m_harness.Press(Keys.Enter);
            Assert.True(Open("m_shipYard"));
            m_harness.Press(Keys.Back);
            Assert.False(Open("m_shipYard"));
            Assert.True(Game.Scenarios.QuestOverlayActive);

            // A last Back leaves the town menu and undocks; the ship goes back to Normal.
            m_harness.Press(Keys.Back);
            Assert.False(Game.Scenarios.QuestOverlayActive);
            Assert.Equal(ShipState.Normal, Game.World.Player.Ship.State);
        }

        [Fact]
        public void BuysAndSellsGoodsAtTheBazaar()
        {
            Docked(m_harness);
            // At least 500 credit so the purchase isn't refused for credit. Price and stock are
            // read before buying because the town's price follows its stock.
            Captain.Credit = Math.Max(Captain.Credit, 500);
            PlayerInstance player = Game.World.Player;
            int credit = Captain.Credit;
            int texts = player.LootPlayer(PlayerItems.Texts);
            int stock = Town.Store[(int)Loot.Texts];
            int price = Town.GetPurchasePrice(Loot.Texts);

            // Enter opens the bazaar, a second Enter goes into its goods, and Reach taps Right
            // until the mode is Purchase; the final Enter buys one Texts.
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Enter);
            Reach("m_bazaar", "m_goodsMode", "Purchase", Keys.Right);
            m_harness.Press(Keys.Enter);

            Assert.Equal(texts + 1, player.LootPlayer(PlayerItems.Texts));
            Assert.Equal(credit - price, Captain.Credit);
            Assert.Equal(stock - 1, Town.Store[(int)Loot.Texts]);

            // The trade-in price is read after the purchase, with stock one lower; it must be
            // below the purchase price at that same stock.
            int tradeIn = Town.GetTradeInPrice(Loot.Texts);
            Assert.True(tradeIn < Town.GetPurchasePrice(Loot.Texts));
            Reach("m_bazaar", "m_goodsMode", "TradeIn", Keys.Left);
            m_harness.Press(Keys.Enter);

            // Selling the item back restores the cargo and the town's stock, but credit ends at
            // credit - price + tradeIn: the trade loses the price difference.
            Assert.Equal(texts, player.LootPlayer(PlayerItems.Texts));
            Assert.Equal(credit - price + tradeIn, Captain.Credit);
            Assert.Equal(stock, Town.Store[(int)Loot.Texts]);
            // Back at sea, so the next test doesn't start inside the bazaar.
            AtSea(m_harness);
        }

        [Fact]
        public void APurchaseBeyondCreditOrHoldIsRefused()
        {
            Docked(m_harness);
            PlayerInstance player = Game.World.Player;
            int texts = player.LootPlayer(PlayerItems.Texts);
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Enter);
            Reach("m_bazaar", "m_goodsMode", "Purchase", Keys.Right);

            // One credit short of the price: the purchase must be refused, leaving cargo and
            // credit unchanged.
            Captain.Credit = Town.GetPurchasePrice(Loot.Texts) - 1;
            m_harness.Press(Keys.Enter);
            Assert.Equal(texts, player.LootPlayer(PlayerItems.Texts));
            Assert.Equal(Town.GetPurchasePrice(Loot.Texts) - 1, Captain.Credit);

            Captain.Credit = 100000;
            int room = 0;
            // Fills the hold directly for as long as the ship accepts one more Texts, counting the
            // items added, so plenty of credit can't buy past a full hold.
            while (player.Ship.LootShipValidChange(PlayerItems.Texts, 1))
            {
                player.Ship.LootShip(PlayerItems.Texts, 1);
                ++room;
            }
            m_harness.Press(Keys.Enter);
            // LootPlayer is expected to include the items just loaded into the ship's hold.
            Assert.Equal(texts + room, player.LootPlayer(PlayerItems.Texts));
            Assert.Equal(100000, Captain.Credit);
            // Takes the filler back out so later tests see the hold as before.
            player.Ship.LootShip(PlayerItems.Texts, -room);
            AtSea(m_harness);
        }

        [Fact]
        public void SellsMapDataAtTheAthenaeum()
        {
            AtSea(m_harness);
            WaitFor(env => env.DayIntensity <= 0.998f);
            Docked(m_harness);
            bool[] explored = Game.World.Map.Explored;
            int marked = 0;
            // Marks up to three unexplored map sections as explored in place, so the map data has
            // something new to sell.
            for (int i = 0; i < explored.Length && marked < 3; ++i)
            {
                if (!explored[i])
                {
                    explored[i] = true;
                    ++marked;
                }
            }
            int credit = Captain.Credit;

            m_harness.Press(Keys.Enter);
            // Enter opens the bazaar; Reach then moves its menu to Info, enters it, chooses
            // SellMap and brings up the sale confirmation.
            Reach("m_bazaar", "m_modeSelect", "Info", Keys.Down);
            Reach("m_bazaar", "m_mode", "Info", Keys.Enter);
            Reach("m_bazaar", "m_infoState", "SellMap", Keys.Enter);
            Reach("m_bazaar", "m_infoConfirmSale", "True", Keys.Enter);
            // Nothing is paid until the confirmation is accepted by the next Enter.
            Assert.Equal(credit, Captain.Credit);
            m_harness.Press(Keys.Enter);

            Assert.True(Captain.Credit > credit);
            int count = 0;
            foreach (bool e in explored)
            {
                count += e ? 1 : 0;
            }
            // After the sale, the town's discovery count equals the number of explored sections
            // minus one.
            Assert.Equal(count - 1, Town.MapDiscoveryCount);

            credit = Captain.Credit;
            // Selling again straight away must pay nothing.
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Enter);
            Assert.Equal(credit, Captain.Credit);
            AtSea(m_harness);
        }

        [Fact]
        public void LearnsACommandAtTheAcademy()
        {
            AtSea(m_harness);
            // WaitFor lets the town reach daylight, with night intensity under 0.1, before
            // docking.
            WaitFor(env => env.NightIntensity < 0.1f);
            Docked(m_harness);
            Assert.Equal(Game.World.Player.Faction, Town.Faction);
            SpellCaster caster = Captain.SpellCaster;
            // Experience is added 100 at a time until at least one spell is ready to learn.
            while (Captain.SpellsReadyToLearn == 0)
            {
                Captain.AddExperience(100, Game.Scenarios.SpellLog, Game.World.Player, Game.World.SpellMan);
            }
            Captain.Credit = Math.Max(Captain.Credit, 5000);
            int known = caster.SpellsKnown.Count;
            int credit = Captain.Credit;

            m_harness.Press(Keys.Down);
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Enter);
            object plaza = Market(Game, "m_plaza");
            // Down is pressed up to 20 times until the selection index reaches the count of known
            // spells. Two Enters then learn the selected spell.
            for (int i = 0; i < 20 && (int)Field(plaza, "m_spellSelected") < known; ++i)
            {
                m_harness.Press(Keys.Down);
            }
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Enter);

            Assert.Equal(known + 1, caster.SpellsKnown.Count);
            Assert.True(Captain.Credit < credit);
            AtSea(m_harness);
        }

        [Fact]
        public void BuysTheCrewARound()
        {
            Docked(m_harness);
            Captain.Credit = Math.Max(Captain.Credit, 500);
            PlayerInstance player = Game.World.Player;
            // The expected cost of a round depends on the crew aboard and the captain's trade
            // bonus, read before anything changes.
            int cost = GameValues.DrinkCost(Captain.ShipCrewCount(player), Captain.CaptainTradeBonus);
            int credit = Captain.Credit;

            m_harness.Press(Keys.Down);
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Right);
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Up);
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Enter);

            // Availability flags are read from the plaza after the purchase. The credit check
            // applies only when either flag is still set, while food must no longer be available.
            bool food = (bool)Field(Market(Game, "m_plaza"), "m_foodAvailable");
            bool drink = (bool)Field(Market(Game, "m_plaza"), "m_drinkAvailable");
            if (food || drink)
            {
                Assert.Equal(credit - cost, Captain.Credit);
            }
            Assert.False(food);
            AtSea(m_harness);
        }

        [Fact]
        public void HiresARecruitAtNight()
        {
            AtSea(m_harness);
            // Recruits are sought after dark, so the clock is moved until day intensity is below
            // 0.5.
            WaitFor(env => env.DayIntensity < 0.5f);
            Docked(m_harness);
            Captain.Credit = Math.Max(Captain.Credit, 100000);
            int crew = Captain.CrewCount;
            int credit = Captain.Credit;

            m_harness.Press(Keys.Down);
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Right);
            m_harness.Press(Keys.Enter);
            object plaza = Market(Game, "m_plaza");
            m_harness.Press(Keys.Down);
            int area = 0;
            // Tries up to three areas of the plaza. Enter talks to an area and is repeated up to
            // 40 times while the talk goes on. If the talk ends in HireView a recruit is on offer;
            // otherwise Down moves to the next area.
            for (; area < 3; ++area)
            {
                m_harness.Press(Keys.Enter);
                for (int i = 0; i < 40 && Field(plaza, "m_crewMode").ToString() == "HireTalk"; ++i)
                {
                    m_harness.Press(Keys.Enter);
                }
                if (Field(plaza, "m_crewMode").ToString() == "HireView")
                {
                    break;
                }
                m_harness.Press(Keys.Down);
            }
            Assert.Equal("HireView", Field(plaza, "m_crewMode").ToString());
            // The first Enter picks the recruit and the second confirms the hire, adding one crew
            // member and costing credit.
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Enter);

            Assert.Equal(crew + 1, Captain.CrewCount);
            Assert.True(Captain.Credit < credit);
            AtSea(m_harness);
        }

        [Fact]
        public void BuysACannonAtTheArmory()
        {
            AtSea(m_harness);
            WaitFor(env => env.NightIntensity < 0.1f);
            Docked(m_harness);
            Captain.Credit = Math.Max(Captain.Credit, 5000);
            int cannons = Captain.LootBank(PlayerItems.Cannon);
            int credit = Captain.Credit;
            // Expected price from the base 1500 and the captain's trade bonus, through the same
            // GameValues formula.
            int price = GameValues.TradePrice(1500, Captain.CaptainTradeBonus);

            m_harness.Press(Keys.Left);
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Right);
            m_harness.Press(Keys.Enter);
            Reach("m_shipYard", "m_buyMode", "Cannon", Keys.Right);
            m_harness.Press(Keys.Enter);
            // The first Enter only asks for confirmation; the cannon reaches the bank on the
            // second.
            Assert.Equal(cannons, Captain.LootBank(PlayerItems.Cannon));
            m_harness.Press(Keys.Enter);

            Assert.Equal(cannons + 1, Captain.LootBank(PlayerItems.Cannon));
            Assert.Equal(credit - price, Captain.Credit);
            AtSea(m_harness);
        }

        [Fact]
        public void RenamesAndDeploysAShip()
        {
            Docked(m_harness);
            ShipSpec spec = Game.World.Player.Ship.Spec;

            // Left, Enter opens the shipyard. The next keys reach the name entry and bring up the
            // on-screen keyboard.
            m_harness.Press(Keys.Left);
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Up);
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Enter);
            Assert.True(Guide.IsVisible);
            // Forty backspaces clear the old name before "Gull" is typed and submitted with '\r'.
            for (int i = 0; i < 40; ++i)
            {
                Guide.OnTextInput('\b', Keys.Back);
            }
            foreach (char c in "Gull")
            {
                Guide.OnTextInput(c, Keys.None);
            }
            Guide.OnTextInput('\r', Keys.Enter);
            m_harness.Frames(5);
            // The spec read before renaming is the one that changes, so renaming edits the current
            // ship's spec in place.
            Assert.Equal("Gull", spec.Name);

            // no ship is deployed in combat (30 s after the last hit taken, as from a town's guns)
            m_harness.RunUntil(() => !Game.World.Player.InCombat);
            // The town is kept to check that deploying leaves the ship in the same town, undocked
            // and still able to dock.
            Town town = Town;
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Enter);
            m_harness.Frames(10);
            Assert.False(Game.Scenarios.QuestOverlayActive);
            Assert.Same(town, Town);
            Assert.True(Game.World.Player.Ship.Dockable(Game.World));
            Assert.Equal("Gull", Game.World.Player.Ship.Spec.Name);
        }

        [Fact]
        public void FitsACannonToANest()
        {
            Docked(m_harness);
            ShipSpec spec = Game.World.Player.Ship.Spec;
            // Banks one cannon so there is stock to fit.
            Captain.LootBank(PlayerItems.Cannon, 1);

            m_harness.Press(Keys.Left);
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Down);
            m_harness.Press(Keys.Right);
            m_harness.Press(Keys.Enter);
            object yard = Market(Game, "m_shipYard");
            int nest = (int)Field(yard, "m_nestSelected");
            // If the chosen nest already holds a cannon, it is first set to an infantry nest so
            // that fitting a cannon is a real change.
            if (spec.NestTypes[nest] == NestType.Cannon)
            {
                Captain.SetNestType(spec, NestType.InfantryNest, nest);
            }
            int cannons = Captain.LootBank(PlayerItems.Cannon);
            m_harness.Press(Keys.Enter);
            // Right steps through nest types, up to 12 times, until Cannon is selected. Enter fits
            // it, taking one cannon from the bank.
            for (int i = 0; i < 12 && (NestType)Field(yard, "m_nestTypeSelected") != NestType.Cannon; ++i)
            {
                m_harness.Press(Keys.Right);
            }
            m_harness.Press(Keys.Enter);

            Assert.Equal(NestType.Cannon, spec.NestTypes[nest]);
            Assert.Equal(cannons - 1, Captain.LootBank(PlayerItems.Cannon));
            AtSea(m_harness);
        }

        /// <summary>Swapping a nest's arms for ones not in the bank neither loses nor mints a cannon.</summary>
        [Fact]
        public void NestSwapWithoutStockKeepsTheCannonCount()
        {
            Character captain = new Character(Guild.Merchant, "Quartermaster", Faction.Alpha);
            ShipSpec spec = captain.Ships[0];
            captain.LootBank(PlayerItems.Cannon, 1);
            captain.SetNestType(spec, NestType.Cannon, 0);
            Assert.Equal(NestType.Cannon, spec.NestTypes[0]);
            Assert.Equal(0, captain.LootBank(PlayerItems.Bombard));
            // The total of banked cannons plus cannon nests must survive two swaps to Bombard with
            // none in the bank.
            int cannons = Cannons(captain, spec);

            captain.SetNestType(spec, NestType.Bombard, 0);
            captain.SetNestType(spec, NestType.Bombard, 0);

            Assert.Equal(cannons, Cannons(captain, spec));
        }

        /// <summary>
        /// Banked cannons plus nests fitted with a cannon; for example, 2 in the bank and one
        /// cannon nest give 3.
        /// </summary>
        private static int Cannons(Character captain, ShipSpec spec)
        {
            int count = captain.LootBank(PlayerItems.Cannon);
            for (int i = 0; i < spec.NestCount; ++i)
            {
                count += spec.NestTypes[i] == NestType.Cannon ? 1 : 0;
            }
            return count;
        }

        [Fact]
        public void TownPricesFollowStockWithinTheirBounds()
        {
            AtSea(m_harness);
            Town town = Town;
            int price = town.TradePrice[(int)Loot.Grain];
            int stock = town.Store[(int)Loot.Grain];
            // A base trade price of 100 gives: stock 0 buys at 100 and trades in at 90; stock 20
            // buys at 80; stock 1000 bottoms out at 50; stock -1000 is capped at 300 with trade-in
            // 270.
            town.TradePrice[(int)Loot.Grain] = 100;

            town.Store[(int)Loot.Grain] = 0;
            Assert.Equal(100, town.GetPurchasePrice(Loot.Grain));
            Assert.Equal(90, town.GetTradeInPrice(Loot.Grain));
            town.Store[(int)Loot.Grain] = 20;
            Assert.Equal(80, town.GetPurchasePrice(Loot.Grain));
            town.Store[(int)Loot.Grain] = 1000;
            Assert.Equal(50, town.GetPurchasePrice(Loot.Grain));
            town.Store[(int)Loot.Grain] = -1000;
            Assert.Equal(300, town.GetPurchasePrice(Loot.Grain));
            Assert.Equal(270, town.GetTradeInPrice(Loot.Grain));

            // The town is shared with later tests, so its base price and stock are put back.
            town.TradePrice[(int)Loot.Grain] = price;
            town.Store[(int)Loot.Grain] = stock;
        }

        [Fact]
        public void CrewAndFleetStopAtTheirLimits()
        {
            Character captain = new Character(Guild.Merchant, "Bosun", Faction.Beta);
            // Copies the first crew member until the crew is full. One more add must leave the
            // count at MaxCrew; ships are checked the same way against MaxShips.
            while (captain.CrewCount < Character.MaxCrew)
            {
                CrewMember crew = captain.CrewMembers[0];
                captain.AddCrew(ref crew);
            }
            CrewMember extra = captain.CrewMembers[0];
            captain.AddCrew(ref extra);
            Assert.Equal(Character.MaxCrew, captain.CrewCount);

            while (captain.Ships.Count < Character.MaxShips)
            {
                captain.AddShip(ShipSpec.CreateDefault());
            }
            captain.AddShip(ShipSpec.CreateDefault());
            Assert.Equal(Character.MaxShips, captain.Ships.Count);
        }
    }
}
