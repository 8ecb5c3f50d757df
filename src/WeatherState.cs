/*
 * An immutable weather setting shared by the store, the sync and the plugin: mode, intensity, wind
 * and four effect toggles. The constructor replaces out-of-range enum values with Off, Moderate
 * and Breeze, so states decoded from packets or storage stay within range. The toggles pack into
 * the low four bits of a byte and unpack through FromFlags. The With methods return a copy with
 * one field changed, and equality compares all seven fields.
 */
using System;

namespace TSDynamicWeatherEffects;

internal readonly struct WeatherState : IEquatable<WeatherState>
{
    /// <summary>
    /// Off with every toggle on; the plugin and the session use it as the reset value.
    /// </summary>
    public static readonly WeatherState Default = new(
        WeatherKind.Off, Intensity.Moderate, WindStrength.Breeze,
        overcastLighting: true, wetSurfaces: true, splashesAndRipples: true, lensDroplets: true);

    public readonly WeatherKind Mode;
    public readonly Intensity Tier;
    public readonly WindStrength Wind;
    public readonly bool OvercastLighting;
    public readonly bool WetSurfaces;
    public readonly bool SplashesAndRipples;
    public readonly bool LensDroplets;

    public WeatherState(
        WeatherKind mode,
        Intensity tier,
        WindStrength wind,
        bool overcastLighting = true,
        bool wetSurfaces = true,
        bool splashesAndRipples = true,
        bool lensDroplets = true)
    {
        // Example: a mode value above Snow, or one cast from a corrupt byte, becomes Off. Tier and
        // wind fall back the same way.
        Mode = mode is >= WeatherKind.Off and <= WeatherKind.Snow ? mode : WeatherKind.Off;
        Tier = tier is >= Intensity.Light and <= Intensity.Heavy ? tier : Intensity.Moderate;
        Wind = wind is >= WindStrength.Calm and <= WindStrength.Gale ? wind : WindStrength.Breeze;
        OvercastLighting = overcastLighting;
        WetSurfaces = wetSurfaces;
        SplashesAndRipples = splashesAndRipples;
        LensDroplets = lensDroplets;
    }

    /// <summary>
    /// The bits are 1 overcast, 2 wet surfaces, 4 splashes and ripples, 8 lens droplets. FromFlags
    /// reads the same bits and ignores any higher ones.
    /// </summary>
    public byte PackFlags()
    {
        byte flags = 0;
        if (OvercastLighting) flags |= 1;
        if (WetSurfaces) flags |= 2;
        if (SplashesAndRipples) flags |= 4;
        if (LensDroplets) flags |= 8;
        return flags;
    }

    public static WeatherState FromFlags(WeatherKind mode, Intensity tier, WindStrength wind, byte flags) =>
        new(mode, tier, wind, (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0);

    public WeatherState WithMode(WeatherKind mode) =>
        new(mode, Tier, Wind, OvercastLighting, WetSurfaces, SplashesAndRipples, LensDroplets);

    public WeatherState WithTier(Intensity tier) =>
        new(Mode, tier, Wind, OvercastLighting, WetSurfaces, SplashesAndRipples, LensDroplets);

    public WeatherState WithWind(WindStrength wind) =>
        new(Mode, Tier, wind, OvercastLighting, WetSurfaces, SplashesAndRipples, LensDroplets);

    public WeatherState WithOvercast(bool enabled) =>
        new(Mode, Tier, Wind, enabled, WetSurfaces, SplashesAndRipples, LensDroplets);

    public WeatherState WithWetSurfaces(bool enabled) =>
        new(Mode, Tier, Wind, OvercastLighting, enabled, SplashesAndRipples, LensDroplets);

    public WeatherState WithSplashesAndRipples(bool enabled) =>
        new(Mode, Tier, Wind, OvercastLighting, WetSurfaces, enabled, LensDroplets);

    public WeatherState WithLensDroplets(bool enabled) =>
        new(Mode, Tier, Wind, OvercastLighting, WetSurfaces, SplashesAndRipples, enabled);

    public string FormatSummary() =>
        Mode == WeatherKind.Off ? "Clear (Off)" : $"{Mode}  •  {Tier}  •  {Wind} Wind";

    public bool Equals(WeatherState other) =>
        Mode == other.Mode && Tier == other.Tier && Wind == other.Wind &&
        OvercastLighting == other.OvercastLighting && WetSurfaces == other.WetSurfaces &&
        SplashesAndRipples == other.SplashesAndRipples && LensDroplets == other.LensDroplets;

    public override bool Equals(object? obj) => obj is WeatherState other && Equals(other);

    /// <summary>
    /// Combines mode, tier, wind and the flag byte into one int by shifting. It uses only fields
    /// that Equals compares, so equal states hash equally.
    /// </summary>
    public override int GetHashCode() => (int)Mode | ((int)Tier << 2) | ((int)Wind << 4) | (PackFlags() << 6);

    public static bool operator ==(WeatherState left, WeatherState right) => left.Equals(right);
    public static bool operator !=(WeatherState left, WeatherState right) => !left.Equals(right);
}
