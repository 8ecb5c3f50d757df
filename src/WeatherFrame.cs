/*
 * Holds one frame of blended weather: a weight for each rain tier, a snow rate and a puddle level.
 * The derived properties turn the tier weights into rates and strengths by scaling them with the
 * per-tier values from WeatherPresets.Get.
 */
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
        /// Each tier weight is multiplied by that tier's preset rain value and the results are
        /// summed, so a frame halfway from Light to Heavy rain (0.5, 0, 0.5) gives half of each of
        /// those two tiers' rates.
        /// </summary>
        public float RainRate
            => LightRain * WeatherPresets.Get(Intensity.Light).Rain
             + ModerateRain * WeatherPresets.Get(Intensity.Moderate).Rain
             + HeavyRain * WeatherPresets.Get(Intensity.Heavy).Rain;

        public float RainVolume(Intensity tier)
        {
            // Any tier other than Light or Moderate takes the HeavyRain weight.
            float weight = tier == Intensity.Light ? LightRain :
                           tier == Intensity.Moderate ? ModerateRain : HeavyRain;
            return weight * WeatherPresets.Get(tier).Puddle;
        }

        public float RainStrength
            => RainVolume(Intensity.Light) + RainVolume(Intensity.Moderate) + RainVolume(Intensity.Heavy);
        /// <summary>
        /// Normalised against the Heavy preset, so a Heavy snow target, whose SnowRate is that same
        /// preset value, gives exactly 1.
        /// </summary>
        public float SnowStrength => SnowRate / WeatherPresets.Get(Intensity.Heavy).Snow;

        public bool HasEffects => RainRate > 0 || SnowRate > 0 || Puddles > 0;
    }
}
