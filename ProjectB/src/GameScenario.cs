/*
 * Base scenario type that keeps the GameManager passed at construction, for subclasses to use.
 */
namespace ProjectB
{
    public abstract class GameScenario : Scenario
    {
        private GameManager m_game;

        public GameScenario(GameManager game)
        {
            m_game = game;
        }

        public GameManager Game { get { return m_game; } }

    }
}
