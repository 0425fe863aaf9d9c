using Il2CppInterop.Runtime;
using ProjectM.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace CastleSieges;

internal static class Ecs
{
    public static World Server;

    // item names by hash, for the spoils lines: the labels of the plugin's reward tables
    public static readonly Dictionary<int, string> Names = RewardItems.Books.Select(b => (b.hash, b.label)).Concat(RewardItems.JewelsT1).Concat(RewardItems.Shattered.Select(w => (w.hash, w.label))).ToDictionary(w => w.hash, w => w.label);

    public static bool FindServerWorld()
    {
        // The world is found again by name only after the cached one is destroyed or before it is
        // first set.
        if (Server != null && Server.IsCreated) return true;
        foreach (var w in World.s_AllWorlds)
            if (w.Name == "Server") { Server = w; return true; }
        return false;
    }

    // component types are looked up by IL2CPP type; cache them so queries don't recreate them
    private static class ComponentTypeCache<T>
    {
        /// <summary>
        /// These are built once per T on first use and then shared by every query and read.
        /// </summary>
        public static readonly ComponentType ReadOnly = ComponentType.ReadOnly(Il2CppType.Of<T>());
        public static readonly ComponentType ReadWrite = ComponentType.ReadWrite(Il2CppType.Of<T>());
    }
    public static ComponentType RO<T>() => ComponentTypeCache<T>.ReadOnly;
    public static ComponentType RW<T>() => ComponentTypeCache<T>.ReadWrite;

    public static EntityManager EM => Server.EntityManager;

    /// <summary>
    /// This copies the raw component bytes. The caller must know the entity has T, and T must match
    /// the game's layout.
    /// </summary>
    public static unsafe T Read<T>(this Entity e) where T : unmanaged
    {
        return *(T*)EM.GetComponentDataRawRO(e, RO<T>().TypeIndex);
    }

    public static unsafe void Write<T>(this Entity e, T value) where T : unmanaged
    {
        EM.SetComponentDataRaw(e, ComponentTypeCache<T>.ReadWrite.TypeIndex, &value, sizeof(T));
    }

    // update one field of a component in place, leaving the rest as the game set it
    public static unsafe void WriteField<T, TField>(this Entity e, string field, TField value)
        where T : unmanaged where TField : unmanaged
    {
        var ct = ComponentTypeCache<T>.ReadWrite;
        var p = (byte*)EM.GetComponentDataRawRW(e, ct.TypeIndex);
        // OffsetOf needs the declared field name exactly and throws if T has no such field.
        var offset = Marshal.OffsetOf<T>(field).ToInt32();
        *(TField*)(p + offset) = value;
    }

    public static bool Has<T>(this Entity e) => EM.HasComponent(e, RO<T>());

    // The entity itself, so a read can be chained on it: Ecs.OfEntity(e).Read<T>().
    public static Entity OfEntity(Entity e) => e;

    // A NativeArray's data can be walked directly through its buffer pointer without
    // calling into the game for each element - far faster than the safe accessors.
    // Only use it when we've proved the array really is what it claims; otherwise we
    // fall back to the safe route rather than misread memory.
    private static class Fast<T> where T : unmanaged
    {
        /// <summary>
        /// The state is shared by every array of T. Once it is 2, the fast path is never tried
        /// again for that T.
        /// </summary>
        public static int State;        // 0 untested, 1 works, 2 doesn't - fall back
    }

    public static unsafe T* Ptr<T>(NativeArray<T> a) where T : unmanaged
    {
        // Empty arrays return null, so callers take the safe loop, which then does nothing.
        if (Fast<T>.State == 2 || a.Length == 0) return null;
        try
        {
            var p = (T*)a.m_Buffer;
            if (p == null) return null;
            if (Fast<T>.State == 0)
            {
                // belt and braces: the first and last elements must match the safe accessor
                T first = a[0], last = a[a.Length - 1];
                // This byte-for-byte check runs only on the first non-empty array of each T.
                bool ok = UnsafeEq(&first, p) && UnsafeEq(&last, p + a.Length - 1);
                Fast<T>.State = ok ? 1 : 2;
                if (!ok) Plugin.L.LogInfo($"PVESieges: reading {typeof(T).Name} arrays directly isn't available; using the slower way.");
            }
            return Fast<T>.State == 1 ? p : null;
        }
        catch { Fast<T>.State = 2; return null; }
    }
    private static unsafe bool UnsafeEq<T>(T* a, T* b) where T : unmanaged
    {
        var pa = (byte*)a; var pb = (byte*)b;
        for (int i = 0; i < sizeof(T); i++) if (pa[i] != pb[i]) return false;
        return true;
    }

