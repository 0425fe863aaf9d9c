using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using ProjectM;
using ProjectM.CastleBuilding;

namespace CastleSieges;

/// <summary>
/// Where every piece of player built structure IS, kept up to date instead of asked for every time.
/// </summary>
internal static class PieceIndex
{
    /// <summary>
    /// The order must match the indices in Types and Marker: 0 to 5 are the six piece kinds and All
    /// is index 6, which is why Kinds is 7.
    /// </summary>
    public enum Kind { Wall, Door, Pillar, Railing, Stairs, Floor, All }
    private const int Kinds = 7;

    /// <summary>One size serves every lookup.</summary>
    private const float Cell = 32f;

    private sealed class Snap
    {
        public readonly Dictionary<(int, int), List<(Entity, float3)>>[] Cells = new Dictionary<(int, int), List<(Entity, float3)>>[Kinds];
        public readonly int[] Counts = new int[Kinds];
        public Snap()
        {
            for (int i = 0; i < Kinds; i++) Cells[i] = new Dictionary<(int, int), List<(Entity, float3)>>();
        }
    }

    private static Snap _live, _build;
    private static World _world;

    private static int _kind, _cursor;
    private static bool _open, _posOk;
    /// <summary>
    /// Starting at -1, which is also the unreadable marker, means the first sweep can never reuse a
    /// kind.
    /// </summary>
    private static readonly int[] _sweptVersion = { -1, -1, -1, -1, -1, -1, -1 };

    /// <summary>
    /// The collection versions read, kind by kind, for the build that is running. Finishing
    /// adopts THIS row - never a fresh sample.
    /// </summary>
    private static readonly int[] _buildVersion = new int[Kinds];
    private static float _sweepStart = -1000f, _allAt = -1000f;

    public static bool Ready => _live != null && _world == Ecs.Server;
    public static int Count(Kind k) => _live?.Counts[(int)k] ?? 0;

    /// <summary>What a kind IS: every component its query is built from.</summary>
    private static ComponentType[] Types(int kind) => kind switch
    {
        0 => new ComponentType[] { Ecs.RO<CastleWall>(), Ecs.RO<CastleHeartConnection>(), Ecs.RO<Translation>() },
        1 => new ComponentType[] { Ecs.RO<Door>(), Ecs.RO<CastleHeartConnection>(), Ecs.RO<Translation>() },
        2 => new ComponentType[] { Ecs.RO<CastleWallPillar>(), Ecs.RO<CastleHeartConnection>(), Ecs.RO<Translation>() },
        3 => new ComponentType[] { Ecs.RO<CastleRailing>(), Ecs.RO<CastleHeartConnection>(), Ecs.RO<Translation>() },
        4 => new ComponentType[] { Ecs.RO<CastleStairs>(), Ecs.RO<CastleHeartConnection>(), Ecs.RO<Translation>() },
        5 => new ComponentType[] { Ecs.RO<CastleFloor>(), Ecs.RO<CastleHeartConnection>(), Ecs.RO<Translation>() },
        _ => new ComponentType[] { Ecs.RO<CastleHeartConnection>(), Ecs.RO<Translation>() },
    };

    /// <summary>What makes an entity a member of a kind.</summary>
    private static ComponentType Marker(int kind) => kind switch
    {
        0 => Ecs.RO<CastleWall>(),
        1 => Ecs.RO<Door>(),
        2 => Ecs.RO<CastleWallPillar>(),
        3 => Ecs.RO<CastleRailing>(),
        4 => Ecs.RO<CastleStairs>(),
        5 => Ecs.RO<CastleFloor>(),
        _ => Ecs.RO<CastleHeartConnection>(),
    };
    /// <summary>The collection version of one kind, read from its own query. -1 when unreadable.</summary>
    private static int KindVersion(int kind)
    {
        // After one failed read, versions are never tried again, so every later sweep rescans
        // every kind.
        if (_versionsFailed) return -1;
        try
        {
            var q = Ecs.CachedQuery(new[] { Marker(kind) });
            return q.GetCombinedComponentOrderVersion();
        }
        catch
        {
            _versionsFailed = true;
            return -1;
        }
    }

    private static bool _versionsFailed;

