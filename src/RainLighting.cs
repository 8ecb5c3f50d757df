/*
 * Dims and desaturates the scene's ambient light and its directional sun while rain or snow is
 * present, and puts them back when the weather ends. Apply keeps a baseline copy of each value
 * along with the value it last wrote. A live value that no longer matches the last write is taken
 * as a new baseline set elsewhere, so other lighting changes are followed instead of fought.
 * Restore and RestoreBeforeAtmosphere revert only values that still equal the last write.
 */
using System.Reflection;
using UnityEngine;

namespace TSDynamicWeatherEffects
{
    internal sealed class RainLighting
    {
        // Reuses TaleSpire's private light owner instead of replacing the focus Atmosphere uses.
        private static readonly FieldInfo AtmosphereSun = typeof(AtmosphereApplier).GetField("_sunLight", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Every comparison uses this, so a live value within 0.0005 of the last write counts as
        /// unchanged rather than as a new baseline, and equal values are not rewritten.
        /// </summary>
        private const float Tolerance = 0.0005f;

        private Light _sun;
        private float _nextSunSearch;
        private bool _hasAmbient;
        private bool _hasSun;
        /// <summary>
        /// Baseline values as they were before dimming; the _last fields below hold what was last
        /// written, so the two can be told apart.
        /// </summary>
        private float _ambient, _direct, _shadows;
        private Color _sky, _sunColor;
        private float _lastAmbient, _lastDirect, _lastShadows;
        private Color _lastSky, _lastSunColor;

        public void Apply(float rainWeight, float snowWeight, bool enabled)
        {
            if (!enabled || (rainWeight <= 0f && snowWeight <= 0f))
            {
                Restore();
                return;
            }

            // While no sun is held, the lookup runs at most once per second of unscaled time, and
            // a newly found light starts with no baseline.
            if (_sun == null && Time.unscaledTime >= _nextSunSearch)
            {
                _nextSunSearch = Time.unscaledTime + 1f;
                var owner = UnityEngine.Object.FindObjectOfType<AtmosphereApplier>();
                _sun = owner != null ? AtmosphereSun?.GetValue(owner) as Light : null;
                if (_sun == null) _sun = RenderSettings.sun;
                _hasSun = false;
            }

            // Each pull is the fraction removed from a value. For example, rainWeight 1 and
            // snowWeight 0 give ambient ×0.88, sun intensity ×0.60 and shadow strength ×0.55, and
            // move the colours 30% (sky) or 28% (sun) toward grey.
            float ambientPull = Mathf.Clamp01(0.12f * rainWeight + 0.05f * snowWeight);
            float ambientNeutral = Mathf.Clamp01(0.30f * rainWeight + 0.20f * snowWeight);
            float directPull = Mathf.Clamp01(0.40f * rainWeight + 0.18f * snowWeight);
            float shadowPull = Mathf.Clamp01(0.45f * rainWeight + 0.24f * snowWeight);
            float directNeutral = Mathf.Clamp01(0.28f * rainWeight + 0.16f * snowWeight);

            float liveAmbient = RenderSettings.ambientIntensity;
            Color liveSky = RenderSettings.ambientSkyColor;
            // A live value that differs from the last write was changed elsewhere and becomes the
            // new baseline; otherwise the stored baseline is kept, so the dimming never compounds
            // from frame to frame.
            if (!_hasAmbient || !Near(liveAmbient, _lastAmbient)) _ambient = liveAmbient;
            if (!_hasAmbient || !NearColor(liveSky, _lastSky)) _sky = liveSky;
            float ambient = _ambient * (1f - ambientPull);
            Color sky = Mute(_sky, ambientNeutral);
            if (!Near(liveAmbient, ambient)) RenderSettings.ambientIntensity = ambient;
            if (!NearColor(liveSky, sky)) RenderSettings.ambientSkyColor = sky;
            _lastAmbient = RenderSettings.ambientIntensity;
            _lastSky = RenderSettings.ambientSkyColor;
            _hasAmbient = true;

            // The ambient changes above still hold when no directional sun is available.
            if (_sun == null || _sun.type != LightType.Directional) return;
            float liveIntensity = _sun.intensity;
            float liveShadows = _sun.shadowStrength;
            Color liveColor = _sun.color;
            if (!_hasSun || !Near(liveIntensity, _lastDirect)) _direct = liveIntensity;
            if (!_hasSun || !Near(liveShadows, _lastShadows)) _shadows = liveShadows;
            if (!_hasSun || !NearColor(liveColor, _lastSunColor)) _sunColor = liveColor;
            float intensity = _direct * (1f - directPull);
            float shadows = _shadows * (1f - shadowPull);
            Color color = Mute(_sunColor, directNeutral);
            if (!Near(liveIntensity, intensity)) _sun.intensity = intensity;
            if (!Near(liveShadows, shadows)) _sun.shadowStrength = shadows;
            if (!NearColor(liveColor, color)) _sun.color = color;
            _lastDirect = _sun.intensity;
            _lastShadows = _sun.shadowStrength;
            _lastSunColor = _sun.color;
            _hasSun = true;
        }

        private static bool Near(float a, float b) => Mathf.Abs(a - b) <= Tolerance;
        private static bool NearColor(Color a, Color b) => Near(a.r, b.r) && Near(a.g, b.g) && Near(a.b, b.b) && Near(a.a, b.a);
        private static Color Mute(Color color, float amount)
        {
            // Blends toward the colour's own luminance with a slight blue tint and keeps alpha;
            // grey 0.5 gives the target (0.48, 0.495, 0.52).
            float grey = color.grayscale;
            return Color.Lerp(color, new Color(grey * 0.96f, grey * 0.99f, Mathf.Min(1f, grey * 1.04f), color.a), amount);
        }

        public void Restore()
        {
            RestoreBeforeAtmosphere();
            _sun = null;
            _nextSunSearch = 0f;
        }

        // Removing the owner must put back anything this component changed last;
        // doing that here cannot overwrite a later Atmosphere transition.
        public void RestoreBeforeAtmosphere()
        {
            if (_hasAmbient)
            {
                if (Near(RenderSettings.ambientIntensity, _lastAmbient)) RenderSettings.ambientIntensity = _ambient;
                if (NearColor(RenderSettings.ambientSkyColor, _lastSky)) RenderSettings.ambientSkyColor = _sky;
                _hasAmbient = false;
            }
            if (_hasSun && _sun != null)
            {
                if (Near(_sun.intensity, _lastDirect)) _sun.intensity = _direct;
                if (Near(_sun.shadowStrength, _lastShadows)) _sun.shadowStrength = _shadows;
                if (NearColor(_sun.color, _lastSunColor)) _sun.color = _sunColor;
            }
            _hasSun = false;
        }
    }
}
