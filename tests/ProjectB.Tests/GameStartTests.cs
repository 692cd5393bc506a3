/*
 * Checks that Start reaches the Started status with a generated world, a working save device and a
 * profile that was fresh at first start.
 */
using Xunit;

namespace ProjectB.Tests
{
    [Collection("Game")]
    public class GameStartTests
    {
        private readonly GameHarness m_harness;

        public GameStartTests(GameHarness harness)
        {
            m_harness = harness;
        }

        [Fact]
        public void StartsAsProgramDoesAndReachesTheWorld()
        {
            m_harness.Start();

            GameManager game = m_harness.Game;
            Assert.Equal(GameManager.GameStatus.Started, game.Status);
            Assert.True(game.World.Generated);
            Assert.True(game.GameSaves.DeviceOK);
            // The harness records this on the first Start only, so it holds even if another test
            // started the game earlier.
            Assert.True(m_harness.FirstStartDefault);
        }
    }
}
