/*
 * Checks how rain changes the light and plays its audio, both through a full host driven by text
 * commands and directly on RainLighting. Heavy rain must lower ambient intensity, sun intensity
 * and shadow strength, and put back the exact starting values once Off has blended out or the
 * overcast toggle is cleared. The rain track plays at a tier volume, is quieter under the hut
 * roof, and stops at zero volume or when ambient music is set. A missing Light track falls back to
 * the Moderate clip. RainLighting must treat outside writes as a new base and undo only its own.
 */
using TaleSpire.Atmosphere;
using TaleSpire.ContentManagement;
using TSDynamicWeatherEffects.Example;
using UnityEngine;
using Xunit;

namespace TSDynamicWeatherEffects.Tests;

public sealed class LightingAudioTests : HostTests
{
    /// <summary>
    /// Picks the mode first, then the tier, then forces the change without a blend; the two run
    /// steps give it time to settle before anything is measured.
    /// </summary>
    private static GameHost Rain(GameHost host, string tier)
    {
        host.Execute("click Rain");
        host.Execute("click " + tier);
        host.Execute("click Apply Weather Immediately");
        host.Execute("run 2");
        return host;
    }

    /// <summary>
    /// Assert.Single fails unless exactly one AudioSource on the manager is playing, so it also
    /// catches two tracks overlapping.
    /// </summary>
    private static AudioSource Playing(GameHost host) => Assert.Single(host.Manager.GetComponents<AudioSource>(), s => s.isPlaying);

    [Fact]
    public void HeavyRainDimsLightUntilOffBlendsOutOrOvercastIsTurnedOff()
    {
        var host = OnBoard();
        var sun = host.Sun!;
        (float, float, float) Light() => (RenderSettings.ambientIntensity, sun.intensity, sun.shadowStrength);
        // Captured before any weather, so the later exact Equal checks prove the original floats
        // are written back, not recomputed.
        var start = Light();

        Rain(host, "Heavy");
        var dim = Light();
        Assert.True(dim.Item1 < start.Item1 && dim.Item2 < start.Item2 && dim.Item3 < start.Item3);
        host.Execute("click Off");
        // Twenty-one steps outlast the Off blend; the snow test shows effects still active after
        // ten.
        host.Execute("run 21");
        Assert.Equal(start, Light());

        Rain(host, "Heavy");
        // A second Heavy rain gives exactly the first dimmed values, so the dimming is applied to
        // the restored base and does not compound.
        Assert.Equal(dim, Light());
        host.Execute("click Overcast Sky & Shadows");
        host.Frames(1);
        Assert.Equal(start, Light());
    }

    [Fact]
    public void ModerateRainPlaysTheRainTrackLowerUnderRoofAndStopsAtZeroVolumeOrRainAmbient()
    {
        var host = Rain(OnBoard(), "Moderate");
        var source = Playing(host);
        Assert.Equal("Rain", source.clip!.name);
        // Expected 0.8 × 0.72 = 0.576; 0.72 is also the Moderate RainStrength preset in
        // WeatherFrameWeighsEachTierByItsPreset.
        Assert.Equal(0.8f * 0.72f, source.volume, 3);

        // Same camera pose the precipitation test uses to stand under the hut roof.
        host.Execute("camera 6 12 -0.93 60 0");
        host.Execute("run 2");
        // The roof factor scales the same volume: 0.576 × 0.32 ≈ 0.184.
        Assert.Equal(0.8f * 0.72f * 0.32f, source.volume, 3);

        host.Execute("slide 0");
        host.Frames(1);
        Assert.False(source.isPlaying);
        // At a slider value of 0 the source is stopped and its volume is exactly 0, not just near
        // silent.
        Assert.Equal(0f, source.volume);

        host.Execute("slide 1");
        host.Execute("run 1");
        Assert.True(source.isPlaying);
        // Address 2 is treated as the rain ambient, per the test's name; once the board's ambient
        // music is set to it, no source on the manager plays.
        AtmosphereManager.Instance.ReferenceData.AmbientMusic = new InternedContentAddress(2);
        host.Frames(1);
        Assert.DoesNotContain(host.Manager.GetComponents<AudioSource>(), s => s.isPlaying);
    }

    [Fact]
    public void MissingLightTrackFoldsOntoModerate()
    {
        var host = OnBoard();
        InternalPackManager.Music.Remove(new InternedContentAddress(1));
        // With address 1 removed from the music table, the Light tier must still find a clip.
        var source = Playing(Rain(host, "Light"));
        Assert.Equal("Rain", source.clip!.name);
        // The clip falls back to Moderate's "Rain", but the volume keeps Light's 0.45 strength:
        // 0.8 × 0.45 = 0.36.
        Assert.Equal(0.8f * 0.45f, source.volume, 3);
    }

    [Fact]
    public void LightingTakesOutsideChangesAsBaseAndRestoresOnlyItsOwnWrites()
    {
        // This test runs without a host and builds its own directional sun as RenderSettings.sun.
        Engine.Reset();
        var sun = new GameObject("Sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.intensity = sun.shadowStrength = 1f;
        RenderSettings.sun = sun;
        RenderSettings.ambientIntensity = 1f;
        var lighting = new RainLighting();

        lighting.Apply(1f, 0f, true);
        // Calling Apply a second time with the same arguments must not dim further; from a base of
        // 1, ambient goes to 0.88 and the sun to 0.6.
        lighting.Apply(1f, 0f, true);
        Assert.Equal(0.88f, RenderSettings.ambientIntensity, 4);
        Assert.Equal(0.6f, sun.intensity, 4);

        // An outside write between Apply calls becomes the new base, so the same Apply now gives
        // 0.5 × 0.88 = 0.44.
        RenderSettings.ambientIntensity = 0.5f;
        lighting.Apply(1f, 0f, true);
        lighting.Apply(1f, 0f, true);
        Assert.Equal(0.44f, RenderSettings.ambientIntensity, 4);

        sun.intensity = 2f;
        // The sun was set to 2 from outside after the last Apply, so Restore leaves it there.
        // Ambient goes back to the last outside base of 0.5, and shadow strength goes back to 1.
        lighting.Restore();
        Assert.Equal(0.5f, RenderSettings.ambientIntensity, 4);
        Assert.Equal(2f, sun.intensity);
        Assert.Equal(1f, sun.shadowStrength, 4);
    }
}
