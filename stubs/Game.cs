// Stand-in for the game server's own types (not the real ones): the components, systems and calls the plugin
// uses, with the fields it reads by the names it uses (the plugin reads some by offset, so they are plain
// sequential data). The systems do their work on the stand-in entity store; Program.cs runs them each frame.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Unity.Collections
{
    public unsafe struct FixedString64Bytes
    {
        private ushort _length;
        private fixed byte _bytes[62];
        /// <summary>
        /// This keeps up to 62 UTF-8 bytes and cuts silently, possibly inside a multi-byte
        /// character, which ToString then shows as a replacement character. Unity's
        /// FixedString64Bytes has room for only 61 bytes and keeps the last one for a terminating
        /// zero.
        /// </summary>
        public FixedString64Bytes(string s) { var b = Encoding.UTF8.GetBytes(s ?? ""); _length = (ushort)Math.Min(b.Length, 62); for (int i = 0; i < _length; i++) _bytes[i] = b[i]; }
        public override string ToString() { fixed (byte* p = _bytes) return Encoding.UTF8.GetString(p, _length); }
    }
    public unsafe struct FixedString512Bytes
    {
        private ushort _length;
        private fixed byte _bytes[510];
        /// <summary>
        /// This works as the 64-byte version does, but with 510 bytes, whereas Unity's
        /// FixedString512Bytes holds at most 509.
        /// </summary>
        public FixedString512Bytes(string s) { var b = Encoding.UTF8.GetBytes(s ?? ""); _length = (ushort)Math.Min(b.Length, 510); for (int i = 0; i < _length; i++) _bytes[i] = b[i]; }
        public override string ToString() { fixed (byte* p = _bytes) return Encoding.UTF8.GetString(p, _length); }
    }
}

namespace Unity.Transforms
{
    public struct Translation { public float3 Value; }
    public struct Rotation { public quaternion Value; }
}

namespace Stunlock.Core
{
    public struct PrefabGUID : IEquatable<PrefabGUID>
    {
        public int GuidHash;
        public PrefabGUID(int guidHash) { GuidHash = guidHash; }
        public bool Equals(PrefabGUID o) => GuidHash == o.GuidHash;
        public override bool Equals(object o) => o is PrefabGUID p && Equals(p);
        public override int GetHashCode() => GuidHash;
        public override string ToString() => $"PrefabGuid({GuidHash})";
    }
}

namespace Stunlock.Network
{
    public struct NetConnectionId : IEquatable<NetConnectionId>
    {
        public int Value;
        public bool Equals(NetConnectionId o) => Value == o.Value;
        public override int GetHashCode() => Value;
    }
}

namespace Il2CppSystem
{
    public struct Nullable_Unboxed<T> where T : unmanaged
    {
        public T value;
        [MarshalAs(UnmanagedType.U1)] public bool has_value;
        public Nullable_Unboxed(T v) { value = v; has_value = true; }
    }
}

namespace ProjectM
{
    /// <summary>An entity reference as the game hands it over the network.</summary>
    public struct NetworkedEntity
    {
        public Entity _Entity;
        public static implicit operator NetworkedEntity(Entity e) => new() { _Entity = e };
        public Entity GetEntityOnServer() => _Entity;
    }
    public struct ModifiableFloat { public float _Value; public float Value => _Value; public static implicit operator ModifiableFloat(float v) => new() { _Value = v }; }
    public struct ModifiableInt { public int _Value; public static implicit operator ModifiableInt(int v) => new() { _Value = v }; }
    public struct ModifiablePrefabGUID { public PrefabGUID _Value; }