    /// <summary>
    /// A single number that changes when a piece is built or demolished - every kind's collection
    /// version combined. -1 when unreadable.
    /// </summary>
    public static long StructureVersion()
    {
        long v = 0;
        for (int kind = 0; kind < (int)Kind.All; kind++)
        {
            int x = KindVersion(kind);
            // One unreadable kind makes the whole number unreadable.
            if (x < 0) return -1;
            // This covers kinds 0 to 5 only, since All is left out. For example, versions 2 then 5
            // give 2*1000003+5 = 2000011. Long arithmetic wraps unchecked.
            v = v * 1_000_003 + x;
        }
        return v;
    }

    /// <summary>
    /// Bring the index up to date, a bounded slice at a time. Called every frame, so it must be cheap
    /// to call: a kind is only rescanned when the server says that kind has changed.
    /// </summary>
    public static void Step(float now, bool busy, float budgetMs)
    {
        // Entities from the old world mean nothing in the new one, so both snapshots and any open
        // arrays are dropped.
        if (_world != Ecs.Server) { Close(); _build = null; _live = null; _world = Ecs.Server; }
        if (_build == null)
        {
            // Once a snapshot exists, a new sweep waits 5 s when busy and 30 s otherwise. With no
            // snapshot it starts at once.
            if (_live != null && now - _sweepStart < (busy ? 5f : 30f)) return;
            _build = new Snap(); _kind = 0; _sweepStart = now;
        }
        long t0 = Stopwatch.GetTimestamp();
        // Milliseconds are converted to Stopwatch ticks. For example, 2 ms at 10,000,000 ticks/s
        // is 20,000 ticks.
        long budget = (long)(budgetMs * Stopwatch.Frequency / 1000.0);
        Run(t0, budget);
    }

    /// <summary>
    /// The same sweep, to the end, now.
    /// </summary>
    private static void BuildNow(float now)
    {
        if (_world != Ecs.Server) { Close(); _build = null; _live = null; _world = Ecs.Server; }
        if (_build == null) { _build = new Snap(); _kind = 0; _sweepStart = now; }
        // This budget is large enough that the sweep runs to the end.
        Run(Stopwatch.GetTimestamp(), long.MaxValue / 4);
    }

    private static NativeArray<Entity> _ents;
    private static NativeArray<Translation> _pos;
    private static bool _bulkFailed;
    private static unsafe Entity* _entsPtr;
    private static unsafe Translation* _posPtr;

    private static unsafe void Close()
    {
        _entsPtr = null; _posPtr = null;
        if (!_open) return;
        try { _ents.Dispose(); } catch { }
        // A length-mismatched _pos was already disposed in OpenKind, and a throwing read left
        // _posOk false.
        if (_posOk) { try { _pos.Dispose(); } catch { } }
        _open = false; _posOk = false;
    }

    private static unsafe void OpenKind()
    {
        var q = Ecs.CachedQuery(Types(_kind));
        // Entities and positions come out in one pass, together.
        _ents = q.ToEntityArray(Allocator.Persistent);
        _posOk = false;
        // After one failed bulk read, positions are always read entity by entity.
        if (!_bulkFailed)
        {
            try
            {
                _pos = q.ToComponentDataArray<Translation>(Allocator.Persistent);
                // Bulk positions are used only when they line up one-to-one with the entities.
                _posOk = _pos.Length == _ents.Length;
                if (!_posOk) _pos.Dispose();
            }
            catch { _bulkFailed = true; }
        }
        _entsPtr = Ecs.Ptr(_ents);
        _posPtr = _posOk ? Ecs.Ptr(_pos) : null;
        _open = true; _cursor = 0;
    }

