/*
 * Defines a faction data row and the fixed item tables used for rewards. FactionRow works out two
 * values from the shared Sheets tables each time they are read: a compass point from the row's
 * place in Sheets.Factions, and a count of its units marked "tough" in Sheets.Units. Both
 * therefore depend on those tables being filled before either property is read. RewardItems keeps
 * three static arrays that pair integer keys with labels: Books with a pack number, JewelsT1, and
 * Shattered with a purple flag. ShatteredWeapons splits Shattered by that flag into two PrefabGUID
 * arrays, built once when that class is first used.
 */
using System;
using System.Linq;
using Stunlock.Core;

namespace CastleSieges
{
	/// <summary>
	/// As a record struct it compares all nine fields by value, and Bearing relies on that, since
	/// Array.IndexOf finds the row by equality and not by reference. Two rows that match in every
	/// field are equal, so both get the first one's index and the same bearing.
	/// PrefabHighLevelCount copies Id into a local first because a lambda inside a struct member
	/// may not capture this. It counts Sheets.Units rows whose Faction equals that Id and whose
	/// Role is exactly "tough", case-sensitive, and yields 0 when none match.
	/// </summary>
	public readonly record struct FactionRow(string Id, string Name, string Color, int MinHeartLevel, int Weight, string Warning, string Victory, string Defeat, string HeartLevels)
	{
		// The side the faction comes from: each faction of the sheet its own, spread round the compass,
		// as a point far out (10 km) that way.
		public (double X, double Z) Bearing
		{
			// The angle is the row's index divided by the number of factions, taken as a fraction
			// of a full turn, and the point lies at that angle with radius 10000. With four
			// factions, index 0 gives (10000, 0) and index 1 gives a = π/2, about (0, 10000).
			// Index and count are looked up again on each read, so reordering or resizing
			// Sheets.Factions moves every faction's bearing. A row not found in the sheet gets
			// index -1, and so the angle one step before index 0.
			get { double a = 2 * Math.PI * Array.IndexOf(Sheets.Factions, this) / Sheets.Factions.Length; return (Math.Cos(a) * 10000, Math.Sin(a) * 10000); }
		}
		// How many of the faction's units are its tougher, higher-level kind.
		public int PrefabHighLevelCount { get { var id = Id; return Sheets.Units.Count(u => u.Faction == id && u.Role == "tough"); } }
	}
	
	
	/// <summary>
	/// Holds lookup tables only, with no methods, and every entry pairs an integer key with a
	/// readable label. Shattered's keys are the ones ShatteredWeapons wraps in PrefabGUID. The
	/// fields are readonly, which fixes the array references but not their elements, so code that
	/// can reach these arrays can still overwrite an entry in place.
	/// </summary>
	internal static class RewardItems
	{
		