    public struct Health { public float Value; public ModifiableFloat MaxHealth; [MarshalAs(UnmanagedType.U1)] public bool IsDead; }
    public struct Dead { public Entity Killer; }
    public struct DestroyTag { }
    public struct Team { public int Value; }
    public struct UnitLevel { public ModifiableInt Level; }
    public struct Equipment { public ModifiableFloat ArmorLevel; public ModifiableFloat SpellLevel; public ModifiableFloat WeaponLevel; }
    public struct FactionReference { public ModifiablePrefabGUID FactionGuid; }
    public struct AggroConsumer { public NetworkedEntity AggroTarget; public float3 PreCombatPosition; public float MaxDistanceFromPreCombatPosition; public float ProximityRadius; }
    public struct AiMoveSpeeds { public ModifiableFloat Walk; public ModifiableFloat Run; public ModifiableFloat Return; }
    public struct Movement { public ModifiableFloat Speed; }
    public struct SpawnTransform { public float3 Position; }
    public struct NetworkId : IEquatable<NetworkId> { public int Normal; public bool Equals(NetworkId o) => Normal == o.Normal; }
    public struct LastTranslation { public float3 Value; }
    public struct EntityOwner { public Entity Owner; }
    public struct LifeTime { public float Duration; }
    public struct PlayerCharacter { public Entity UserEntity; public FixedString64Bytes Name; }
    public struct UserOwner { public NetworkedEntity Owner; }
    public struct Door { [MarshalAs(UnmanagedType.U1)] public bool OpenState; }
    public struct TileBounds { public TileRect Value; }
    public struct TileRect { public int2 Min; public int2 Max; }
    public struct NameableInteractable { public FixedString64Bytes Name; }
    public struct DisabledDueToNoPlayersInRange { }
    public struct DisableWhenNoPlayersInRangeOfChunk { }
    public struct ServantCoffinstation { public NetworkedEntity ConnectedServant; }
    public struct DealDamageOnGameplayEvent { }
    public struct HealOnGameplayEvent { }
    public struct ApplyBuffOnGameplayEvent { }
    public struct CreateGameplayEventsOnHit { }
    public struct HitColliderCast { }
    /// <summary>Marks a V Blood carrier (the host's death system reads it).</summary>
    public struct VBloodUnit { }
    /// <summary>One death, as the host's death system hands it on.</summary>
    public struct DeathEvent { public Entity Died; public Entity Killer; }

    public struct BuffBuffer { public Entity Entity; public PrefabGUID PrefabGuid; }
    public struct ExternalAggroBufferElement { public float Value; public Entity Source; public Entity Applier; }
    public struct AlertBuffer { public float Value; public Entity Entity; }
    public struct AbilityGroupSlotBuffer { public PrefabGUID BaseAbilityGroupOnSlot; }

    public enum TimeOfDay : byte { Day, Night }
    public struct DayNightCycle
    {
        public double ServerTime;
        public TimeOfDay TimeOfDay;
        public float TimeSinceDayStart;
        public double DayTimeStartInSeconds;
        public float DayTimeDurationInSeconds;
        public float NightTimeDurationInSeconds;
    }

    public struct ApplyBuffDebugEvent { public PrefabGUID BuffPrefabGUID; }
    public struct CastAbilityServerDebugEvent { public PrefabGUID AbilityGroup; public NetworkId Who; public Il2CppSystem.Nullable_Unboxed<float3> AimPosition; }
    public struct DismantleTileModelEvent { public NetworkId Target; }

    public static class ServerChatUtils
    {
        /// <summary>The host prints each message with the name of the user it reaches.</summary>
        public static void SendSystemMessageToClient(EntityManager em, User user, ref FixedString512Bytes message) => Console.WriteLine($"[chat {user.CharacterName}] {message}");
    }

    /// <summary>The game's debug-event entry points that the plugin calls.</summary>
    public class DebugEventsSystem
    {
        /// <summary>Puts a buff entity of that prefab in the character's BuffBuffer.</summary>
        public void ApplyBuff(FromCharacter from, ApplyBuffDebugEvent ev)
        {
            var em = World.Server.EntityManager;
            var buff = em.CreateEntity();
            em.AddComponentData(buff, ev.BuffPrefabGUID);
            em.AddComponentData(buff, new EntityOwner { Owner = from.Character });
            if (!em.HasBuffer<BuffBuffer>(from.Character)) em.AddBuffer<BuffBuffer>(from.Character);
            em.GetBuffer<BuffBuffer>(from.Character).Add(new BuffBuffer { Entity = buff, PrefabGuid = ev.BuffPrefabGUID });
        }
        /// <summary>A cast at a point is a strike there: the caster steps up to 1.5 m of it (its spawn point moves along).</summary>
        public void CastAbilityServerDebugEvent(int userIndex, ref CastAbilityServerDebugEvent ev, ref FromCharacter from)
        {
            var em = World.Server.EntityManager;
            if (!ev.AimPosition.has_value || !em.HasComponent<SpawnTransform>(from.Character)) return;
            var aim = ev.AimPosition.value;
            var to = aim - em.GetComponentData<Translation>(from.Character).Value;
            to.y = 0;
            if (math.length(to) > 1.5f) em.SetComponentData(from.Character, new SpawnTransform { Position = aim - math.normalize(to) * 1.5f });
        }
    }