    // Entity queries are expensive to create but safe to reuse while the world is
    // unchanged, so they are cached by component types and cleared if the world
    // is ever recreated.
    private static readonly Dictionary<(int, int, int), EntityQuery> Queries = new();
    private static World _queriesWorld;
    private static bool _bulkFailed;

    public static EntityQuery CachedQuery(ComponentType[] types) => GetQuery(types);

    private static EntityQuery GetQuery(ComponentType[] types)
    {
        // A recreated world invalidates every cached query, so the cache starts over.
        if (!ReferenceEquals(_queriesWorld, Server)) { Queries.Clear(); _queriesWorld = Server; }
        // The key uses the first three type indices, with -1 padding. For example, two types give
        // (a, b, -1). Order counts, so (A,B) and (B,A) are separate entries.
        var key = (types.Length > 0 ? (int)types[0].TypeIndex : -1,
                   types.Length > 1 ? (int)types[1].TypeIndex : -1,
                   types.Length > 2 ? (int)types[2].TypeIndex : -1);
        // queries with more than three component types don't fit the key, so they
        // are never cached and are disposed after use
        if (types.Length > 3 || !Queries.TryGetValue(key, out var q))
        {
            q = EM.CreateEntityQuery(types);
            // Queries that are not cached belong to the caller, which is why every path below
            // disposes them when there are more than three types.
            if (types.Length <= 3) Queries[key] = q;
        }
        return q;
    }

    private static readonly List<Entity> Empty = new();

    // entities together with their positions, read as two plain C# lists. This
    // avoids one managed call per entity that the per-entity Read<Translation> costs.
    public static unsafe (List<Entity> entities, List<float3> positions) QueryPos(params ComponentType[] types)
    {
        var q = GetQuery(types);
        var entities = new List<Entity>();
        var positions = new List<float3>();
        // An empty query skips allocating the TempJob arrays.
        if (q.IsEmptyIgnoreFilter)
        {
            if (types.Length > 3) q.Dispose();
            return (entities, positions);
        }

        // TempJob memory must be released, so it is disposed in the finally below.
        var ents = q.ToEntityArray(Allocator.TempJob);
        try
        {
            entities.Capacity = ents.Length;
            positions.Capacity = ents.Length;
            Entity* pe = Ptr(ents);
            if (pe != null) { for (int i = 0; i < ents.Length; i++) entities.Add(pe[i]); }
            else foreach (var e in ents) entities.Add(e);

            if (!_bulkFailed)
            {
                try
                {
                    var poses = q.ToComponentDataArray<Translation>(Allocator.TempJob);
                    try
                    {
                        // A length mismatch leaves positions empty, and the per-entity read below
                        // takes over.
                        if (poses.Length == ents.Length)
                        {
                            Translation* pp = Ptr(poses);
                            if (pp != null) { for (int i = 0; i < poses.Length; i++) positions.Add(pp[i].Value); }
                            else foreach (var p in poses) positions.Add(p.Value);
                        }
                    }
                    finally { poses.Dispose(); }
                }
                catch (Exception ex)
                {
                    // After one failure, bulk reads are skipped for the rest of the run.
                    _bulkFailed = true;
                    // Partially added positions would misalign with the entities.
                    positions.Clear();
                    Plugin.L.LogInfo($"PVESieges: reading positions in bulk isn't available ({ex.Message}); reading them one by one.");
                }
            }
            // if the bulk read didn't line up 1:1 with the entities, read positions by entity instead
            if (positions.Count != entities.Count)
            {
                positions.Clear();
                foreach (var e in entities) positions.Add(e.Read<Translation>().Value);
            }
        }
        finally
        {
            ents.Dispose();
            if (types.Length > 3) q.Dispose();
        }
        return (entities, positions);
    }

    public static List<Entity> Query(params ComponentType[] types)
    {
        var q = GetQuery(types);
        if (q.IsEmptyIgnoreFilter)
        {
            if (types.Length > 3) q.Dispose();
            // This shared list is returned to every caller of an empty query, so callers must not
            // add to it.
            return Empty;
        }
        var arr = q.ToEntityArray(Allocator.TempJob);
        var list = new List<Entity>(arr.Length);
        try
        {
            unsafe
            {
                var p = Ptr(arr);
                if (p != null) { for (int i = 0; i < arr.Length; i++) list.Add(p[i]); }
                else foreach (var e in arr) list.Add(e);
            }
        }
        finally
        {
            arr.Dispose();
            if (types.Length > 3) q.Dispose();
        }
        return list;
    }
}
