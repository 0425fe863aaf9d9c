using HarmonyLib;
using ProjectM;
using Stunlock.Network;
using System.Collections.Generic;
using Unity.Entities;

namespace CastleSieges;

// Detect when a player connects, so the online-only rule can catch players who join
// while a siege is already running.
[HarmonyPatch(typeof(ServerBootstrapSystem), "OnUserConnected")]
internal static class JoinHook
{
    public static bool Hooked;                       // the patch really attached
    public static readonly Queue<Entity> Joined = new();   // user entities that connected
    public static volatile bool Unknown;             // a connection we couldn't map to a player

    private static void Postfix(ServerBootstrapSystem __instance, NetConnectionId netConnectionId)
    {
        if (Plugin.Off) return;
        try
        {
            // The connection id maps to an index into the approved-users table.
            if (__instance._NetEndPointToApprovedUserIndex.TryGetValue(netConnectionId, out var index))
            {
                var entity = __instance._ApprovedUsersLookup[index].UserEntity;
                // The queue is filled under a lock on Joined, and anything draining it must take
                // the same lock.
                if (entity != Entity.Null) { lock (Joined) Joined.Enqueue(entity); return; }
            }
        }
        catch { }
        // This is reached on a missed lookup, a null entity or any exception. Only a successful
        // enqueue returns early.
        Unknown = true;   // bootstrap didn't record it where we expected
    }
}
