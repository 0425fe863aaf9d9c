using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;

namespace CastleSieges
{
	public static class Settings
	{
		// Everyday settings: the sections and wording they've always had. Everything else in Sheets.Settings
		// is gated behind its own section with an ADVANCED description. The split is its own list.
		private const string RegularSection = "Castle Sieges";
		private const string AdvancedSection = "Castle Sieges - Advanced (only change these if you know what you are doing)";

		private static readonly Dictionary<string, ConfigEntry<bool>> Bools = new Dictionary<string, ConfigEntry<bool>>();
		private static readonly Dictionary<string, ConfigEntry<int>> Ints = new Dictionary<string, ConfigEntry<int>>();
		private static readonly Dictionary<string, ConfigEntry<float>> Floats = new Dictionary<string, ConfigEntry<float>>();
		private static readonly Dictionary<string, ConfigEntry<string>> Strings = new Dictionary<string, ConfigEntry<string>>();
		private static readonly HashSet<string> Regular = new HashSet<string> {
			"Enabled", "DayChance", "NightChance", "NightFactions", "TreantRaidChance", "TreantWaveSize", "VBloodRaidChance",
			"Waves", "AllAtOnce", "NightStartDelaySeconds", "WarningSeconds", "WaveSeconds", "WaveTimeLimitSeconds", "HeartHoldSeconds",
			"RareWeaponShardChance", "CommonWeaponShardChance", "ExtraRaidersPerDefender",
			"Wave1Size", "Wave2Size", "Wave3Size",
			"FodderPercentWave1", "FodderPercentWave2", "FodderPercentWave3",
			"ScaleToPlayerLevel" };

		public static void Bind(ConfigFile cfg)
		{
			// An advanced setting saved under the regular section by an older layout sits there as an orphan;
			// its value is carried over to its current home.
			Dictionary<ConfigDefinition, string> orphans = null;
			// These are entries read from the file that no Bind has claimed yet. If the property
			// can't be found, orphans stays null and both the reclaim and the clean-up are
			// skipped.
			try { orphans = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(cfg) as Dictionary<ConfigDefinition, string>; } catch { }
			int reclaimed = 0;
			foreach (SettingRow s in Sheets.Settings)
			{
				bool isRegular = Regular.Contains(s.Id);
				string section = isRegular ? RegularSection : AdvancedSection;
				string description = isRegular ? s.Description : "ADVANCED: only change this if you know what you're doing. " + s.Description;
				ConfigEntryBase entry;
				switch (s.Type)
				{
					case "bool":
						// Only the exact lowercase text "true" gives true.
						Bools[s.Id] = cfg.Bind(section, s.Id, s.Value == "true", description);
						entry = Bools[s.Id];
						break;
					case "int":
						// The invariant culture keeps sheet values like "0.5" parsing the same on
						// any server locale. A malformed value throws and stops the binding.
						Ints[s.Id] = cfg.Bind(section, s.Id, int.Parse(s.Value, CultureInfo.InvariantCulture), description);
						entry = Ints[s.Id];
						break;
					case "string":
						Strings[s.Id] = cfg.Bind(section, s.Id, s.Value, description);
						entry = Strings[s.Id];
						break;
					default:
						// Any type other than bool, int or string is treated as a float.
						entry = Floats[s.Id] = cfg.Bind(section, s.Id, float.Parse(s.Value, CultureInfo.InvariantCulture), description);
						break;
				}
				// This runs after Bind, so a saved value from the regular section overwrites
				// whatever the advanced entry already held.
				if (!isRegular && orphans != null)
				{
					var def = new ConfigDefinition(RegularSection, s.Id);
					if (orphans.TryGetValue(def, out string saved))
					{
						try { entry.SetSerializedValue(saved); reclaimed++; } catch { }
						// This is removed even when the value wouldn't parse, so an unreadable old
						// value is dropped and the default stays.
						orphans.Remove(def);
					}
				}
			}
			int dead = 0;
			if (orphans != null)
			{
				// Entries under the mod's sections that nothing binds any more: a rename or a removed setting.
				// They'd just pile up in the file forever, so drop them.
				foreach (ConfigDefinition def in new List<ConfigDefinition>(orphans.Keys))
				{
					// Orphans in other sections are kept.
					if (def.Section == RegularSection || def.Section == AdvancedSection)
					{
						orphans.Remove(def);
						dead++;
					}
				}
			}
			if (reclaimed > 0 || dead > 0)
			{
				// Saving writes the file without the removed orphans.
				cfg.Save();
				Plugin.L.LogInfo($"PVESieges: config tidied: {reclaimed} advanced setting(s) moved to their own section (values kept), {dead} setting(s) that no longer do anything removed.");
			}
		}

		public static bool B(string id) => Bools[id].Value;
		/// <summary>
		/// The float fallback truncates, so 2.9 gives 2. An id that is in neither dictionary
		/// throws.
		/// </summary>
		public static int I(string id) => Ints.TryGetValue(id, out ConfigEntry<int> i) ? i.Value : (int)Floats[id].Value;
		public static float F(string id) => Floats.TryGetValue(id, out ConfigEntry<float> f) ? f.Value : Ints[id].Value;
		public static string S(string id) => Strings[id].Value;
	}
}
