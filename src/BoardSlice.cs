using UnityEngine;

namespace TSDynamicWeatherEffects
{
    /// <summary>
    /// An axis-aligned volume in which precipitation is hidden, plus the
    /// rim-notch cutter's volume, which hides it the same way. A volume with
    /// no height is ignored.
    /// </summary>
    internal readonly struct BoardSlice
    {
        public BoardSlice(Bounds hideVolume, Bounds cutVolume)
        {
            HideVolume = hideVolume;
            // A height of zero or less turns that volume off. A default BoardSlice therefore hides
            // nothing.
            _hasHide = hideVolume.size.y > 0f;
            _hideMin = hideVolume.min;
            _hideMax = hideVolume.max;
            _hasCut = cutVolume.size.y > 0f;
            _cutMin = cutVolume.min;
            _cutMax = cutVolume.max;
        }

        public readonly Bounds HideVolume;
        private readonly bool _hasHide;
        private readonly Vector3 _hideMin;
        private readonly Vector3 _hideMax;
        private readonly bool _hasCut;
        private readonly Vector3 _cutMin;
        private readonly Vector3 _cutMax;

        public bool Hides(Vector3 p)
        {
            // Both faces are inclusive, so a point exactly on a boundary is hidden.
            return (_hasHide && p.x >= _hideMin.x && p.x <= _hideMax.x && p.y >= _hideMin.y && p.y <= _hideMax.y && p.z >= _hideMin.z && p.z <= _hideMax.z) ||
                   (_hasCut && p.x >= _cutMin.x && p.x <= _cutMax.x && p.y >= _cutMin.y && p.y <= _cutMax.y && p.z >= _cutMin.z && p.z <= _cutMax.z);
        }

        /// <summary>
        /// When a downward eye ray crosses the hide volume's base height inside
        /// its footprint, push the emission depth a little past that height,
        /// provided that lies beyond the current depth and before the far limit.
        /// </summary>
        public float ExtendEmissionDepth(Vector3 eye, Vector3 forward, float depth, float far)
        {
            // Near-horizontal rays are skipped because dividing by a tiny -forward.y would give a
            // huge depth.
            if (!_hasHide || forward.y > -0.05f) return depth;

            var slabHeight = _hideMin.y;
            // This is 0.65m below the base, turned into distance along the ray. For example, eye
            // at 10, base at 2 and forward.y -0.5 give (10 - 2 + 0.65) / 0.5 = 17.3.
            var slabDepth = (eye.y - slabHeight + 0.65f) / -forward.y;
            if (slabDepth <= depth || slabDepth >= far) return depth;

            // The footprint test uses the exact crossing at the base height, without the 0.65m
            // offset.
            var hit = eye + forward * ((eye.y - slabHeight) / -forward.y);
            if (hit.x < _hideMin.x || hit.x > _hideMax.x || hit.z < _hideMin.z || hit.z > _hideMax.z) return depth;

            return slabDepth;
        }
    }
}
