// Stand-ins for Unity's DOTS packages as far as they are called: Unity.Mathematics.float3,
// Unity.Physics (Aabb, CollisionFilter, PhysicsWorld, CollisionWorld: a world of axis-aligned
// boxes) and Unity.Collections (Allocator, NativeArray, NativeHashMap and its key/value arrays,
// backed by managed arrays).
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }
}

namespace Unity.Physics
{
    public struct Aabb
    {
        public float3 Min, Max;
    }

    public struct CollisionFilter
    {
        public uint BelongsTo;
        public uint CollidesWith;
        public int GroupIndex;
    }

    /// <summary>The world's static bodies: boxes, each belonging to the layers of its filter.</summary>
    public struct CollisionWorld
    {
        private List<(Aabb Box, CollisionFilter Filter)> _bodies;

        public IReadOnlyList<(Aabb Box, CollisionFilter Filter)> Bodies => _bodies ??= new List<(Aabb, CollisionFilter)>();

        public void AddBox(Aabb box, CollisionFilter filter) => (_bodies ??= new List<(Aabb, CollisionFilter)>()).Add((box, filter));

        /// <summary>The box around every body; Max lies below Min when there is none.</summary>
        public Aabb CalculateAabb()
        {
            var all = new Aabb { Min = new float3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), Max = new float3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity) };
            foreach (var (box, _) in Bodies)
            {
                all.Min = new float3(Math.Min(all.Min.x, box.Min.x), Math.Min(all.Min.y, box.Min.y), Math.Min(all.Min.z, box.Min.z));
                all.Max = new float3(Math.Max(all.Max.x, box.Max.x), Math.Max(all.Max.y, box.Max.y), Math.Max(all.Max.z, box.Max.z));
            }
            return all;
        }
    }

    public struct PhysicsWorld
    {
        public PhysicsWorld(CollisionWorld collisionWorld) { CollisionWorld = collisionWorld; IsCreated = true; }
        public CollisionWorld CollisionWorld { get; }
        public bool IsCreated { get; }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] _items;
        /// <summary>
        /// Keeps the given array itself and ignores the allocator, unlike Unity's NativeArray,
        /// which allocates its own buffer and copies the elements in, so here a later write to
        /// either the source array or this NativeArray shows in the other.
        /// </summary>
        public NativeArray(T[] items, Allocator allocator) { _items = items; }
        public bool IsCreated => _items is not null;
        public int Length => _items?.Length ?? 0;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public T[] ToArray() => (T[])_items.Clone();
        /// <summary>
        /// Only drops the reference here, so disposing twice or disposing a default value passes
        /// silently, where Unity's NativeArray throws.
        /// </summary>
        public void Dispose() => _items = null;
    }

    public struct NativeKeyValueArrays<TKey, TValue> : IDisposable where TKey : struct where TValue : struct
    {
        public NativeKeyValueArrays(NativeArray<TKey> keys, NativeArray<TValue> values) { Keys = keys; Values = values; }
        public NativeArray<TKey> Keys { get; }
        public NativeArray<TValue> Values { get; }
        public void Dispose() { Keys.Dispose(); Values.Dispose(); }
    }

    public struct NativeHashMap<TKey, TValue> : IDisposable where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        private Dictionary<TKey, TValue> _map;
        public NativeHashMap(int initialCapacity, Allocator allocator) { _map = new Dictionary<TKey, TValue>(initialCapacity); }
        public bool IsCreated => _map is not null;
        public void Add(TKey key, TValue item) => _map.Add(key, item);
        public bool Remove(TKey key) => _map.Remove(key);
        public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(Allocator allocator) =>
            new NativeKeyValueArrays<TKey, TValue>(new NativeArray<TKey>(_map.Keys.ToArray(), allocator), new NativeArray<TValue>(_map.Values.ToArray(), allocator));
        public void Dispose() => _map = null;
    }
}