    /// <summary>The prefab collection: any PrefabGUID asked for gets a prefab entity, made on first request.</summary>
    public class PrefabCollectionSystem
    {
        public readonly PrefabMap _PrefabGuidToEntityMap = new();
        public readonly Dictionary<string, PrefabGUID> SpawnableNameToPrefabGuidDictionary = new();
    }
    public class PrefabMap
    {
        /// <summary>How the host builds a prefab entity for a PrefabGUID (set by Program.cs).</summary>
        public static Func<PrefabGUID, Entity> Make;
        private readonly Dictionary<PrefabGUID, Entity> _map = new();
        public bool TryGetValue(PrefabGUID guid, out Entity e)
        {
            if (!_map.TryGetValue(guid, out e)) _map[guid] = e = Make(guid);
            return e != Entity.Null;
        }
    }

    public class GameDataSystem
    {
        public readonly Dictionary<PrefabGUID, string> ItemHashLookupMap = new();
    }

    /// <summary>Chat: the host runs OnUpdate each frame over that frame's chat events, then removes them.</summary>
    public class ChatMessageSystem
    {
        public void OnUpdate()
        {
            var em = World.Server.EntityManager;
            foreach (var e in em.CreateEntityQuery(typeof(ChatMessageEvent)).ToEntityArray(Allocator.Temp)) em.DestroyEntity(e);
        }
    }

    /// <summary>Deaths: the host runs OnUpdate each frame over that frame's death events, then removes them.</summary>
    public class DeathEventListenerSystem
    {
        public void OnUpdate()
        {
            var em = World.Server.EntityManager;
            foreach (var e in em.CreateEntityQuery(typeof(DeathEvent)).ToEntityArray(Allocator.Temp)) em.DestroyEntity(e);
        }
    }

    public struct ApprovedUser { public Entity UserEntity; }
    /// <summary>Connections: OnUserConnected runs for each connect that came in.</summary>
    public class ServerBootstrapSystem
    {
        public readonly Dictionary<NetConnectionId, int> _NetEndPointToApprovedUserIndex = new();
        public readonly List<ApprovedUser> _ApprovedUsersLookup = new();
        public void OnUserConnected(NetConnectionId netConnectionId) { }
    }
}

namespace ProjectM.Network
{
    public struct User
    {
        public FixedString64Bytes CharacterName;
        public NetworkedEntity LocalCharacter;
        public NetworkedEntity ClanEntity;
        public ulong PlatformId;
        public int Index;
        [MarshalAs(UnmanagedType.U1)] public bool IsConnected;
        [MarshalAs(UnmanagedType.U1)] public bool IsAdmin;
    }
    public struct FromCharacter { public Entity User; public Entity Character; }
    public struct ChatMessageEvent { public FixedString512Bytes MessageText; }
}

namespace ProjectM.CastleBuilding
{
    public enum CastleHeartEvent : byte { None, Raid }
    public struct HeartRegion { public RegionBounds Region; }
    public struct RegionBounds { public float3 center; public float3 extents; }
    public struct CastleHeart { public int Level; public Entity CastleTerritoryEntity; public CastleHeartEvent ActiveEvent; public double EventEndTime; public HeartRegion _Region; }
    public struct CastleHeartConnection { public NetworkedEntity CastleHeartEntity; }
    public struct CastleWall { }
    public struct CastleWallPillar { }
    public struct CastleRailing { }
    public struct CastleStairs { }
    public struct CastleFloor { }
    public struct CastleEntrance { }
    public struct CastleTerritory { }
    /// <summary>The 5 x 5 m blocks of a territory (blocks of 10 x 10 half-metre tiles).</summary>
    public struct CastleTerritoryBlocks { public int2 BlockCoordinate; }
    public static class CastleTerritoryExtensions
    {
        public static bool IsTileInTerritory(EntityManager em, int2 tile, ref Entity territory, out CastleTerritory data)
        {
            data = default;
            if (!em.HasBuffer<CastleTerritoryBlocks>(territory)) return false;
            var block = new int2((int)math.floor(tile.x / 10f), (int)math.floor(tile.y / 10f));
            var blocks = em.GetBuffer<CastleTerritoryBlocks>(territory);
            for (int i = 0; i < blocks.Length; i++) if (blocks[i].BlockCoordinate.x == block.x && blocks[i].BlockCoordinate.y == block.y) return true;
            return false;
        }
    }
}

