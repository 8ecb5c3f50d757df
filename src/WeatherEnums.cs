/*
 * Weather kinds, intensity tiers and wind strengths; declaration order matches the window's label
 * arrays.
 */
namespace TSDynamicWeatherEffects
{
    internal enum Intensity { Light, Moderate, Heavy }

    internal enum WeatherKind { Off, Rain, Snow }

    internal enum WindStrength { Calm, Breeze, Gale }
}
