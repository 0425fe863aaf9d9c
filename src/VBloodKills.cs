/*
 * As a Harmony prefix on OnUpdate, it does nothing when Plugin.Off is set or no server world is
 * found, and it logs any exception as a warning rather than letting it reach the game.
 */
using HarmonyLib;
using ProjectM;
using Stunlock.Core;
using Unity.Entities;

namespace CastleSieges;

// Runs as the game handles deaths, to hand each slain V Blood to the siege director.
[HarmonyPatch(typeof(DeathEventListenerSystem), "OnUpdate")]
internal static class VBloodKills
{
    private static void Prefix()
    {
        if (Plugin.Off) return;
        try
        {
            if (!Ecs.FindServerWorld()) return;
            foreach (var entity in Ecs.Query(Ecs.RO<DeathEvent>()))
            {
                var death = Ecs.Read<DeathEvent>(entity);
                // Entities that are already gone are skipped before their PrefabGUID is read.
                if (!Ecs.EM.Exists(death.Died) || !Ecs.Has<VBloodUnit>(death.Died)) continue;
                SiegeDirector.ReportDeath(death.Died, death.Killer, Ecs.Read<PrefabGUID>(death.Died).GuidHash);
            }
        }
        catch (System.Exception e) { Plugin.L.LogWarning($"PVESieges: V Blood kill check failed: {e.Message}"); }
    }
}
