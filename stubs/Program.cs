// Stand-in host program (not the real game server): does the host's part for the plugin. It loads the plugin
// assemblies named on its command line as the loader does, makes the "Server" world, runs frames in simulated
// time, and lets typed commands (standard input, one a line) act as the players. See the README for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

public static class Program
{
    public static int Main(string[] args)
    {
        var host = new Host();
        host.Start(args);
        string line;
        while ((line = Console.ReadLine()) != null)
            try { host.Command(line); }
            catch (Exception e) { Console.WriteLine($"[host] {line}: {e.Message}"); }
        host.Stop();
        return 0;
    }
}

public class Host
{
    public const float FrameSeconds = 0.1f;
    private readonly List<BasePlugin> _plugins = new();
    private readonly Dictionary<string, (Entity user, Entity character)> _players = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Entity> _clans = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<NetConnectionId> _connects = new();
    private readonly List<(Entity e, double at)> _corpses = new();
    private World _world;
    private EntityManager _em;
    private Entity _clock;
    private int _nextNetworkId = 1;
    private bool _client;

    public void Start(string[] args)
    {
        _client = args.Contains("--client");
        UnityEngine.Application.productName = _client ? "VRising" : "VRisingServer";
        if (!_client) MakeWorld();
        // As the loader does: every plugin is listed first (an id given with --loaded stands for another
        // plugin the loader holds), then each is made and loaded.
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--loaded" && i + 1 < args.Length)
                IL2CPPChainloader.Instance.Plugins[args[++i]] = new PluginInfo { Metadata = new BepInPlugin(args[i], args[i], "1.0.0"), Location = args[i] + ".dll" };
        var found = new List<(Type type, BepInPlugin meta)>();
        foreach (var path in args.Where(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
        {
            var asm = Assembly.LoadFrom(Path.GetFullPath(path));
            foreach (var t in asm.GetTypes())
                if (t.GetCustomAttribute<BepInPlugin>() is { } meta && typeof(BasePlugin).IsAssignableFrom(t))
                {
                    found.Add((t, meta));
                    IL2CPPChainloader.Instance.Plugins[meta.GUID] = new PluginInfo { Metadata = meta, Location = Path.GetFullPath(path) };
                }
        }
        foreach (var (t, meta) in found)
        {
            var plugin = (BasePlugin)Activator.CreateInstance(t);
            _plugins.Add(plugin);
            plugin.Load();
        }
    }

    public void Stop()
    {
        foreach (var p in _plugins) p.Unload();
        Console.WriteLine($"[host] unloaded; methods still patched: {HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m)?.Owners.Count > 0)}");
    }

    private void MakeWorld()
    {
        _world = new World("Server");
        _em = _world.EntityManager;
        _world.AddSystem(new PrefabCollectionSystem());
        _world.AddSystem(new DebugEventsSystem());
        _world.AddSystem(new ServerScriptMapper());
        _world.AddSystem(new GameDataSystem());
        _world.AddSystem(new ChatMessageSystem());
        _world.AddSystem(new ServerBootstrapSystem());
        _world.AddSystem(new DeathEventListenerSystem());
        PrefabMap.Make = MakePrefab;
        _clock = _em.CreateEntity();
        _em.AddComponentData(_clock, new DayNightCycle { TimeOfDay = ProjectM.TimeOfDay.Day, DayTimeDurationInSeconds = 1200, NightTimeDurationInSeconds = 600 });
    }

    /// <summary>A prefab entity for any PrefabGUID: a unit with what the plugin reads on what it spawns.</summary>
    private Entity MakePrefab(PrefabGUID guid)
    {
        var e = _em.CreateEntity();
        _em.AddComponent<Prefab>(e);
        _em.AddComponentData(e, guid);
        _em.AddComponentData(e, new Translation());
        _em.AddComponentData(e, new LastTranslation());
        _em.AddComponentData(e, new Rotation { Value = new quaternion(0, 0, 0, 1) });
        _em.AddComponentData(e, new Health { Value = 500, MaxHealth = 500 });
        _em.AddComponentData(e, new Team { Value = 2 });
        _em.AddComponentData(e, new UnitLevel { Level = 30 });
        _em.AddComponentData(e, new AggroConsumer { ProximityRadius = 10, MaxDistanceFromPreCombatPosition = 30 });
        _em.AddComponentData(e, new SpawnTransform { Position = new float3(float.NaN, 0, 0) }); // unset: the spawn point becomes where it first stands
        _em.AddComponentData(e, new AiMoveSpeeds { Walk = 2f, Run = 4.5f, Return = 3f });
        _em.AddComponentData(e, new Movement { Speed = 2f });
        _em.AddComponentData(e, new FactionReference());
        _em.AddComponentData(e, new EntityOwner());
        _em.AddComponentData(e, new LifeTime { Duration = 1.5f });
        _em.AddComponentData(e, new NetworkId());
        _em.AddBuffer<BuffBuffer>(e);
        _em.AddBuffer<AbilityGroupSlotBuffer>(e).Add(new AbilityGroupSlotBuffer { BaseAbilityGroupOnSlot = new PrefabGUID(guid.GuidHash ^ 0x5A5A) });
        return e;
    }

    // ---- frames -------------------------------------------------------------------------------------------

    public void Run(double seconds)
    {
        for (int n = (int)Math.Round(seconds / FrameSeconds); n > 0; n--) Frame();
    }

    public void Frame()
    {
        // Unity's Time.frameCount and Time.timeAsDouble are read-only and advanced by the engine
        // itself. Here the host writes them: each Frame adds one frame and 0.1 s. Simulated time
        // therefore moves only when a command or a run triggers frames.
        UnityEngine.Time.frameCount++;
        UnityEngine.Time.timeAsDouble += FrameSeconds;
        if (!_client)
        {
            var clock = _em.GetComponentData<DayNightCycle>(_clock);
            clock.ServerTime += FrameSeconds; clock.TimeSinceDayStart += FrameSeconds;
            _em.SetComponentData(_clock, clock);
            var boot = _world.GetExistingSystemManaged<ServerBootstrapSystem>();
            while (_connects.Count > 0) boot.OnUserConnected(_connects.Dequeue());
            _world.GetExistingSystemManaged<ChatMessageSystem>().OnUpdate();
            _world.GetExistingSystemManaged<DeathEventListenerSystem>().OnUpdate();
        }
        // Unity calls MonoBehaviour updates on its own every frame. In this host they run only
        // through this explicit call, once per simulated frame. On the server this comes after the
        // systems above have handled connects, chat and deaths.
        UnityEngine.MonoBehaviour.UpdateAll();
        if (_client) return;
        Dismantles();
        Walk();
        foreach (var c in _corpses.Where(c => c.at <= UnityEngine.Time.timeAsDouble).ToList()) { _corpses.Remove(c); _em.DestroyEntity(c.e); }
    }

    /// <summary>Units walk toward their SpawnTransform position at their run speed; walls and closed doors stop them.</summary>
    private void Walk()
    {
        var blocks = _em.CreateEntityQuery(typeof(TileBounds), typeof(CastleHeartConnection)).ToEntityArray(Allocator.Temp).ToArrayList()
            .Where(b => !_em.HasComponent<CastleFloor>(b) && !(_em.HasComponent<Door>(b) && _em.GetComponentData<Door>(b).OpenState))
            .Select(b => Rect(_em.GetComponentData<TileBounds>(b))).ToList();
        foreach (var e in _em.CreateEntityQuery(typeof(SpawnTransform), typeof(AiMoveSpeeds), typeof(Translation)).ToEntityArray(Allocator.Temp).ToArrayList())
        {
            if (_em.HasComponent<Dead>(e) || _em.HasComponent<PlayerCharacter>(e)) continue;
            var pos = _em.GetComponentData<Translation>(e).Value;
            if (float.IsNaN(_em.GetComponentData<SpawnTransform>(e).Position.x)) _em.SetComponentData(e, new SpawnTransform { Position = pos });
            var to = _em.GetComponentData<SpawnTransform>(e).Position - pos;
            to.y = 0;
            float left = math.length(to), step = _em.GetComponentData<AiMoveSpeeds>(e).Run._Value * FrameSeconds;
            if (left < 0.05f) continue;
            var next = pos + to / left * math.min(step, left);
            if (blocks.Any(r => Inside(r, next) && !Inside(r, pos))) continue;
            _em.SetComponentData(e, new Translation { Value = next });
            _em.SetComponentData(e, new LastTranslation { Value = pos });
        }
    }

    private static (float2 min, float2 max) Rect(TileBounds b)
        => (ProjectM.Tiles.SpaceConversion.TileToWorld(b.Value.Min), ProjectM.Tiles.SpaceConversion.TileToWorld(b.Value.Max));
    private static bool Inside((float2 min, float2 max) r, float3 p) => p.x >= r.min.x && p.x <= r.max.x && p.z >= r.min.y && p.z <= r.max.y;

    /// <summary>Dismantle requests take the piece away, as the game does for its owner.</summary>
    private void Dismantles()
    {
        foreach (var req in _em.CreateEntityQuery(typeof(DismantleTileModelEvent)).ToEntityArray(Allocator.Temp).ToArrayList())
        {
            var target = _em.GetComponentData<DismantleTileModelEvent>(req).Target;
            foreach (var piece in _em.CreateEntityQuery(typeof(NetworkId), typeof(CastleHeartConnection)).ToEntityArray(Allocator.Temp).ToArrayList())
                if (_em.GetComponentData<NetworkId>(piece).Equals(target)) { _em.DestroyEntity(piece); Console.WriteLine($"[host] piece dismantled"); }
            _em.DestroyEntity(req);
        }
    }

    // ---- commands -----------------------------------------------------------------------------------------

    public void Command(string line)
    {
        var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0 || w[0].StartsWith('#')) return;
        switch (w[0].ToLowerInvariant())
        {
            case "player": Player(w); break;
            case "castle": Castle(w); break;
            case "say": Say(w[1], line.Trim().Substring(line.Trim().IndexOf(w[1], 3, StringComparison.Ordinal) + w[1].Length).Trim()); break;
            case "move": Place(_players[w[1]].character, At(w, 2)); break;
            case "leave": Leave(w[1]); break;
            case "night": SetTime(ProjectM.TimeOfDay.Night); break;
            case "day": SetTime(ProjectM.TimeOfDay.Day); break;
            case "run": Run(double.Parse(w[1], CultureInfo.InvariantCulture)); return;
            case "kill": Kill(w); break;
            case "vblood": VBlood(w[1], int.Parse(w[2], CultureInfo.InvariantCulture)); break;
            case "ground": Ground(w); break;
            default: Console.WriteLine($"[host] unknown command: {w[0]}"); return;
        }
        Frame();
    }

    private static float3 At(string[] w, int i) => new(float.Parse(w[i], CultureInfo.InvariantCulture), float.Parse(w[i + 1], CultureInfo.InvariantCulture), float.Parse(w[i + 2], CultureInfo.InvariantCulture));
    private static float3 AtAfter(string[] w, string word) => Array.IndexOf(w, word) is var i and >= 0 ? At(w, i + 1) : default;

    private void Place(Entity e, float3 p)
    {
        _em.SetComponentData(e, new Translation { Value = p });
        _em.SetComponentData(e, new LastTranslation { Value = p });
    }

    /// <summary>player NAME [admin] [clan CLAN] [at X Y Z]: NAME connects, with a character there.</summary>
    private void Player(string[] w)
    {
        string name = w[1];
        int index = _players.Count + 1;
        Entity clan = Entity.Null;
        if (Array.IndexOf(w, "clan") is var ci and >= 0 && !_clans.TryGetValue(w[ci + 1], out clan))
            _clans[w[ci + 1]] = clan = _em.CreateEntity();
        var user = _em.CreateEntity();
        var ch = _em.CreateEntity();
        int team = clan != Entity.Null ? 100 + clan.Index : 100 + user.Index;
        _em.AddComponentData(user, new User
        {
            CharacterName = new FixedString64Bytes(name), LocalCharacter = ch, ClanEntity = clan, PlatformId = 76561190000000000UL + (ulong)index,
            Index = index, IsConnected = true, IsAdmin = w.Contains("admin"),
        });
        _em.AddComponentData(ch, new PlayerCharacter { UserEntity = user, Name = new FixedString64Bytes(name) });
        _em.AddComponentData(ch, new Translation { Value = AtAfter(w, "at") });
        _em.AddComponentData(ch, new LastTranslation { Value = AtAfter(w, "at") });
        _em.AddComponentData(ch, new Health { Value = 1000, MaxHealth = 1000 });
        _em.AddComponentData(ch, new Team { Value = team });
        _em.AddComponentData(ch, new Equipment { ArmorLevel = 30, SpellLevel = 20, WeaponLevel = 30 });
        _em.AddComponentData(ch, new EntityOwner { Owner = user });
        _em.AddComponentData(ch, new NetworkId { Normal = _nextNetworkId++ });
        _em.AddBuffer<BuffBuffer>(ch);
        _players[name] = (user, ch);
        var boot = _world.GetExistingSystemManaged<ServerBootstrapSystem>();
        var conn = new NetConnectionId { Value = index };
        boot._ApprovedUsersLookup.Add(new ApprovedUser { UserEntity = user });
        boot._NetEndPointToApprovedUserIndex[conn] = boot._ApprovedUsersLookup.Count - 1;
        _connects.Enqueue(conn);
    }

    private void Leave(string name)
    {
        var user = _players[name].user;
        var u = _em.GetComponentData<User>(user);
        u.IsConnected = false;
        _em.SetComponentData(user, u);
    }

    /// <summary>castle NAME [level L] [at X Y Z]: a heart, its 40 m territory, a floor, and a ring of walls 12 m out with one closed door.</summary>
    private void Castle(string[] w)
    {
        var owner = _players[w[1]].user;
        int level = Array.IndexOf(w, "level") is var li and >= 0 ? int.Parse(w[li + 1], CultureInfo.InvariantCulture) : 1;
        var at = AtAfter(w, "at");
        var territory = _em.CreateEntity();
        _em.AddComponentData(territory, new CastleTerritory());
        var blocks = _em.AddBuffer<CastleTerritoryBlocks>(territory);
        for (float x = at.x - 20; x < at.x + 20; x += 5)
            for (float z = at.z - 20; z < at.z + 20; z += 5)
            {
                var tile = ProjectM.Tiles.SpaceConversion.WorldToTile(new float2(x, z)); // a block is 10 x 10 tiles
                blocks.Add(new CastleTerritoryBlocks { BlockCoordinate = new int2(tile.x / 10, tile.y / 10) });
            }
        var heart = _em.CreateEntity();
        _em.AddComponentData(heart, new CastleHeart { Level = level, CastleTerritoryEntity = territory, _Region = new HeartRegion { Region = new RegionBounds { center = at, extents = new float3(20, 5, 20) } } });
        _em.AddComponentData(heart, new UserOwner { Owner = owner });
        _em.AddComponentData(heart, new Translation { Value = at });
        _em.AddComponentData(heart, new Team { Value = _em.GetComponentData<Team>(_players[w[1]].character).Value });
        _em.AddComponentData(heart, new Health { Value = 5000, MaxHealth = 5000 });
        _em.AddComponentData(heart, new NetworkId { Normal = _nextNetworkId++ });
        _em.AddComponentData(heart, new PrefabGUID(-485210554));
        // The floor: 5 x 5 m tiles out to the walls.
        for (float x = -12.5f; x < 12.5f; x += 5)
            for (float z = -12.5f; z < 12.5f; z += 5)
                Piece(heart, at + new float3(x + 2.5f, 0, z + 2.5f), 2.5f, 2.5f, typeof(CastleFloor));
        // The walls: 4 m segments on a square 12 m out, the middle of the south side a closed door.
        for (int side = 0; side < 4; side++)
            for (float t = -10; t <= 10; t += 4)
            {
                var (dx, dz) = side switch { 0 => (t, -12f), 1 => (t, 12f), 2 => (-12f, t), _ => (12f, t) };
                bool alongX = side < 2;
                var p = at + new float3(dx, 0, dz);
                if (side == 0 && t == -2) { var door = Piece(heart, p, 2f, 0.25f, typeof(Door)); _em.SetComponentData(door, new Door { OpenState = false }); }
                else Piece(heart, p, alongX ? 2f : 0.25f, alongX ? 0.25f : 2f, typeof(CastleWall));
            }
    }

    private Entity Piece(Entity heart, float3 p, float halfX, float halfZ, Type kind)
    {
        var e = _em.CreateEntity();
        _em.AddComponent(e, kind);
        _em.AddComponentData(e, new CastleHeartConnection { CastleHeartEntity = heart });
        _em.AddComponentData(e, new Translation { Value = p });
        _em.AddComponentData(e, new Health { Value = 2000, MaxHealth = 2000 });
        _em.AddComponentData(e, new NetworkId { Normal = _nextNetworkId++ });
        _em.AddComponentData(e, new TileBounds { Value = new TileRect { Min = ProjectM.Tiles.SpaceConversion.WorldToTile(new float2(p.x - halfX, p.z - halfZ)), Max = ProjectM.Tiles.SpaceConversion.WorldToTile(new float2(p.x + halfX, p.z + halfZ)) } });
        return e;
    }

    private void Say(string name, string text)
    {
        var (user, ch) = _players[name];
        var e = _em.CreateEntity();
        _em.AddComponentData(e, new ChatMessageEvent { MessageText = new FixedString512Bytes(text) });
        _em.AddComponentData(e, new FromCharacter { User = user, Character = ch });
    }

    private void SetTime(ProjectM.TimeOfDay t)
    {
        var c = _em.GetComponentData<DayNightCycle>(_clock);
        c.TimeOfDay = t; c.TimeSinceDayStart = 0;
        _em.SetComponentData(_clock, c);
    }

    /// <summary>The units the plugin spawned that still stand: copies of prefabs, not players.</summary>
    private List<Entity> Raiders() => _em.CreateEntityQuery(typeof(AiMoveSpeeds), typeof(Translation)).ToEntityArray(Allocator.Temp).ToArrayList()
        .Where(e => !_em.HasComponent<Dead>(e) && !_em.HasComponent<VBloodUnit>(e)).ToList();

    /// <summary>kill raiders [N] | kill captain | kill NAME</summary>
    private void Kill(string[] w)
    {
        List<Entity> victims;
        if (w[1] == "raiders") victims = Raiders().Take(w.Length > 2 ? int.Parse(w[2], CultureInfo.InvariantCulture) : int.MaxValue).ToList();
        else if (w[1] == "captain") victims = Raiders().Where(e => _em.HasComponent<NameableInteractable>(e) && _em.GetComponentData<NameableInteractable>(e).Name.ToString() == "Raid Captain").ToList();
        else victims = [_players[w[1]].character];
        foreach (var v in victims) Die(v, Entity.Null);
        Console.WriteLine($"[host] {victims.Count} killed");
    }

    private void Die(Entity e, Entity killer)
    {
        var h = _em.GetComponentData<Health>(e);
        h.Value = 0; h.IsDead = true;
        _em.SetComponentData(e, h);
        _em.AddComponentData(e, new Dead { Killer = killer });
        var ev = _em.CreateEntity();
        _em.AddComponentData(ev, new DeathEvent { Died = e, Killer = killer });
        if (!_em.HasComponent<PlayerCharacter>(e)) _corpses.Add((e, UnityEngine.Time.timeAsDouble + 5));
    }

    /// <summary>ground X0 Z0 X1 Z1 HEIGHT [blocked]: the ground of that rectangle (whole metres, corners included).</summary>
    private static void Ground(string[] w)
    {
        var n = w.Skip(1).Take(4).Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        ProjectM.Terrain.TerrainData.Set(Math.Min(n[0], n[2]), Math.Min(n[1], n[3]), Math.Max(n[0], n[2]), Math.Max(n[1], n[3]), float.Parse(w[5], CultureInfo.InvariantCulture), w.Contains("blocked"));
    }

    /// <summary>vblood NAME GUID: NAME's character kills a V Blood of that prefab.</summary>
    private void VBlood(string name, int guid)
    {
        var ch = _players[name].character;
        var boss = new ServerGameManager().InstantiateEntityImmediate(Entity.Null, new PrefabGUID(guid));
        _em.AddComponent<VBloodUnit>(boss);
        Place(boss, _em.GetComponentData<Translation>(ch).Value + new float3(3, 0, 0));
        Die(boss, ch);
    }
}

internal static class NativeArrayExtensions
{
    public static List<T> ToArrayList<T>(this NativeArray<T> a) where T : unmanaged
    {
        var list = new List<T>(a.Length);
        foreach (var x in a) list.Add(x);
        a.Dispose();
        return list;
    }
}
