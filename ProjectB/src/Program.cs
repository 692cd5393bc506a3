/*
 * Entry point: creates the GameManager, runs it, and disposes it afterwards.
 */
namespace ProjectB
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (GameManager game = new GameManager())
            {
                game.Run();
            }
        }
    }
}