		/// <summary>
		/// Each entry has a pack value of 1, 2 or 3. Armor, weapons and magic sources get 1 at T04,
		/// 2 at T06 and 3 at T08, so Weapon Axe T04, T06 and T08 have 1, 2 and 3. Consumables,
		/// floors, the interior entry and structures all have 1 whatever tier their label shows,
		/// for example Consumable SpellPower T03 and Structure Storage T03. Entries sit grouped by
		/// the first word of their label, and armor is further ordered by slot, then tier, then
		/// kind.
		/// </summary>
		public static readonly (int hash, string label, int pack)[] Books = new (int hash, string label, int pack)[]
		{
			(362386181, "Armor Boots T04 Brute", 1), (-383004511, "Armor Boots T04 Rogue", 1), (-1601304786, "Armor Boots T04 Scholar", 1), (-668460646, "Armor Boots T04 Warrior", 1), (1529216919, "Armor Boots T06 Brute", 2), (762038154, "Armor Boots T06 Rogue", 2), (-1147510581, "Armor Boots T06 Scholar", 2), (-1788912715, "Armor Boots T06 Warrior", 2),
			(-534142437, "Armor Boots T08 Brute", 3), (-706178162, "Armor Boots T08 Rogue", 3), (-1958602686, "Armor Boots T08 Scholar", 3), (1192629421, "Armor Boots T08 Warrior", 3), (1850873910, "Armor Chest T04 Brute", 1), (-849449432, "Armor Chest T04 Rogue", 1), (2025615662, "Armor Chest T04 Scholar", 1), (1753801067, "Armor Chest T04 Warrior", 1),
			(626083889, "Armor Chest T06 Brute", 2), (-1595316636, "Armor Chest T06 Rogue", 2), (-2066262923, "Armor Chest T06 Scholar", 2), (1561721357, "Armor Chest T06 Warrior", 2), (-1261118965, "Armor Chest T08 Brute", 3), (502133568, "Armor Chest T08 Rogue", 3), (-1840162782, "Armor Chest T08 Scholar", 3), (-1161279574, "Armor Chest T08 Warrior", 3),
			(-764630320, "Armor Gloves T04 Brute", 1), (1014370193, "Armor Gloves T04 Rogue", 1), (1840869087, "Armor Gloves T04 Scholar", 1), (-1242910338, "Armor Gloves T04 Warrior", 1), (-1344118299, "Armor Gloves T06 Brute", 2), (735880687, "Armor Gloves T06 Rogue", 2), (-46006079, "Armor Gloves T06 Scholar", 2), (-777417289, "Armor Gloves T06 Warrior", 2),
			(2020764183, "Armor Gloves T08 Brute", 3), (1485993952, "Armor Gloves T08 Rogue", 3), (-1512099553, "Armor Gloves T08 Scholar", 3), (-196284663, "Armor Gloves T08 Warrior", 3), (1172935197, "Armor Legs T04 Brute", 1), (1364444719, "Armor Legs T04 Rogue", 1), (-117205517, "Armor Legs T04 Scholar", 1), (347441899, "Armor Legs T04 Warrior", 1),
			(1328323768, "Armor Legs T06 Brute", 2), (1912738568, "Armor Legs T06 Rogue", 2), (-595456862, "Armor Legs T06 Scholar", 2), (-1718233147, "Armor Legs T06 Warrior", 2), (-996201260, "Armor Legs T08 Brute", 3), (-1260890289, "Armor Legs T08 Rogue", 3), (-2049321404, "Armor Legs T08 Scholar", 3), (-2104396934, "Armor Legs T08 Warrior", 3),
			(-895015382, "Consumable BloodRoseBrew T01", 1), (2114304481, "Consumable FireResistance T02", 1), (791584738, "Consumable GarlicResistance T02", 1), (1556544548, "Consumable PhysicalPower T01", 1), (-2013887729, "Consumable PhysicalPower T03", 1), (-1269116849, "Consumable SilverBrew T01", 1), (492964298, "Consumable SpellPower T01", 1), (-1563178470, "Consumable SpellPower T03", 1),
			(756555009, "Consumable SunResistance T01", 1), (-1242947472, "Consumable Wranglers T02", 1), (978074988, "Floor AlchemyLab", 1), (-1233700610, "Floor Forge", 1), (626118128, "Floor Jewelcrafting", 1), (-946177070, "Floor Library", 1), (1718353003, "Floor Prison", 1), (-137886670, "Floor Tailor", 1),
			(1906638073, "Floor Workshop", 1), (1336896559, "Interior Planters", 1), (-293419350, "MagicSource T04 Duskwatcher", 1), (-1542642288, "MagicSource T04 EmberChain", 1), (-1913800363, "MagicSource T04 FrozenEye", 1), (1310923765, "MagicSource T04 MistSignet", 1), (350769859, "MagicSource T04 RubyRing", 1), (1458090717, "MagicSource T04 SorcererRing", 1),
			(587164554, "MagicSource T06 AmethystPendant", 2), (-224716062, "MagicSource T06 EmeraldNecklace", 2), (759775881, "MagicSource T06 MistStoneNecklace", 2), (-1658630722, "MagicSource T06 RubyPendant", 2), (1939500376, "MagicSource T06 SapphirePendant", 2), (1474515294, "MagicSource T06 TopazAmulet", 2), (1702347530, "MagicSource T08 Beast", 3), (-1063966176, "MagicSource T08 CrimsonSky", 3),
			(-1803818846, "MagicSource T08 Delusion", 3), (-749171183, "MagicSource T08 FrozenCrypt", 3), (-1424521314, "MagicSource T08 Madness", 3), (860383634, "MagicSource T08 WickedProphet", 3), (-1221174479, "Structure ArtisanTable", 1), (742900616, "Structure Braziers T02", 1), (835610037, "Structure Braziers T03", 1), (1341367867, "Structure CandleStands T02", 1), (1383064284, "Structure Carpets T01", 1),
			(-96701352, "Structure Carpets T02 Dux", 1), (-1696677607, "Structure Carpets T03 Distinguished", 1), (389446538, "Structure Chairs Desk T02", 1), (-1929817673, "Structure Chairs Red T02", 1), (285318201, "Structure Curtains T03 Royal", 1), (-840839363, "Structure Desks T02", 1), (-1676748911, "Structure DressingTablesFoldingWalls T03", 1), (879103343, "Structure EnchantedTorches", 1), (679755989, "Structure FenceFountains T02", 1),
			(-946597284, "Structure Fireplaces T02", 1), (1594270493, "Structure FlyingCandles T03", 1), (-1171060793, "Structure Fountain T03", 1), (-1060453249, "Structure GardenFurniture T02", 1), (776216743, "Structure GardenLampPosts T03", 1), (1307976528, "Structure GardenPlanters T01", 1), (-1383718976, "Structure GardenPlanters T02", 1), (-1645899934, "Structure GardenPlanters T03", 1),
			(-452767162, "Structure HangingLanterns T02", 1), (38319072, "Structure Paintings T01", 1), (2094602185, "Structure Path Cobblestone T02", 1), (-94650344, "Structure Path Dirt T01", 1), (-1321865795, "Structure PillarBanners T02", 1), (2053574378, "Structure Sofas T03", 1), (-449615886, "Structure StoneOrnaments T01", 1), (11798247, "Structure Storage Alchemy T02", 1),
			(-67943596, "Structure Storage Alchemy T03", 1), (207381334, "Structure Storage Armor T02", 1), (-130369231, "Structure Storage BloodCase T02", 1), (489001758, "Structure Storage BloodCase T03", 1), (-832387204, "Structure Storage Coins T02", 1), (-1624005683, "Structure Storage Consumable T02", 1), (824237901, "Structure Storage Consumable T03", 1), (-205820651, "Structure Storage Fishing T02", 1),
			(1455590675, "Structure Storage Gems T01", 1), (1150376281, "Structure Storage Gems T02", 1), (-853559619, "Structure Storage Herbs T01", 1), (473545520, "Structure Storage Herbs T02", 1), (-1870194782, "Structure Storage Jewels T02", 1), (-1394295910, "Structure Storage Knowledge T02", 1), (1823379076, "Structure Storage Knowledge T03", 1), (-513865346, "Structure Storage Minerals T01", 1),
			(-1061940339, "Structure Storage Minerals T02", 1), (1249076837, "Structure Storage Pack Equipment T02", 1), (686122001, "Structure Storage Pack T01", 1), (1519475093, "Structure Storage Pack T02", 1), (-651642571, "Structure Storage T01", 1), (-999518496, "Structure Storage T02", 1), (1691702273, "Structure Storage T03", 1), (-1304625582, "Structure Storage Tailoring T02", 1),
			(-63123159, "Structure Storage Tailoring T03", 1), (-1564741377, "Structure Storage Weapons T02", 1), (1040245278, "Structure Storage Woodworking T01", 1), (206151993, "Structure Storage Woodworking T02", 1), (-1236809045, "Structure Tables T02", 1), (1428883363, "Structure Vases T01", 1), (-1957642407, "Structure Wallpaper Bricks T01", 1), (1884115881, "Structure Wallpaper Classical T03", 1),
			(-581757157, "Structure Wallpaper Cordial T02", 1), (-2086890414, "Structure Wallpaper Prison T02", 1), (-2017255390, "Structure Wallpaper Stone T01", 1), (-106224889, "Structure Wallpaper WoodPanel T01", 1), (-1205373095, "Structure Well T01", 1), (1905539368, "Structure Windows T01", 1), (1413772406, "Structure WorkshopDecoration T02", 1), (660670410, "Weapon Axe T04", 1),
			(-1596352033, "Weapon Axe T06", 2), (-1519267007, "Weapon Axe T08", 3), (574313564, "Weapon Claws T06", 2), (-213056154, "Weapon Claws T08", 3), (-192381912, "Weapon Crossbow T04", 1), (937375187, "Weapon Crossbow T06", 2), (1856338018, "Weapon Crossbow T08", 3), (1253216070, "Weapon Daggers T06", 2),
			(1271236919, "Weapon Daggers T08", 3), (1126901893, "Weapon GreatSword T06", 2), (730869315, "Weapon GreatSword T08", 3), (460843266, "Weapon Longbow T04", 1), (-1793793429, "Weapon Longbow T06", 2), (722498174, "Weapon Longbow T08", 3), (-1003381140, "Weapon Mace T04", 1), (1526542305, "Weapon Mace T06", 2),
			(-567468235, "Weapon Mace T08", 3), (1370998844, "Weapon Pistols T06", 2), (-349470582, "Weapon Pistols T08", 3), (-977419819, "Weapon Reaper T06", 2), (1350548439, "Weapon Reaper T08", 3), (1942009728, "Weapon Slashers T06", 2), (615301463, "Weapon Slashers T08", 3), (-1690985210, "Weapon Spear T04", 1),
			(-1783670291, "Weapon Spear T06", 2), (-1396190808, "Weapon Spear T08", 3), (-1455124124, "Weapon Sword T04", 1), (1427084419, "Weapon Sword T06", 2), (1075465533, "Weapon Sword T08", 3), (-457986654, "Weapon TwinBlades T06", 2), (1200302278, "Weapon TwinBlades T08", 3), (710159072, "Weapon Whip T06", 2),
			(-1033721040, "Weapon Whip T08", 3)
		};
		
