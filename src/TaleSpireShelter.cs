using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;

namespace TSDynamicWeatherEffects
{
    /// <summary>Downward test at one sky column, bounded by a periodically cached world AABB.</summary>
    internal sealed class TaleSpireShelter : IRoofSampler
    {
        private Bouncyrock.Physics.PhysicsEngine _engine;
        private Aabb _bounds;
        private float _nextBoundsRefresh;
        private bool _hasBounds;
        /// <summary>
        /// Can be up to half a second stale.
        /// </summary>
        public float MaxY => _bounds.Max.y;

        public void Invalidate()
        {
            _hasBounds = false;
            _nextBoundsRefresh = 0f;
        }

        /// <summary>Call once per Update before sampling.</summary>
        public bool BeginFrame()
        {
            // Returns false when there is no engine or physics world. The sampling methods use the
            // engine without checking, so call them only after this returns true.
            if (!Bouncyrock.Physics.PhysicsEngine.TryGetDefaultEngine(ref _engine)
                || !_engine.PhysicsWorld.IsCreated) return false;
            float now = Time.unscaledTime;
            if (!_hasBounds || now >= _nextBoundsRefresh)
            {
                // The world bounds are recalculated at most every half second.
                _bounds = _engine.PhysicsWorld.CollisionWorld.CalculateAabb();
                _nextBoundsRefresh = now + 0.5f;
                _hasBounds = true;
            }
            return true;
        }

        public float SampleRoof(float x, float z)
        {
            // An empty box (max below min) or a column outside it has nothing overhead.
            if (_bounds.Max.y < _bounds.Min.y || x < _bounds.Min.x || x > _bounds.Max.x
                || z < _bounds.Min.z || z > _bounds.Max.z) return float.NegativeInfinity;
            // The ray starts one unit above the top of the box and ends one unit below its bottom,
            // covering the whole column.
            float3 origin = new(x, _bounds.Max.y + 1f, z);
            float distance = origin.y - _bounds.Min.y + 1f;
            // The first hit from above (tile or prop) is the highest overhead surface.
            return _engine.Raycast(origin, new float3(0f, -1f, 0f), out var hit, distance, _geometry)
                ? hit.point.y
                : float.NegativeInfinity;
        }

        /// <summary>Current horizontal cut level, if one exists.</summary>
        public static BoardSlice ReadSlice()
        {
            Vector4 center = Shader.GetGlobalVector(GlobalShaderData.ID_HideCubeBoundsCenter);
            Vector4 size = Shader.GetGlobalVector(GlobalShaderData.ID_HideCubeBoundsSize);
            Bounds hideVolume = new(center, size);
            bool cut = CameraController.TryGetCutVolume(out var volume, out var cutBounds);
            // With no active cut volume, empty bounds are passed.
            return new BoardSlice(hideVolume, cut && volume.Active ? cutBounds : default);
        }

        /// <summary>
        /// One downward test, hidden layers included, for the topmost floor, and on a
        /// flat hit one tile-only test just above it. Returns the floor height and the
        /// tile height, or NoSurface.y where no tile lies there.
        /// </summary>
        public Vector2 SampleSurface(float x, float z)
        {
            if (_bounds.Max.y < _bounds.Min.y
                || x < _bounds.Min.x || x > _bounds.Max.x
                || z < _bounds.Min.z || z > _bounds.Max.z)
                return PuddleCoverage.NoSurface;

            float3 origin = new(x, _bounds.Max.y + 1f, z);
            float3 down = new(0f, -1f, 0f);
            if (!_engine.Raycast(origin, down, out var floor, origin.y - _bounds.Min.y + 1f, _geometry))
                return PuddleCoverage.NoSurface;

            float tile = PuddleCoverage.NoSurface.y;
            // A normal y of 0.68 or more is a slope under about 47 degrees, which counts as a
            // floor.
            if (floor.normal.y >= 0.68f)
            {
                // This ray starts 0.06 above the floor and ends 0.2 below it. Tile hits more than
                // 0.18 below the floor are ignored.
                float3 above = new(x, floor.point.y + 0.06f, z);
                if (_engine.Raycast(above, down, out var tileHit, 0.26f, _tiles)
                    && tileHit.point.y >= floor.point.y - 0.18f)
                    tile = tileHit.point.y;
            }
            return new Vector2(floor.point.y, tile);
        }

        private readonly CollisionFilter _geometry = Bouncyrock.Physics.BouncePhysicsLayers.GetQueryFilterByLayerNames("Tile", "Props", "TileHidden", "PropsHidden");
        private readonly CollisionFilter _tiles = Bouncyrock.Physics.BouncePhysicsLayers.GetQueryFilterByLayerNames("Tile", "TileHidden");
    }
}
