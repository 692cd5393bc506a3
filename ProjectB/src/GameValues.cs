using System;



namespace ProjectB
{
	
	
	
	/// <summary>
	/// GameValues are a common-use static asset which has all the mechanics of the game contained in it.
	/// Description and comments on everything are critical so that I can TWEAK and balance the game.
	/// </summary>
	public class GameValues 
	{
		/// <summary>
		/// Each level halves the previous requirement and adds 1000: 1000, 1500, 1750, 1875 and so
		/// on, and integer halving settles at 1999. Recursion depth equals the level, and zero or
		/// negative levels give 1000.
		/// </summary>
		public static int NextLevelExperience(int currentLevel)
		{
			if (currentLevel > 0) return NextLevelExperience(currentLevel-1) / 2 + 1000;
			return 1000;
		}
		
		/// <summary>
		/// Crew cost.  Based on XP (number of battles?) and Diplomacy (ideas?)
		/// </summary>
		public static int CrewCost(int crewLevel, int crewCount, float diplomacyLevel)
		{
			// Level 2 with 10 crew gives 50+1+400 = 451, since each crew beyond 8 adds 200.
			// Diplomacy 1 takes 25% off, truncated to 338.
			int cost = crewLevel * 25 + 1 + MathUtil.Max(crewCount-8, 0) * 200;
			cost = (int)(cost * ( 1f - 0.25f * diplomacyLevel));
			return cost;
		}
		
		/// <summary>
		/// Calculates spell cost based on spells known and research
		/// This is local to one ship only, not the entire fleet.
		/// </summary>
		/// <param name="spellsKnown">
		/// Number of spells already known by all crew
		/// </param>
		/// <returns>
		/// A <see cref="System.Int32"/>
		/// </returns>
		public static int SpellCost(int spellsKnown, float researchLevel)
		{
			// This is a flat 50 up to five spells; seven known gives 50*7*2+50 = 750.
			int cost = 50 * spellsKnown * MathUtil.Max(spellsKnown-5, 0) + 50;
			
			// 1.0 -> 75%
			// 0.0 -> 100%
			cost = (int)(cost - cost * 0.25f * researchLevel);
			return cost;
		}
		
		/// <summary>
		/// Drink cost.  Only local ship charges for the drinks.  Everywhere else you pay for food!  :)
		/// </summary>
		public static int DrinkCost(int shipCrewCount, float tradeBonus)
		{
			var basePrice = 10f * ( 1f - 0.25f * tradeBonus);
			// The charge covers the crew plus one, so 4 crew with no bonus costs 50.
			int cost = (int)(basePrice + basePrice*shipCrewCount);
			return cost;
		}
		
		public static int TradePrice(int price, float tradeBonus)
		{
			return (int)(price * ( 1f - 0.25f * tradeBonus));
		}
	}
}
