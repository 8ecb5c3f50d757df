/*
 * Looks up particle rates and a puddle amount by the intensity tier's integer value, and picks the
 * rain or snow rate from them. It also maps trimmed, case-insensitive rain track names to tiers 0
 * to 2, or -1.
 */
namespace TSDynamicWeatherEffects;

internal static class WeatherPresets
{
    private static readonly (float Rain, float Snow, float Puddle)[] Presets =
    {
        (190f, 44f, 0.45f), (440f, 120f, 0.72f), (820f, 230f, 1.0f)
    };

    public static (float Rain, float Snow, float Puddle) Get(Intensity tier) => Presets[(int)tier];
    public static float Rate(WeatherKind kind, Intensity tier) => kind == WeatherKind.Rain ? Get(tier).Rain : Get(tier).Snow;

    public static int RainTrackTier(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "rain, light" or "rain, low" => 0,
        "rain" or "rain, medium" => 1,
        "rain, heavy" or "rain, high" => 2,
        _ => -1
    };
}
