using System.Runtime.CompilerServices;
using UnityEngine;

namespace TSDynamicWeatherEffects
{
    /// <summary>
    /// A bounded set-associative cache from 0.5m board columns to their highest
    /// roof. A miss spends a small per-frame budget resolving the roof and caches
    /// it for six seconds; cached columns are re-sampled within a trickle budget
    /// once they are due. Each column lands in one of 2048 sets of four ways, and
    /// eviction replaces the way closest to its refresh.
    /// </summary>
    internal sealed class PrecipitationMask
    {
        private const float CellSize = 0.5f;
        /// <summary>
        /// A column index is floor(coordinate * 2). For example, x = -0.3 gives -1 and x = 1.2
        /// gives 2.
        /// </summary>
        private const float InvCellSize = 1f / CellSize;
        private const int FillSamplesPerFrame = 24;
        private const int TrickleRefreshPerFrame = 2;
        private const int Ways = 4;
        private const int SetCount = 2048;
        /// <summary>
        /// SetCount must stay a power of two for this mask to act as a modulo.
        /// </summary>
        private const int SetMask = SetCount - 1;
        private const float RefreshSeconds = 6f;

        public PrecipitationMask(IRoofSampler sampler)
        {
            _sampler = sampler;
        }

        private readonly IRoofSampler _sampler;
        private readonly Slot[] _slots = new Slot[SetCount * Ways];
        private float _time;
        private int _fillBudget;
        private int _refreshBudget;
        private float _maxShelterY = float.PositiveInfinity;

        public void BeginFrame(float maxShelterY = float.PositiveInfinity) { BeginFrame(Time.unscaledTime, maxShelterY); }

        public void BeginFrame(float time, float maxShelterY = float.PositiveInfinity)
        {
            // Budgets are restored only here. Without a call each frame, misses stop being filled
            // once the budget is used up.
            _time = time;
            _maxShelterY = maxShelterY;
            _fillBudget = FillSamplesPerFrame;
            _refreshBudget = TrickleRefreshPerFrame;
        }

        // Spatial hash of the two column indices, giving the first way of the set.
        public static int ComputeSetOffset(int cx, int cz)
        {
            // Overflow wraps in unchecked int arithmetic, and the mask keeps negative indices in
            // 0..2047. For example, (1, 0) gives 73856093 & 2047 = 1117, which is slot offset
            // 4468.
            return ((cx * 73856093
                ^ cz * 19349663)
                & SetMask) * Ways;
        }

        public bool TrySampleColumn(Vector3 position, out bool sheltered, out float roofHeight)
        {
            // Above the caller's shelter ceiling nothing can cover the
            // particle, so no column query is needed at all.
            if (position.y > _maxShelterY)
            {
                roofHeight = float.NegativeInfinity;
                sheltered = false;
                return true;
            }

            var x = Mathf.FloorToInt(position.x * InvCellSize);
            var z = Mathf.FloorToInt(position.z * InvCellSize);
            var set = ComputeSetOffset(x, z);
            var found = -1;
            var victim = set;
            // Starting at +infinity makes the first resident way a candidate when no empty way
            // exists.
            var victimRefreshAt = float.PositiveInfinity;
            for (var way = 0; way < Ways; way++)
            {
                var index = set + way;
                ref var slot = ref _slots[index];
                // The loop keeps scanning after an empty way because the column may sit in a later
                // way.
                if (!slot.Valid)
                {
                    // An empty way is always better than evicting a resident column.
                    if (victimRefreshAt > float.NegativeInfinity)
                    {
                        victim = index;
                        victimRefreshAt = float.NegativeInfinity;
                    }
                    continue;
                }

                // Different columns share a set, so a hit needs both indices to match.
                if (slot.X == x && slot.Z == z)
                {
                    found = index;
                    break;
                }

                // Evict the way whose roof is closest to its next background
                // refresh anyway, so a busier column keeps its cached roof.
                if (slot.RefreshAt < victimRefreshAt)
                {
                    victimRefreshAt = slot.RefreshAt;
                    victim = index;
                }
            }

            if (found >= 0)
            {
                ref var slot = ref _slots[found];
                // Only two refreshes run per frame. Past that, a due column keeps serving its old
                // roof.
                if (slot.RefreshAt <= _time && _refreshBudget > 0)
                {
                    _refreshBudget--;
                    slot.Height = _sampler.SampleRoof((x + 0.5f) * CellSize, (z + 0.5f) * CellSize);
                    slot.RefreshAt = _time + RefreshSeconds;
                }
                roofHeight = slot.Height;
                // A particle exactly at roof height counts as sheltered.
                sheltered = position.y <= slot.Height;
                return true;
            }

            // Returning false means the column was not resolved this frame, and the outputs then
            // read as open sky.
            if (_fillBudget <= 0)
            {
                roofHeight = float.NegativeInfinity;
                sheltered = false;
                return false;
            }

            _fillBudget--;
            var height = _sampler.SampleRoof((x + 0.5f) * CellSize, (z + 0.5f) * CellSize);
            // Whatever column occupied the victim way is dropped.
            _slots[victim] = new Slot { X = x, Z = z, Height = height, RefreshAt = _time + RefreshSeconds, Valid = true };
            roofHeight = height;
            sheltered = position.y <= height;
            return true;
        }

        public void Clear()
        {
            // Zeroing clears Valid in every way. Later lookups refill under the per-frame fill
            // budget.
            System.Array.Clear(_slots, 0, _slots.Length);
        }

        private struct Slot
        {
            public int X;
            public int Z;
            public float Height;
            public float RefreshAt;
            public bool Valid;
        }
    }
}
