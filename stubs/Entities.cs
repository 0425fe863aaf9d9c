// Stand-in for the host's Unity.Entities / Unity.Collections (not the real ones): a small entity store that keeps
// each component of each entity as raw bytes in unmanaged memory, so the plugin's raw reads and writes are real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public unsafe struct NativeArray<T> : IDisposable where T : unmanaged
    {
        public void* m_Buffer;
        public int m_Length;
        /// <summary>
        /// The Allocator is ignored, and the memory from AllocHGlobal is not cleared, so entries
        /// hold leftover bytes until they are set; Unity's NativeArray clears new memory by
        /// default. At least one byte is always taken, so even a zero-length array has a non-null
        /// buffer.
        /// </summary>
        public NativeArray(int length, Allocator allocator) { m_Length = length; m_Buffer = (void*)Marshal.AllocHGlobal(Math.Max(1, length * sizeof(T))); }
        public int Length => m_Length;
        public T this[int i] { get => ((T*)m_Buffer)[i]; set => ((T*)m_Buffer)[i] = value; }
        public void Dispose() { if (m_Buffer != null) Marshal.FreeHGlobal((IntPtr)m_Buffer); m_Buffer = null; }
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < m_Length; i++) yield return this[i]; }
    }

}

namespace Unity.Entities
{
    using Unity.Collections;

    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;
        public static Entity Null => default;
        public bool Equals(Entity o) => Index == o.Index && Version == o.Version;
        public override bool Equals(object o) => o is Entity e && Equals(e);
        public override int GetHashCode() => Index * 397 ^ Version;
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => $"Entity({Index}:{Version})";
    }

    /// <summary>Component types by index; sizes are the unmanaged sizes the raw memory holds.</summary>
    public static class TypeManager
    {
        private static readonly List<Type> Types = [null];
        private static readonly Dictionary<Type, int> Index = new();
        public static int GetTypeIndex(Type t)
        {
            lock (Index)
            {
                if (Index.TryGetValue(t, out var i)) return i;
                Types.Add(t); return Index[t] = Types.Count - 1;
            }
        }
        public static int GetTypeIndex<T>() => GetTypeIndex(typeof(T));
        public static Type GetType(int index) => Types[index];
        public static int SizeOf(int index) => (int)typeof(Unsafe).GetMethod("SizeOf").MakeGenericMethod(Types[index]).Invoke(null, null);
    }

    public struct TypeIndex
    {
        public int Value;
        public static implicit operator TypeIndex(int v) => new() { Value = v };
        public static implicit operator int(TypeIndex t) => t.Value;
    }

    public struct ComponentType
    {
        public TypeIndex TypeIndex;
        /// <summary>
        /// ReadOnly and ReadWrite give the same ComponentType here, carrying only the type index.
        /// Unity's ComponentType also records the access mode, which this store never checks.
        /// </summary>
        public static ComponentType ReadOnly(Il2CppSystem.Type t) => new() { TypeIndex = TypeManager.GetTypeIndex(t.Managed) };
        public static ComponentType ReadWrite(Il2CppSystem.Type t) => new() { TypeIndex = TypeManager.GetTypeIndex(t.Managed) };
        public static implicit operator ComponentType(Type t) => new() { TypeIndex = TypeManager.GetTypeIndex(t) };
    }

    public struct Disabled { }
    public struct Prefab { }

    public struct DynamicBuffer<T> where T : unmanaged
    {
        internal List<T> List;
        public int Length => List.Count;
        public T this[int i] { get => List[i]; set => List[i] = value; }
        public void Add(T item) => List.Add(item);
    }

    public class World
    {
        public static readonly List<World> s_AllWorlds = new();
        /// <summary>The server world, for the stand-in's own systems.</summary>
        internal static World Server => s_AllWorlds.Find(w => w.Name == "Server");
        public string Name { get; }
        public bool IsCreated => true;
        public EntityManager EntityManager { get; }
        private readonly Dictionary<Type, object> _systems = new();
        public World(string name) { Name = name; EntityManager = new EntityManager(this); s_AllWorlds.Add(this); }
        public T GetExistingSystemManaged<T>() where T : class => _systems.TryGetValue(typeof(T), out var s) ? (T)s : null;
        public T AddSystem<T>(T system) where T : class { _systems[typeof(T)] = system; return system; }
    }

    /// <summary>The entity store: per entity, each component as raw bytes in unmanaged memory, and buffers as lists.</summary>
    public unsafe class EntityManager
    {
        internal readonly World World;
        private readonly Dictionary<int, (int version, Dictionary<int, IntPtr> comps, Dictionary<int, object> buffers)> _entities = new();
        private readonly Dictionary<int, int> _orderVersion = new();
        private int _nextIndex = 1, _nextVersion = 1;
        internal EntityManager(World w) { World = w; }

        public IEnumerable<Entity> All => _entities.Select(kv => new Entity { Index = kv.Key, Version = kv.Value.version }).ToList();
        private Dictionary<int, IntPtr> Comps(Entity e) => _entities.TryGetValue(e.Index, out var d) && d.version == e.Version ? d.comps : throw new ArgumentException($"{e} doesn't exist");
        private void Bump(int type) => _orderVersion[type] = _orderVersion.GetValueOrDefault(type) + 1;

        public bool Exists(Entity e) => e.Index > 0 && _entities.TryGetValue(e.Index, out var d) && d.version == e.Version;
        public Entity CreateEntity(params ComponentType[] types)
        {
            // Indices are never reused, and versions come from one counter shared by all entities,
            // so every new entity gets a version never seen before. Unity instead reuses freed
            // indices and raises that index's version.
            var e = new Entity { Index = _nextIndex++, Version = _nextVersion++ };
            _entities[e.Index] = (e.Version, new(), new());
            foreach (var t in types) AddComponent(e, t);
            return e;
        }
        public void DestroyEntity(Entity e)
        {
            if (!Exists(e)) return;
            var d = _entities[e.Index];
            foreach (var (t, p) in d.comps) { Marshal.FreeHGlobal(p); Bump(t); }
            foreach (var t in d.buffers.Keys) Bump(t);
            _entities.Remove(e.Index);
        }
        public bool HasComponent(Entity e, ComponentType t) => Exists(e) && (_entities[e.Index].comps.ContainsKey(t.TypeIndex) || _entities[e.Index].buffers.ContainsKey(t.TypeIndex));
        public bool HasComponent<T>(Entity e) => HasComponent(e, typeof(T));
        public bool AddComponent(Entity e, ComponentType t)
        {
            var c = Comps(e);
            if (c.ContainsKey(t.TypeIndex)) return false;
            var size = Math.Max(1, TypeManager.SizeOf(t.TypeIndex));
            var p = Marshal.AllocHGlobal(size);
            new Span<byte>((void*)p, size).Clear();
            c[t.TypeIndex] = p; Bump(t.TypeIndex);
            return true;
        }
        public bool AddComponent<T>(Entity e) => AddComponent(e, typeof(T));
        public bool RemoveComponent(Entity e, ComponentType t)
        {
            var c = Comps(e);
            if (!c.Remove(t.TypeIndex, out var p)) return false;
            Marshal.FreeHGlobal(p); Bump(t.TypeIndex);
            return true;
        }
        public bool RemoveComponent<T>(Entity e) => RemoveComponent(e, typeof(T));
        public void* GetComponentDataRawRO(Entity e, TypeIndex typeIndex) => Comps(e).TryGetValue(typeIndex, out var p) ? (void*)p : throw new ArgumentException($"{e} has no {TypeManager.GetType(typeIndex).Name}");
        /// <summary>
        /// This returns the same pointer as the read-only call and records no change. In Unity,
        /// read-write access also bumps the chunk's change version, which change filters rely on.
        /// </summary>
        public void* GetComponentDataRawRW(Entity e, TypeIndex typeIndex) => GetComponentDataRawRO(e, typeIndex);
        public void SetComponentDataRaw(Entity e, TypeIndex typeIndex, void* data, int size) => Buffer.MemoryCopy(data, GetComponentDataRawRO(e, typeIndex), size, size);
        public T GetComponentData<T>(Entity e) where T : unmanaged => *(T*)GetComponentDataRawRO(e, TypeManager.GetTypeIndex<T>());
        public void SetComponentData<T>(Entity e, T v) where T : unmanaged => *(T*)GetComponentDataRawRO(e, TypeManager.GetTypeIndex<T>()) = v;
        /// <summary>Adds T if it's missing, then sets it (a host-side convenience).</summary>
        public void AddComponentData<T>(Entity e, T v) where T : unmanaged { AddComponent(e, typeof(T)); SetComponentData(e, v); }

        public bool HasBuffer<T>(Entity e) where T : unmanaged => Exists(e) && _entities[e.Index].buffers.ContainsKey(TypeManager.GetTypeIndex<T>());
        public DynamicBuffer<T> GetBuffer<T>(Entity e, bool isReadOnly = false) where T : unmanaged
            => _entities[e.Index].buffers.TryGetValue(TypeManager.GetTypeIndex<T>(), out var b) ? new DynamicBuffer<T> { List = (List<T>)b } : throw new ArgumentException($"{e} has no buffer of {typeof(T).Name}");
        public DynamicBuffer<T> AddBuffer<T>(Entity e) where T : unmanaged
        {
            var d = _entities[e.Index].buffers; int t = TypeManager.GetTypeIndex<T>();
            if (!d.ContainsKey(t)) { d[t] = new List<T>(); Bump(t); }
            return GetBuffer<T>(e);
        }

        /// <summary>A copy of an entity with all its components and buffers (the prefab part of instantiation).</summary>
        public Entity Instantiate(Entity src)
        {
            var e = CreateEntity();
            var (_, comps, buffers) = _entities[src.Index];
            foreach (var (t, p) in comps)
            {
                if (TypeManager.GetType(t) == typeof(Prefab)) continue;
                AddComponent(e, new ComponentType { TypeIndex = t });
                int size = Math.Max(1, TypeManager.SizeOf(t));
                Buffer.MemoryCopy((void*)p, (void*)_entities[e.Index].comps[t], size, size);
            }
            foreach (var (t, b) in buffers) { var copy = Activator.CreateInstance(b.GetType(), b); _entities[e.Index].buffers[t] = copy; Bump(t); }
            return e;
        }

        internal bool Matches(Entity e, int[] types)
        {
            var d = _entities[e.Index];
            bool Has(int t) => d.comps.ContainsKey(t) || d.buffers.ContainsKey(t);
            foreach (var t in types) if (!Has(t)) return false;
            // As in the real store, disabled entities and prefabs are left out unless the query names them.
            foreach (var skip in new[] { TypeManager.GetTypeIndex<Disabled>(), TypeManager.GetTypeIndex<Prefab>() })
                if (Has(skip) && !types.Contains(skip)) return false;
            return true;
        }
        internal List<Entity> Matching(int[] types) => All.Where(e => Matches(e, types)).ToList();
        internal int OrderVersion(int[] types) => types.Sum(t => _orderVersion.GetValueOrDefault(t));
        public EntityQuery CreateEntityQuery(params ComponentType[] types) => new EntityQuery(this, types.Select(t => (int)t.TypeIndex).ToArray());
    }

    public class EntityQuery
    {
        private readonly EntityManager _em;
        private readonly int[] _types;
        internal EntityQuery(EntityManager em, int[] types) { _em = em; _types = types; }
        public bool IsEmptyIgnoreFilter => _em.Matching(_types).Count == 0;
        public NativeArray<Entity> ToEntityArray(Allocator a)
        {
            var list = _em.Matching(_types);
            var arr = new NativeArray<Entity>(list.Count, a);
            for (int i = 0; i < list.Count; i++) arr[i] = list[i];
            return arr;
        }
        public NativeArray<T> ToComponentDataArray<T>(Allocator a) where T : unmanaged
        {
            var list = _em.Matching(_types);
            var arr = new NativeArray<T>(list.Count, a);
            for (int i = 0; i < list.Count; i++) arr[i] = _em.GetComponentData<T>(list[i]);
            return arr;
        }
        public int GetCombinedComponentOrderVersion() => _em.OrderVersion(_types);
        public void Dispose() { }
    }
}
