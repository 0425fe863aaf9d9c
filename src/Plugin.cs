using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace CastleSieges
{
	[BepInPlugin(Guid, Name, Version)]
	public class Plugin : BasePlugin
	{
		public const string Guid = "pvesieges";
		public const string OldGuid = "lorviro.castlesieges";
		internal static bool Off; // this copy goes quiet if the old one is loaded too
		public const string Name = "PVESieges";
		public const string Version = "1.0.363";
		public const string ConfigName = "PVESieges.cfg";
		public const string OldConfigName = "lorviro.castlesieges.cfg";
		internal static ManualLogSource L;
		internal static Plugin Instance;
		private Harmony _harmony;

		// The game client reports the Unity product name VRising; anything else is treated as the server.
		public static bool IsClient => Application.productName == "VRising";

		public override void Load()
		{
			Instance = this;
			L = Log;
			// The client never binds settings, so anything reading Settings (Dbg included) must
			// not run past this return there.
			if (IsClient)
			{
				L.LogInfo("PVESieges: game client: nothing to do here; sieges run on the server. For private / hosted games, install BepInEx and this mod into VRising_Server (see the README).");
				return;
			}
			// Settings are bound before the old-copy check, so the config file is still migrated
			// and tidied when this copy stays off.
			Settings.Bind(OpenConfig());
			if (OldCopyRunning())
			{
				return; // two copies of a siege mod on one server would each run their own clock
			}
			AddComponent<SiegeTicker>();
			_harmony = new Harmony(Guid);
			_harmony.PatchAll(typeof(ChatCommand));
			_harmony.PatchAll(typeof(VBloodKills));
			// Hooked is only set if patching didn't throw; otherwise it stays false and the join
			// message falls back to polling.
			try { _harmony.PatchAll(typeof(JoinHook)); JoinHook.Hooked = true; }
			catch (Exception e) { L.LogWarning($"PVESieges: couldn't hook players joining ({e.Message}); the join message looks every 5 s instead."); }
			L.LogInfo($"PVESieges: server loaded ({Sheets.Factions.Length} factions, {Sheets.Units.Length} unit types, {Sheets.Waves.Length} wave rows).");
		}

		// During the rename this sits beside the older Castle Sieges (lorviro.castlesieges): when that one is loaded
		// too, PVESieges stays off so the server doesn't run two copies of the same siege mod, each with its own
		// wave clock. Remove the older file and restart to run PVESieges.
		internal static bool OldCopyRunning()
		{
			// Cached so the warning is logged once, however often this is asked.
			if (Off)
			{
				return true;
			}
			try
			{
				if (IL2CPPChainloader.Instance.Plugins.TryGetValue(OldGuid, out PluginInfo old) && old != null)
				{
					Off = true;
					L.LogWarning($"PVESieges: an older copy of this mod ({old.Metadata.Version}, id {OldGuid}) is loaded as well, from {old.Location}; this copy stays off so they don't run twice. Remove the older file and restart to run {Version}.");
					return true;
				}
			}
			catch { /* the loader's internals moved about; fine */ }
			return false;
		}

		// The config file renamed with the mod (lorviro.castlesieges.cfg -> PVESieges.cfg): carry the old one over so
		// nothing admin-set is lost, then let BepInEx bind the new one.
		private ConfigFile OpenConfig()
		{
			string current = Path.Combine(Paths.ConfigPath, ConfigName);
			string old = Path.Combine(Paths.ConfigPath, OldConfigName);
			try
			{
				// If both files exist, the new one wins and the old file is left where it is.
				if (!File.Exists(current) && File.Exists(old))
				{
					File.Move(old, current);
					L.LogInfo($"PVESieges: settings moved from {OldConfigName} to {ConfigName}.");
				}
			}
			catch (Exception e) { L.LogWarning($"PVESieges: couldn't move {OldConfigName} to {ConfigName}: {e.Message}"); }
			// With saveOnInit true, the file is written as soon as it's opened.
			return new ConfigFile(current, true, MetadataHelper.GetMetadata(this));
		}

		internal static void Dbg(string msg)
		{
			if (Settings.B("DebugLog"))
			{
				L.LogInfo(msg);
			}
		}

		/// <summary>
		/// _harmony is null on the client or when the old copy is loaded.
		/// </summary>
		public override bool Unload() { _harmony?.UnpatchSelf(); return true; }
	}
}
