using BepInEx.Configuration;
using UnityEngine;

namespace TSDynamicWeatherEffects
{
    // Per-frame state the view can consume.
    internal readonly struct WeatherFrame
    {
        public readonly float LightRain, ModerateRain, HeavyRain, SnowRate, Puddles;

        public WeatherFrame(float light, float moderate, float heavy, float snow, float puddles = 0f)
        {
            LightRain = light;
            ModerateRain = moderate;
            HeavyRain = heavy;
            SnowRate = snow;
            Puddles = puddles;
        }

        /// <summary>
        /// During a transition several tiers carry partial weight, so this sums each weight times
        /// its tier's preset rate.
        /// </summary>
        public float RainRate
            => LightRain * WeatherPresets.Get(Intensity.Light).Item1
             + ModerateRain * WeatherPresets.Get(Intensity.Moderate).Item1
             + HeavyRain * WeatherPresets.Get(Intensity.Heavy).Item1;

        public float RainVolume(Intensity tier)
        {
            float a = tier == Intensity.Light ? LightRain :
                      tier == Intensity.Moderate ? ModerateRain : HeavyRain;
            // Weight of one tier scaled by that tier's preset volume.
            return a * WeatherPresets.Get(tier).Item3;
        }

        public float RainStrength
            => RainVolume(Intensity.Light) + RainVolume(Intensity.Moderate) + RainVolume(Intensity.Heavy);
        /// <summary>
        /// Normalised to heavy snow, so fully blended heavy snow gives 1.
        /// </summary>
        public float SnowStrength => SnowRate / WeatherPresets.Get(Intensity.Heavy).Item2;

        /// <summary>
        /// Puddles can keep this true after rain and snow have stopped.
        /// </summary>
        public bool HasEffects => RainRate > 0 || SnowRate > 0 || Puddles > 0;
    }
}