		/// <summary>
		/// The array size is written as 6, so the compiler requires exactly six initializers, and
		/// adding or removing a jewel means changing that number as well. There is one entry per
		/// jewel kind, all tier 1, and unlike the other tables each entry carries only a key and a
		/// label, with no extra field.
		/// </summary>
		public static readonly (int hash, string label)[] JewelsT1 = new (int hash, string label)[6]
		{
			(-113436752, "Blood jewel (tier 1)"), (2130810069, "Chaos jewel (tier 1)"), (1908312304, "Frost jewel (tier 1)"), (1387124262, "Illusion jewel (tier 1)"), (-560146452, "Storm jewel (tier 1)"), (803445709, "Unholy jewel (tier 1)")
		};
		
		/// <summary>
		/// Each of the 14 weapon kinds appears twice in a row: first the blue entry with purple
		/// false, then the purple entry with purple true. ShatteredWeapons splits on that flag, not
		/// on the label text, so an entry goes into Blue or Purple by its flag alone, whatever its
		/// label says.
		/// </summary>
		public static readonly (int hash, string label, bool purple)[] Shattered = new (int hash, string label, bool purple)[]
		{
			(-2147445292, "shattered blue ancestral Axe", false), (442700150, "shattered purple ancestral Axe", true), (-1746159915, "shattered blue ancestral Claws", false), (-655493979, "shattered purple ancestral Claws", true), (572026243, "shattered blue ancestral Crossbow", false), (2061238391, "shattered purple ancestral Crossbow", true), (-1075670534, "shattered blue ancestral Daggers", false), (-2137269775, "shattered purple ancestral Daggers", true),
			(747911021, "shattered blue ancestral GreatSword", false), (-1638796801, "shattered purple ancestral GreatSword", true), (649637190, "shattered blue ancestral Longbow", false), (285875674, "shattered purple ancestral Longbow", true), (1963988265, "shattered blue ancestral Mace", false), (-1810734832, "shattered purple ancestral Mace", true), (-1038642372, "shattered blue ancestral Pistols", false), (1040125618, "shattered purple ancestral Pistols", true),
			(-413259500, "shattered blue ancestral Reaper", false), (886814985, "shattered purple ancestral Reaper", true), (3759455, "shattered blue ancestral Slashers", false), (1271087499, "shattered purple ancestral Slashers", true), (2142983740, "shattered blue ancestral Spear", false), (1717016192, "shattered purple ancestral Spear", true), (-1421775051, "shattered blue ancestral Sword", false), (1048769481, "shattered purple ancestral Sword", true),
			(1579758125, "shattered blue ancestral TwinBlades", false), (1479621167, "shattered purple ancestral TwinBlades", true), (-1222824286, "shattered blue ancestral Whip", false), (1490846791, "shattered purple ancestral Whip", true)
		};
	}
	
	/// <summary>
	/// The Raid Captain's weapon drops, from Shattered: Blue the common ones, Purple the unique ones.
	/// </summary>
	internal static class ShatteredWeapons
	{
		/// <summary>
		/// Built once, in source order, when ShatteredWeapons is first used. Where and Select keep
		/// the order of Shattered, so Blue and Purple each hold 14 GUIDs, and index i names the
		/// same weapon kind in both arrays: index 0 is the Axe pair and index 13 the Whip pair.
		/// ToArray builds a new array holding the PrefabGUID values, so later writes into
		/// RewardItems.Shattered do not reach Blue.
		/// </summary>
		public static readonly PrefabGUID[] Blue = RewardItems.Shattered.Where(w => !w.purple).Select(w => new PrefabGUID(w.hash)).ToArray();
		/// <summary>
		/// The same query with the condition reversed. Since every entry's flag is either true or
		/// false, Blue and Purple together hold each Shattered entry exactly once. As with Blue,
		/// later changes to Shattered do not reach this array after the first use.
		/// </summary>
		public static readonly PrefabGUID[] Purple = RewardItems.Shattered.Where(w => w.purple).Select(w => new PrefabGUID(w.hash)).ToArray();
	}
}