    private static unsafe void Run(long t0, long budget)
    {
        try
        {
            int did = 0;
            while (_build != null)
            {
                if (!_open)
                {
                    // A kind whose own collection version is unchanged holds the same entities at the
                    // same positions.
                    int v = KindVersion(_kind);
                    _buildVersion[_kind] = v;
                    // All is copied from the live snapshot for 30 s after its last real scan,
                    // whatever its version. Its version row keeps the old value so Finish carries
                    // it forward unchanged.
                    bool owed = _kind == (int)Kind.All && _live != null && UnityEngine.Time.time - _allAt < 30;
                    if (owed) { v = _sweptVersion[_kind]; _buildVersion[_kind] = v; }
                    if (owed || v >= 0 && _live != null && v == _sweptVersion[_kind])
                    {
                        // The dictionary is shared, not copied. Only kinds that are opened write,
                        // and those write into the new dictionary that Snap made.
                        _build.Cells[_kind] = _live.Cells[_kind];
                        _build.Counts[_kind] = _live.Counts[_kind];
                        if (++_kind >= Kinds) { Finish(); return; }
                        continue;
                    }
                    if (_kind == (int)Kind.All) _allAt = UnityEngine.Time.time;
                    OpenKind();
                }
                var cells = _build.Cells[_kind];
                int n = _ents.Length;
                while (_cursor < n)
                {
                    Entity e = _entsPtr != null ? _entsPtr[_cursor] : _ents[_cursor];
                    float3 p;
                    if (_posOk) p = _posPtr != null ? _posPtr[_cursor].Value : _pos[_cursor].Value;
                    else
                    {
                        // Without bulk positions, entities that have since vanished are skipped.
                        if (!Ecs.EM.Exists(e)) { _cursor++; continue; }
                        p = Ecs.Read<Translation>(e).Value;
                    }
                    // Y is ignored. For example, x = -1 gives column -1 and x = 40 gives column 1.
                    var key = ((int)math.floor(p.x / Cell), (int)math.floor(p.z / Cell));
                    if (!cells.TryGetValue(key, out var list)) cells[key] = list = new List<(Entity, float3)>();
                    list.Add((e, p));
                    _build.Counts[_kind]++;
                    _cursor++; did++;
                    // The clock is read only every 128 entities, so a slice can overrun by up to
                    // 127 entities. _cursor stays put and the next Step resumes here.
                    if ((did & 127) == 0 && Stopwatch.GetTimestamp() - t0 > budget) return;
                }
                Close();
                if (++_kind >= Kinds) { Finish(); return; }
                if (Stopwatch.GetTimestamp() - t0 > budget) return;
            }
        }
        catch (Exception ex)
        {
            // The partial build is thrown away but _live is kept. A fresh sweep begins after the
            // usual wait.
            Close(); _build = null;
            Plugin.L.LogWarning($"PVESieges: castle piece index: {ex.Message}");
        }
    }

    private static void Finish()
    {
        // Adopts the versions each walk ACTUALLY READ, not a fresh sample.
        for (int i = 0; i < Kinds; i++) _sweptVersion[i] = _buildVersion[i];
        // Readers only ever see a finished snapshot.
        _live = _build; _build = null;
    }

    /// <summary>
    /// Every entity of <paramref name="kind"/> standing within <paramref name="radius"/> of any of the
    /// given points, passing <paramref name="keep"/>, and - when <paramref name="alive"/> - still existing.
    /// </summary>
    public static List<(Entity e, float3 pos)> Near(Kind kind, IEnumerable<float2> centres, float radius,
        Func<float3, bool> keep = null, bool alive = true)
    {
        if (!Ready)
        {
            // The first lookup with no index builds the whole index synchronously.
            long t0 = Prof.Start(); BuildNow(UnityEngine.Time.time);
            Prof.Stop("castle piece index (first, all at once)", t0);
        }
        var result = new List<(Entity, float3)>();
        if (_live == null) return result; // BuildNow could not make one either
        var cells = _live.Cells[(int)kind];
        // Each grid cell is visited once, so overlapping centres never report an entity twice.
        var hit = new HashSet<(int, int)>();
        float r2 = radius * radius;
        // For example, a radius of 40 gives ceil(40/32) = 2, which searches a 5x5 block of cells
        // around each centre.
        int reach = (int)math.ceil(radius / Cell);
        // The centres are copied once because they are enumerated again for every entity.
        var cs = new List<float2>(centres);
        foreach (var c in cs)
        {
            int cx = (int)math.floor(c.x / Cell), cz = (int)math.floor(c.y / Cell);
            for (int dx = cx - reach; dx <= cx + reach; dx++)
                for (int dz = cz - reach; dz <= cz + reach; dz++)
                    if (hit.Add((dx, dz)) && cells.TryGetValue((dx, dz), out var list))
                        foreach (var (e, p) in list)
                        {
                            var p2 = new float2(p.x, p.z);
                            bool near = false;
                            // An entity counts if it is within radius of any centre, not just the
                            // one whose block found it.
                            foreach (var cc in cs) if (math.distancesq(p2, cc) <= r2) { near = true; break; }
                            if (!near || (keep != null && !keep(p))) continue;
                            // The existence check comes last, after the cheaper filters.
                            if (alive && !Ecs.EM.Exists(e)) continue;
                            result.Add((e, p));
                        }
        }
        return result;
    }

    public static List<(Entity e, float3 pos)> Near(Kind kind, float2 centre, float radius,
        Func<float3, bool> keep = null, bool alive = true) => Near(kind, new[] { centre }, radius, keep, alive);
}
