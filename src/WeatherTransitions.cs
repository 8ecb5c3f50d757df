/*
 * Eases the weather shown on the board toward the kind and tier last passed to Update. Update is
 * called repeatedly with the current time in seconds. Each call blends from a stored start frame
 * to a target frame with a smoothstep curve over 20 seconds, and blends puddles separately over 60
 * seconds. When the requested kind or tier changes, the frame currently on screen becomes the new
 * start, so a change in mid-transition continues smoothly instead of jumping. Snap sets both
 * endpoints to the target at once, and every later Update returns that target until the request
 * changes.
 */
using System;

namespace TSDynamicWeatherEffects
{
    internal sealed class WeatherTransitions
    {
        /// <summary>
        /// Time is read in the units of the now argument, so now must be in seconds for these
        /// durations to hold.
        /// </summary>
        private const double WeatherSeconds = 20;
        private const double PuddleSeconds = 60;

        private WeatherFrame _from, _target;
        private WeatherKind _kind = WeatherKind.Off;
        private Intensity _tier = Intensity.Light;
        private double _started;

        private float _puddlesFrom, _puddlesTarget;
        private double _puddlesStarted;

        public bool IsTransitioning { get; private set; }

        public WeatherFrame Update(WeatherKind kind, Intensity tier, double now)
        {
            // The frame is computed from the old endpoints before any target change is handled,
            // and that frame is what this call returns.
            float weatherBlend = Blend(now, _started, WeatherSeconds);
            float puddleBlend = Blend(now, _puddlesStarted, PuddleSeconds);
            float puddles = Lerp(_puddlesFrom, _puddlesTarget, puddleBlend);
            var frame = Interpolate(_from, _target, weatherBlend, puddles);

            // With Off, a change of tier alone is ignored, because Target gives the all-zero frame
            // for Off whatever the tier.
            bool targetChanged = _kind != kind || (kind != WeatherKind.Off && _tier != tier);
            if (targetChanged)
            {
                _from = frame;
                _target = Target(kind, tier);
                _kind = kind;
                _tier = tier;
                _started = now;
                // The blend is reset so that the transition test below uses the new endpoints. The
                // returned frame equals the new _from, so the output stays continuous.
                weatherBlend = 0f;

                // Only rain produces a puddle target: the preset Puddle value of the one selected
                // tier. Snow and Off give 0, so puddles dry out over 60 seconds.
                float puddleTarget = _target.RainStrength;
                // The puddle fade restarts only when its target really changes. For example,
                // switching between Snow and Off keeps the target at 0, so puddles that are
                // already drying carry on without restarting.
                if (_puddlesTarget != puddleTarget)
                {
                    _puddlesFrom = puddles;
                    _puddlesTarget = puddleTarget;
                    _puddlesStarted = now;
                    puddleBlend = 0f;
                }
            }

            // A phase counts as transitioning only while its blend is below 1 and its endpoints
            // differ.
            bool weatherTransition = weatherBlend < 1f &&
                (_from.LightRain != _target.LightRain
                || _from.ModerateRain != _target.ModerateRain
                || _from.HeavyRain != _target.HeavyRain
                || _from.SnowRate != _target.SnowRate);
            bool puddleTransition = puddleBlend < 1f && _puddlesFrom != _puddlesTarget;
            IsTransitioning = weatherTransition || puddleTransition;
            return frame;
        }

        /// <summary>
        /// Because the two endpoints become equal, Lerp gives the target for any blend value, so
        /// _started does not need to be reset.
        /// </summary>
        public void Snap(WeatherKind kind, Intensity tier)
        {
            _kind = kind;
            _tier = tier;
            _from = _target = Target(kind, tier);
            _puddlesFrom = _puddlesTarget = _target.RainStrength;
            IsTransitioning = false;
        }

        private static WeatherFrame Target(WeatherKind kind, Intensity tier)
        {
            // Rain puts full weight (1) on the selected tier and 0 on the other two. Snow uses the
            // tier's preset snow rate. Off is all zero.
            if (kind == WeatherKind.Rain) return new WeatherFrame(
                tier == Intensity.Light ? 1f : 0f,
                tier == Intensity.Moderate ? 1f : 0f,
                tier == Intensity.Heavy ? 1f : 0f, 0f, 0f);
            return new WeatherFrame(0, 0, 0, kind == WeatherKind.Snow ? WeatherPresets.Get(tier).Snow : 0f, 0f);
        }

        private static WeatherFrame Interpolate(WeatherFrame a, WeatherFrame b, float t, float puddles)
            => new WeatherFrame(
                Lerp(a.LightRain, b.LightRain, t),
                Lerp(a.ModerateRain, b.ModerateRain, t),
                Lerp(a.HeavyRain, b.HeavyRain, t),
                Lerp(a.SnowRate, b.SnowRate, t),
                puddles);

        /// <summary>
        /// At t &gt;= 1 this returns `to` exactly, so a finished blend matches the target value
        /// without rounding error.
        /// </summary>
        private static float Lerp(float from, float to, float t)
            => t >= 1 ? to : from + (to - from) * t;

        private static float Blend(double now, double started, double seconds)
        {
            // Smoothstep over the elapsed fraction, clamped to 0..1 so times before the start give
            // 0. At 5 s of 20, n = 0.25 gives 0.15625; at 10 s, n = 0.5 gives 0.5.
            float n = (float)Math.Clamp((now - started) / seconds, 0, 1);
            return n * n * (3 - 2 * n);
        }
    }
}