namespace ProjectM.Tiles
{
    /// <summary>World metres to half-metre tiles, offset so tiles are never negative.</summary>
    public static class SpaceConversion
    {
        public static int2 WorldToTile(float2 p) => new((int)math.floor(p.x * 2) + 6400, (int)math.floor(p.y * 2) + 6400);
        public static float2 TileToWorld(int2 t) => new((t.x - 6400) / 2f, (t.y - 6400) / 2f);
    }
}

namespace ProjectM.Shared
{
    public enum DestroyDebugReason { None }
    public static class DestroyUtility
    {
        public static void Destroy(EntityManager em, Entity e, DestroyDebugReason reason = DestroyDebugReason.None, string extra = null, int extraInt = 0) => em.DestroyEntity(e);
    }
}

namespace ProjectM.Scripting
{
    public class ServerScriptMapper
    {
        public ServerGameManager GetServerGameManager() => new();
    }
    public struct ServerGameManager
    {
        private static int _networkIds = 1_000_000;
        /// <summary>A copy of the prefab entity for that PrefabGUID.</summary>
        public Entity InstantiateEntityImmediate(Entity owner, PrefabGUID guid)
        {
            var world = World.Server;
            if (!world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap.TryGetValue(guid, out var prefab)) return Entity.Null;
            var e = world.EntityManager.Instantiate(prefab);
            if (world.EntityManager.HasComponent<NetworkId>(e)) world.EntityManager.SetComponentData(e, new NetworkId { Normal = ++_networkIds });
            return e;
        }
    }
}

namespace ProjectM
{
    public static class InventoryUtilitiesServer
    {
        /// <summary>Records a dropped item in the command buffer; it appears on playback.</summary>
        public static void CreateDroppedItemEntity(EntityManager em, EntityCommandBuffer ecb, Dictionary<PrefabGUID, string> items, float3 pos, PrefabGUID guid, int amount)
            => ecb.Add(m =>
            {
                var e = m.CreateEntity();
                m.AddComponentData(e, guid);
                m.AddComponentData(e, new Translation { Value = pos });
                m.AddComponentData(e, new DroppedItem { Amount = amount });
                Console.WriteLine(FormattableString.Invariant($"[drop] {amount} x {guid.GuidHash} at ({pos.x:F1}, {pos.y:F1}, {pos.z:F1})"));
            });
    }
    public struct DroppedItem { public int Amount; }
}

namespace Unity.Entities
{
    /// <summary>Changes recorded now and made on Playback.</summary>
    public class EntityCommandBuffer
    {
        private readonly List<Action<EntityManager>> _ops = new();
        public EntityCommandBuffer(Allocator allocator) { }
        public void Add(Action<EntityManager> op) => _ops.Add(op);
        /// <summary>
        /// This runs the recorded actions in order, then clears them, so the same buffer can take
        /// new records and be played back again. Unity's EntityCommandBuffer, by default, allows
        /// one playback only and throws on a second.
        /// </summary>
        public void Playback(EntityManager em) { foreach (var op in _ops) op(em); _ops.Clear(); }
        public void Dispose() { }
    }
}

// These make the namespaces the plugin's usings name exist.
namespace ProjectM.Gameplay.Systems { public class NamespaceAnchor { } }
namespace ProjectM.CastleBuilding.Destruction { public class NamespaceAnchor { } }
namespace ProjectM.Physics { public class NamespaceAnchor { } }
namespace ProjectM.Shared.Systems { public class NamespaceAnchor { } }
namespace ProjectM.Pathfinding { public class NamespaceAnchor { } }
namespace ProjectM.Gameplay.Scripting { public class NamespaceAnchor { } }
namespace ProjectM.CodeGeneration { public class NamespaceAnchor { } }
namespace ProjectM.Castle { public class NamespaceAnchor { } }
namespace ProjectM.Buildings { public class NamespaceAnchor { } }
namespace BepInEx.Core.Logging.Interpolation { public class NamespaceAnchor { } }
namespace BepInEx.Unity.IL2CPP.Utils { public class NamespaceAnchor { } }
