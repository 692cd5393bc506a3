/*
 * Runs automatic matchmaking for the player and is meant to be polled repeatedly. Update closes
 * any session held by a player who has not finished the tutorial, and does nothing outside a few
 * sector types. Otherwise one call requests the session list, and a later call, once results are
 * back, hands off to JoinBestSession, which joins a suitable session or hosts a new one.
 */
namespace ProjectB
{
    class Cupid
    {
        public static void Update(GameManager game)
        {
            if (game.World.Player.Character.Tutorialed == false)
            {
                if (game.World.Network.Connected == true)
                    game.World.Network.CloseSession ();

                return;
            }
            // True for the six section types ClosedWater through BaseB; OpenWater, GreatStorm and
            // the generated sections never start matchmaking.
            bool QuickMatching = game.World.CurrentSector.SectionType == SectionType.ClosedWater ||
                game.World.CurrentSector.SectionType == SectionType.ConstIsland ||
                game.World.CurrentSector.SectionType == SectionType.Base1 ||
                game.World.CurrentSector.SectionType == SectionType.Base2 ||
                game.World.CurrentSector.SectionType == SectionType.BaseA ||
                game.World.CurrentSector.SectionType == SectionType.BaseB;
            
            if (!QuickMatching)
            {
                return;
            }

            // Check if settings are in place to join a session
            NetworkHandler network = game.World.Network;
            // Matchmaking continues while either Connected or ConnectedWithPlayers is false, and
            // nothing new starts while an async request is pending.
            if((!network.Connected || !network.ConnectedWithPlayers))
            {
                if(!network.WaitingForAsyncEvent)
                {
                    // Join quickmatch
                    if (network.SessionsReturned())
                    {
                        JoinBestSession(game);
                    }
                    else
                    {
                        network.GetSessions();
                    }
                }
            }
        }

        public static bool JoinBestSession(GameManager game)
        {
            NetworkHandler network = game.World.Network;
            if (game.CheckSessionPriviledgeOrSignIn() == false || network == null || network.WaitingForAsyncEvent)
            {
                return false;
            }

            try
            {
                int currentSeed = game.World.WorldSeed;
                int NumAvailable = network.AvailableSessionCount;
                if (NumAvailable > 0)
                {
                    // Determine best session in list
                    int BestSessionID = 0;
                    // Becomes true on the first session under the quality cut, whatever its seed.
                    // After that only a session with the world's seed replaces the pick, so the
                    // last seed match wins; if none matches, the first qualifying session stays.
                    // E.g. seeds [5, 9, 9] against world seed 9 pick index 2.
                    bool foundPerfectMatch = false;
                    for (int i = 0; i < NumAvailable; ++i)
                    {
                        // Sessions whose quality value is 700 or more are never chosen.
                        if (network.AvailableSessionQuality(i) >= 700)
                        {
                            continue;
                        }

                        int sessionSeed = network.AvailableSessionProperty(i);

                        if (sessionSeed == currentSeed || foundPerfectMatch == false)
                        {
                            foundPerfectMatch = true;
                            BestSessionID = i;
                        }
                    }

                    if (foundPerfectMatch)
                    {
                        return network.JoinSession(BestSessionID);
                    }
                }
                
                // Reached when no session is listed or every listed one is at or above the quality
                // cut.
                return network.HostSession();

            }
            catch { }
            return false;
        }
    }
}
