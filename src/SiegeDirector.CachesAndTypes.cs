/*
 * Holds the shared static state of the partial SiegeDirector class, along with the nested types
 * that describe a siege and its helpers. The static state covers per-entity and per-guid caches,
 * command queues and guid lookup tables. Many caches pair their data with a frame number, a
 * timestamp or a version field that starts at a negative sentinel, so they read as never filled
 * until first refreshed. Siege gathers one siege's mutable state and refers to WalkGraph, Route,
 * PlotMap and Bomb objects. SpawnJob carries a Siege reference together with the unit and position
 * to spawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using Unity.Entities;
using Unity.Mathematics;

namespace CastleSieges;

public partial class SiegeDirector
{
    /// <summary>
    /// Frame and time stamps for the online and connected lookups; the negative start values mark
    /// them as not yet refreshed.
    /// </summary>
    static int _onlineFrame = -1;
    static float _connUsersAt = -100f;
    static int _connectedFrame = -1;
    static float _playerHeartsAt = -100f;

    /// <summary>
    /// Caches an int level per int key, so a key is worked out once and then read back.
    /// </summary>
    static readonly Dictionary<int, int> _prefabLevel = new();
    /// <summary>
    /// Stores a field's component type index and byte offset, per type and field name pair.
    /// </summary>
    static readonly Dictionary<(Type, string), (int TypeIndex, int Offset)> _modAt = new();

    /// <summary>
    /// Per-entity positions, valid only for the frame stored in _posFrame; entries from an older
    /// frame are stale.
    /// </summary>
    static readonly Dictionary<Entity, float3> _posCache = new();
    static int _posFrame = -1;

    static float _workingSetAt = -1000f;
    /// <summary>
    /// One shared empty trail list; anything added to it would be seen by every reader that
    /// receives it.
    /// </summary>
    static readonly List<(float3 At, int Seg)> NoTrail = [];
    /// <summary>
    /// Per-entity sets of int2 cells, each stored with the time it was built.
    /// </summary>
    static readonly Dictionary<Entity, (HashSet<int2> blocks, float at)> _terrBlocks = new();
    static readonly Dictionary<(int, int), bool> _insidePlot = new();
    static float _insidePlotAt = -100f;
    /// <summary>
    /// Not readonly, so the whole map can be swapped for a new one; _piecesAt and _piecesVer stamp
    /// when and for which version it was built, and _piecesVer starts at -2.
    /// </summary>
    static Dictionary<Entity, List<Entity>> _pieces = [];
    static float _piecesAt = -100f;
    static long _piecesVer = -2;
    static Dictionary<Entity, List<Entity>> _nearPieces = [];
    static readonly HashSet<Entity> Broken = []; // wall pieces taken this wave
    static readonly Dictionary<Entity, int> _bombsTaken = [];
    /// <summary>
    /// Prefab guid values, used only for membership checks with Contains.
    /// </summary>
    static readonly HashSet<int> WideDoors = [-1378161357, 809177531, 1407457927, 1790947395];
    static readonly HashSet<int> Entrances = [-1293632412, 728150320, -251630856,
        996421136, 1960255814, -2018964383, 1451022870]; // front doors — never auto-opened
    /// <summary>
    /// Memoised yes/no answers per int key, so each key is evaluated once.
    /// </summary>
    static readonly Dictionary<int, bool> _isTough = [];
    static readonly Dictionary<int, bool> _canSap = [];
    static float _fuseBurn = -1;
    /// <summary>
    /// _geom keeps a centre and half-size per entity; _rect keeps an XZ footprint (Min, Max) plus a
    /// top height.
    /// </summary>
    static readonly Dictionary<Entity, (float3 Pos, float Half)> _geom = [];
    static readonly Dictionary<Entity, (float2 Min, float2 Max, float Top)> _rect = [];
    static readonly HashSet<int> _toldGeom = [];
    static readonly Dictionary<Entity, (float3 at, float since)> _geomAt = [];

    /// <summary>
    /// Keyed by list identity, not contents: a grid stays attached only while its list instance is
    /// reachable, and a new list gets a new grid. Changing an existing list in place leaves its old
    /// grid attached.
    /// </summary>
    static readonly ConditionalWeakTable<
        List<(float2 A, float2 B, float R)>, WallGrid> _wallGrids = [];

    /// <summary>
    /// Route has no equality override, so keys match by Route reference plus wave number.
    /// </summary>
    static readonly Dictionary<(Route R, int Wave), Entity> _stepDoor = [];
    static readonly HashSet<int> _toldThick = [];

    /// <summary>
    /// Compares b to a, so sorting puts the highest Score first.
    /// </summary>
    static readonly Comparison<(float3 Pos, float Score)> ByScoreDesc = (a, b) => b.Score.CompareTo(a.Score);

    /// <summary>
    /// Each kill keeps the prefab guid of the one that died.
    /// </summary>
    static readonly Queue<(Entity Target, Entity Killer, int Prefab)> Kills = [];

    /// <summary>
    /// Commands are queued with the issuing user entity and their raw argument, then taken off the
    /// queue later.
    /// </summary>
    static readonly Queue<(Entity User, string Arg)> SiegeRequests = [];
    static readonly Queue<(Entity User, string Arg)> StopRequests = [];
    static readonly Dictionary<ulong, bool> _msgChoice = new();
    static readonly Queue<(Entity Player, string Value)> MsgRequests = [];

    /// <summary>
    /// Opt-out state per entity, with requests queued as (player, out) pairs to be applied later.
    /// </summary>
    static readonly HashSet<Entity> _optedOut = [];
    static readonly Queue<(Entity Player, bool Out)> OptRequests = [];
    /// <summary>
    /// Per-entity pair of floats, Left and At, for players in the joining state.
    /// </summary>
    static readonly Dictionary<Entity, (float Left, float At)> _joining = [];
    static readonly HashSet<Entity> _toldJoin = [];

    /// <summary>
    /// Each row pairs a short lookup name with an int id and a readable description; the field is
    /// internal so other code in the assembly can read it.
    /// </summary>
    internal static readonly (string name, int id, string desc)[] VfxNames =
    [
        ("crimsonnova", -346299479, "Dracula's crimson nova"),
        ("bloodsoul",   250152500,  "feeding on one of Dracula's blood souls"),
        ("feeddracula", 1340086775, "feeding on Dracula"),
        ("ringofblood", 1035629642, "the end of Dracula's Ring of Blood"),
        ("fountain",    -1830781170,"the Blood Fountain's eruption")];

    /// <summary>
    /// Per-entity lookups; _aliveNow answers are valid only for the frame held in _aliveFrame.
    /// </summary>
    static readonly Dictionary<Entity, byte> _kindOf = [];
    static readonly Dictionary<Entity, Entity> _ownerOf = [];
    static readonly Dictionary<Entity, bool> _aliveNow = [];
    static int _aliveFrame = -1;

    static readonly Dictionary<Entity, int> _spawnTeam = [];

    /// <summary>
    /// Rows list the scroll id, a display name and a Json value; rows with Json 1 come first, then
    /// Json 2, each group in alphabetical order.
    /// </summary>
    static readonly (int Scroll, string Brick, int Json)[] PassiveScrolls =
    [
        (806031638,  "Arcane Animator",        1),
        (1561531999, "Blood Spray",            1),
        (-1012087769,"Blood Type Efficiency",  1),
        (-744023422, "Chaos Kindling",         1),
        (1314569175, "Chill Weave",            1),
        (759629166,  "Cold Soul",              1),
        (-295674777, "Enhanced Conductivity",  1),
        (1532551951, "Flowing Sorcery",        1),
        (177536500,  "Lightning Fast Strikes", 1),
        (201124833,  "Renewing Flames",        1),
        (-1150810012,"Soul Drinker",           1),
        (-1645974345,"Spiritual Infusion",     1),
        (583764996,  "Bastion",                2),
        (-1289785922,"Dark Enchantment",       2),
        (-1305686817,"Embrace Mayhem",         2),
        (1725419936, "Feral Haste",            2),
        (-1361596609,"Hunger For Power",       2),
        (765693103,  "Lethal Strikes",         2),
        (-1402113736,"Overpower",              2),
        (1913822231, "Rampage",                2),
        (1703128595, "Ravenous Strikes",       2),
        (-1381982890,"Turbulent Velocity",     2),
        (-1034273124,"V Blood Slayer",         2),
        (814603706,  "Wicked Power",           2)];

    /// <summary>
    /// Scans Sheets.Units in order with a case-sensitive == on Id. The first match wins on
    /// duplicates, and the default value is returned when nothing matches.
    /// </summary>
    internal static UnitRow UnitByName(string id) =>
        Sheets.Units.FirstOrDefault(u => u.Id == id);

    /// <summary>
    /// Keeps x and z and drops height, e.g. (1, 2, 3) becomes (1, 3).
    /// </summary>
    internal static float2 Flat(float3 p) => new(p.x, p.z);

    /// <summary>
    /// Same projection as Flat, dropping y.
    /// </summary>
    internal static float2 ToXZ(float3 v) => new(v.x, v.z);

    /// <summary>
    /// Mutable state for one running siege; most float fields hold times and start negative when
    /// unset.
    /// </summary>
    private sealed class Siege
    {
        public Entity Captain;
        public string CaptainName;
        public float NextAura;
        public bool ToldCaptainDown;
        public bool ToldServantsHold;

        /// <summary>
        /// Defaults until the siege is configured: Kind "random" and SheetMax 3.
        /// </summary>
        public string Kind = "random";
        public int SheetMax = 3;

        public List<Entity> Tracked = [];

        public int WaveSize;
        public float HuntUntil;
        public float WaveStartedAt;
        public Entity MainDoor;
        public Entity Heart;
        public Entity Owner;
        public float3 Home;
        public float HeartCheckAt;
        public float3? OpenFor;
        public float3 OpenAt;
        public FactionRow Faction;
        /// <summary>
        /// Maps wave 1..WaveCount evenly onto 1..SheetMax, rounding halves up. For example, with
        /// WaveCount 5 and SheetMax 3: wave 2 gives 1*2/4 = 0.5, which rounds to 1, so sheet 2;
        /// wave 3 gives 4/4 = 1, so sheet 2; wave 5 gives 3. The clamp keeps out-of-range waves
        /// inside 1..SheetMax, and a single-wave siege uses SheetMax.
        /// </summary>
        public int SheetWave =>
            WaveCount > 1
            ? Math.Clamp(1
                + (int)Math.Round(
                    (double)((Wave - 1) * (SheetMax - 1))
                    / (WaveCount - 1), MidpointRounding.AwayFromZero),
                1, SheetMax)
            : SheetMax;
        public List<Entity> Blockers = [];
        public List<Entity> Neighbours = [];
        public HashSet<Entity> Frames = [];
        public HashSet<Entity> DoorFrames = [];
        public List<Entity> Obstacles = [];
        public float HeartHeldSince = -1f;
        /// <summary>
        /// Cached structure list, stamped by StructureAt and StructureVer; the version starts at
        /// -2.
        /// </summary>
        public List<(Entity, float3, float)> Structure;
        /// <summary>
        /// TrailViewVer and TrailViewPrune start at -1 while TrailVer starts at 0, so the two
        /// versions differ before any view is built.
        /// </summary>
        public int TrailVer;
        public List<(float3 At, int Seg)> TrailView;
        public int TrailViewVer = -1;
        public int TrailViewPrune = -1;
        public float StructureAt;
        public long StructureVer = -2;
        public bool Sealed;
        public float SealedAt = -100f;
        public PlotMap SealedFor;
        public float BreachPause;
        public Entity LastBreach;
        public List<float3> Spots;
        public float SpotsAt = -100f;
        public bool TerrChecked;
        public List<Entity> NearTerritories;
        public float NearTerritoriesAt = -100f;
        /// <summary>
        /// Per-siege caches keyed by int cells, so they are dropped together with the siege.
        /// </summary>
        public Dictionary<(int, int), bool> TerrCache = [];
        public Dictionary<(int, int), bool> AnyTerrCache = [];
        public Dictionary<(int, int), bool> PocketCache = [];
        public int ToldEnclosed;
        public Dictionary<(int, int, int), bool> EnclosedCache = new();
        public List<float3> GroundList;
        public float GroundBuiltAt = -1f;
        public float GroundSpotsAt = -1f;
        public float GroundCut = -1f;
        /// <summary>
        /// Starts at float.MaxValue, so any real height compares below it.
        /// </summary>
        public float CutY = float.MaxValue;
        public float CutAt = -100f;
        public int Wave, WaveCount;
        public Phase Phase;
        public float PhaseEnds;
        public float NextWaveAt;
        public float CollectUntil;
        public float NextRegroup;
        public float3 FormUp;
        /// <summary>
        /// Wall segments as endpoint pairs with a radius; this list instance is also the key used
        /// in _wallGrids.
        /// </summary>
        public List<(float2 A, float2 B, float R)> WallCache;
        public float WallCacheScan;
        public int WallCacheBroken;
        public float NextBlockerScan;
        public float NextMarch;
        public float NextUpkeep;
        public int PendingSpawns;
        public bool ToldWalls;
        public bool ToldBreach;
        public CastleHeartEvent HeartEventBefore;
        public float3? GatePoint;
        public int Level;
        public WalkGraph Walks;
        public bool ToldGhostStrip;
        public int GhostStrips;
        public int GhostOthers;
        public int KeeperStrips;
        public float NextGhostStrip;
        public float NextGhostReport;
        public Route HeartRoute;
        public PlotMap Plot;
        public PlotMap PlotNext;
        public bool ToldSmallPlot;
        public bool PlotWide;
        public bool PlotRestart;
        public bool ToldPlotWay;
        public PlotMap PlotSpare;
        /// <summary>
        /// The two sets are declared together, but each is its own instance.
        /// </summary>
        public HashSet<Entity> PlotDoors = [], WayDoors = [];
        public bool RouteKnown;
        public Bomb Bomb;
        public int RaidLevel;
        public float3 CaptainPos;
        public bool LootDropped;
        public bool ToldSealed;
        public bool ToldToughSapper;
        public int WokeLoggedWave;
        public HashSet<Entity> Participants = [];
        public List<(Entity, float3)> Allies = [];
        public Dictionary<Entity, Route> DefRoutes = [];
    }

    /// <summary>
    /// N holds the node positions, and Adj[i] lists the indices of the neighbours of N[i], so both
    /// lists must grow together. Grid buckets node indices by int cell.
    /// </summary>
    private sealed class WalkGraph
    {
        public float At;
        public int Ver = -1;
        public readonly List<float3> N = [];
        public readonly List<List<int>> Adj = [];
        public readonly Dictionary<(int, int), List<int>> Grid = [];
    }

    /// <summary>
    /// Dist and Next are indexed by node number in G; they only mean something for that graph, and
    /// a Next of -1 means there is no step.
    /// </summary>
    private sealed class Route
    {
        public WalkGraph G;
        public float3 Target;
        public PlotMap Plot;
        public float At;
        public float[] Dist;
        public int[] Next; // next graph node toward Target, or -1
    }

    /// <summary>
    /// One defending player: the user entity, its User component, the character entity and a
    /// position.
    /// </summary>
    private sealed class Defender
    {
        public Entity UserEntity;
        public User User;
        public Entity Character;
        public float3 Pos;
    }

    /// <summary>
    /// A castle heart with its owner, position, level and the defenders gathered for it.
    /// </summary>
    private sealed class Castle
    {
        public Entity Heart, Owner;
        public float3 Pos;
        public int Level;
        public List<Defender> Defenders = [];
    }

    /// <summary>
    /// One queued spawn; the job holds a reference to its Siege, so it sees later changes to that
    /// siege.
    /// </summary>
    private sealed class SpawnJob
    {
        public Siege S;
        public UnitRow Unit;
        public float3 Pos;
        public float3 HeartPos;
        public int Level;
        public bool Captain;
    }

    /// <summary>
    /// Segs holds point lists by int key, and Order queues those keys in insertion order. Cells is
    /// a set of four-int tuples.
    /// </summary>
    private sealed class CastleTrails
    {
        public float2 Heart;
        public readonly Dictionary<int, List<float3>> Segs = [];
        public readonly Queue<int> Order = [];
        public int Count;
        public readonly HashSet<(int, int, int, int)> Cells = [];
    }

    /// <summary>
    /// A set of points stamped with a time, with the same points also bucketed by int cell.
    /// </summary>
    private sealed class BuiltSet
    {
        public float At;
        public List<float3> All = [];
        public Dictionary<(int, int), List<float3>> Cells = [];
    }

    /// <summary>
    /// State of one bomb attempt on a door: the sapper, the barrel, and the planted and lit flags
    /// each with its own time.
    /// </summary>
    private sealed class Bomb
    {
        public Entity Door;
        public float3 DoorPos;
        public Entity Sapper, Barrel;
        public bool Planted;
        public float PlantedAt;
        public bool Lit;
        public float LightAt;
        public float SapperSince;
        public float2 Out;
        public bool Breach;
        /// <summary>
        /// Tried and Ready are per-attempt entity sets; an ArrivedAt of -1 means no arrival has
        /// been recorded.
        /// </summary>
        public HashSet<Entity> Tried = [];
        public float ArrivedAt = -1;
        public HashSet<Entity> Ready = [];
    }

    /// <summary>
    /// Count and an int Stamp array sit alongside a single Mark counter; Cells maps int cells to
    /// lists of int indices.
    /// </summary>
    private sealed class WallGrid
    {
        public int Count;
        public int[] Stamp;
        public int Mark;
        public Dictionary<(int, int), List<int>> Cells = [];
    }
}
