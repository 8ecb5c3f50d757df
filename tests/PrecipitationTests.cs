/*
 * Tests the precipitation path from rendered particles down to the PrecipitationMask column cache,
 * BoardSlice hide volumes and WeatherFrame tier weights. The mask caches roof heights per column
 * in sets of ways. It samples a limited number of new columns each frame, refreshes columns after
 * six seconds with at most two refreshes a frame, and treats points above the frame ceiling as
 * open sky. A counting fake sampler lets the mask tests see exactly when a column is sampled
 * again.
 */
using System.Linq;
using TSDynamicWeatherEffects.Example;
using UnityEngine;
using Xunit;

namespace TSDynamicWeatherEffects.Tests;

public sealed class PrecipitationTests : HostTests
{
    /// <summary>
    /// Returns x × 1000 + z plus Bias, so each height shows which column was asked for; Calls
    /// counts real samples, and setting Bias reveals which columns were sampled again.
    /// </summary>
    private sealed class Roofs : IRoofSampler
    {
        public int Calls;
        public float Bias;
        public float SampleRoof(float x, float z) { Calls++; return x * 1000f + z + Bias; }
    }

    /// <summary>
    /// Reads up to 2000 live particles from the named system and keeps only the count GetParticles
    /// reports.
    /// </summary>
    private static ParticleSystem.Particle[] Alive(string kind)
    {
        var all = new ParticleSystem.Particle[2000];
        return all.Take(GameHost.FindParticles(kind)!.GetParticles(all)).ToArray();
    }

    private static bool Inside(Vector3 p, Vector3 min, Vector3 max) =>
        p.x > min.x && p.x < max.x && p.y > min.y && p.y < max.y && p.z > min.z && p.z < max.z;

    /// <summary>
    /// Centre of column (cx, cz), taking columns as 0.5 units wide; for example Col(1, 0) is (0.75,
    /// y, 0.25).
    /// </summary>
    private static Vector3 Col(int cx, int cz, float y = 0f) => new(cx * 0.5f + 0.25f, y, cz * 0.5f + 0.25f);

    [Fact]
    public void RainFallsOnlyUnderOpenSkyOutsideTheHideVolumeAndSplashes()
    {
        var host = OnBoard();
        host.Execute("camera 6 12 -0.93 60 0");
        host.Execute("click Rain");
        host.Execute("click Heavy");
        host.Execute("click Apply Weather Immediately");
        host.Execute("run 3");
        host.Frames(5, 1.0 / 30);

        // Only drops with alpha above zero count as visible, so particles hidden by the mask are
        // ignored.
        var visible = Alive("Rain").Where(p => p.startColor.a > 0).ToArray();
        Assert.True(visible.Length > 100);
        Assert.DoesNotContain(visible, p => p.position.y < 0f);
        // Rain must reach the 9 units above the roof but never the 9 units below it, where it
        // would fall indoors.
        Assert.Contains(visible, p => Inside(p.position, GameHost.HutRoof.min, GameHost.HutRoof.max + Vector3.up * 9));
        Assert.DoesNotContain(visible, p => Inside(p.position, GameHost.HutRoof.min - Vector3.up * 9, GameHost.HutRoof.max));
        Assert.True(GameHost.FindParticles("RainSplashes")!.particleCount > 0);

        Vector3 min = new(0, 0, 0), max = new(5, 20, 12);
        Assert.Contains(Alive("Rain"), p => Inside(p.position, min, max));
        // Adds a hide volume over the box just checked; after it, no rain particle may be inside
        // it.
        host.Execute("cut 0 0 0 5 20 12");
        host.Execute("run 1");
        host.Frames(5, 1.0 / 30);
        Assert.DoesNotContain(Alive("Rain"), p => Inside(p.position, min, max));
    }

    [Fact]
    public void SnowBuildsItsEmitterAndOffStopsBothAfterTheBlend()
    {
        var host = OnBoard();
        host.Execute("click Rain");
        host.Execute("click Apply Weather Immediately");
        host.Execute("run 1");
        host.Execute("click Snow");
        host.Execute("run 2");
        var snow = GameHost.FindParticles("Snow");
        Assert.True(snow != null && snow.gameObject.activeSelf && snow.isPlaying);

        host.Execute("click Off");
        // After ten steps the Off blend is still running and both systems stay active; they only
        // report off after the further eleven.
        host.Execute("run 10");
        var show = host.Execute("show");
        Assert.Contains("rain: active", show);
        Assert.Contains("snow: active", show);
        host.Execute("run 11");
        show = host.Execute("show");
        Assert.Contains("rain: off", show);
        Assert.Contains("snow: off", show);
    }

    [Fact]
    public void MaskHitsNeedBothColumnIndicesAndAboveTheCeilingIsOpenSky()
    {
        var roofs = new Roofs();
        var mask = new PrecipitationMask(roofs);
        var set = PrecipitationMask.ComputeSetOffset(0, 0);
        // All three columns land in the same set, so the cache can only tell them apart by
        // comparing both column indices.
        Assert.Equal(set, PrecipitationMask.ComputeSetOffset(0, 2048));
        Assert.Equal(set, PrecipitationMask.ComputeSetOffset(2048, 0));
        // The second argument acts as a ceiling; the sample at y = 3.01 further down is above it.
        mask.BeginFrame(0f, 3f);
        for (var pass = 0; pass < 2; pass++)
            foreach (var (cx, cz) in new[] { (0, 0), (0, 2048), (2048, 0) })
            {
                var c = Col(cx, cz);
                Assert.True(mask.TrySampleColumn(c, out var sheltered, out var height));
                // For column (0, 0) the centre is (0.25, 0.25), giving a height of 250.25, which
                // is above y = 0, so the column counts as sheltered.
                Assert.Equal(c.x * 1000f + c.z, height);
                Assert.True(sheltered);
            }
        // Three calls over two passes: the second pass is served entirely from the cache.
        Assert.Equal(3, roofs.Calls);

        Assert.True(mask.TrySampleColumn(Col(9, 9, 3.01f), out var covered, out var roof));
        Assert.False(covered);
        Assert.Equal(float.NegativeInfinity, roof);
        // A point above the ceiling gets open sky without calling the sampler.
        Assert.Equal(3, roofs.Calls);
    }

    [Fact]
    public void MaskFillsTwentyFourColumnsAndRefreshesTwoDueColumnsAFrame()
    {
        var roofs = new Roofs();
        var mask = new PrecipitationMask(roofs);
        mask.BeginFrame(time: 0f);
        for (var i = 0; i < 24; i++) Assert.True(mask.TrySampleColumn(Col(i, 1), out _, out _));
        // The 25th new column in one frame fails and reports open sky, so 24 is the per-frame
        // budget of new samples.
        Assert.False(mask.TrySampleColumn(Col(24, 1, -5f), out var sheltered, out var height));
        Assert.False(sheltered);
        Assert.Equal(float.NegativeInfinity, height);
        // A column already cached still answers after the budget is used up.
        Assert.True(mask.TrySampleColumn(Col(0, 1), out _, out _));
        Assert.Equal(24, roofs.Calls);
        mask.BeginFrame(time: 0.1f);
        // The next frame brings a fresh budget, so the column that failed before now succeeds.
        Assert.True(mask.TrySampleColumn(Col(24, 1), out _, out _));

        roofs.Bias = 1e5f;
        mask.BeginFrame(time: 5.9f);
        // At 5.9 s, column 0 (sampled at 0) is not yet due, so no call is made.
        mask.TrySampleColumn(Col(0, 1), out _, out _);
        Assert.Equal(25, roofs.Calls);
        mask.BeginFrame(time: 6f);
        var renewed = Enumerable.Range(0, 3).Select(i => mask.TrySampleColumn(Col(i, 1), out _, out var h) && h > 1e5f).ToArray();
        // At 6 s, columns 0 to 2 are all due, but only two refresh per frame: calls go from 25 to
        // 27 and column 2 keeps its old height.
        Assert.Equal(new[] { true, true, false }, renewed);
        Assert.Equal(27, roofs.Calls);
        mask.BeginFrame(time: 6.1f);
        mask.TrySampleColumn(Col(2, 1), out _, out height);
        // The frame after, column 2 gets its refresh.
        Assert.True(height > 1e5f);
    }

    [Fact]
    public void MaskEvictionPrefersAnEmptyWayThenTheWayNearestItsRefresh()
    {
        var roofs = new Roofs();
        var mask = new PrecipitationMask(roofs);
        // The test relies on these five columns sharing one set of four ways.
        var columns = Enumerable.Range(0, 5).Select(i => i * 2048).ToArray();
        for (var i = 0; i < 4; i++)
        {
            mask.BeginFrame(time: i);
            mask.TrySampleColumn(Col(0, columns[i]), out _, out _);
        }
        mask.BeginFrame(time: 6.5f);
        foreach (var cz in columns[..4]) mask.TrySampleColumn(Col(0, cz), out _, out _);
        // Columns sampled at times 0 to 3 filled empty ways, since all four still hit at 6.5 s.
        // Only column 0 was due, so there is one extra call.
        Assert.Equal(5, roofs.Calls);

        mask.BeginFrame(time: 6.6f);
        // Touching 2, 3 and 1 makes column 1 the most recently used, so the choice below is not
        // least-recently-used.
        foreach (var cz in new[] { columns[2], columns[3], columns[1] }) mask.TrySampleColumn(Col(0, cz), out _, out _);
        mask.TrySampleColumn(Col(0, columns[4]), out _, out _);
        foreach (var cz in new[] { columns[0], columns[2], columns[3] }) mask.TrySampleColumn(Col(0, cz), out _, out _);
        // Column 4 evicted a way, yet 0, 2 and 3 still hit. The victim was column 1: sampled at 1
        // s, it is due at 7 s, the nearest refresh, while column 0 was just renewed.
        Assert.Equal(6, roofs.Calls);
        mask.TrySampleColumn(Col(0, columns[1]), out _, out _);
        Assert.Equal(7, roofs.Calls);
    }

    [Fact]
    public void BoardSliceHidesOnInclusiveFacesAndIgnoresAZeroHeightVolume()
    {
        // Box from (-1, 1, -1) to (1, 3, 1); either constructor argument alone must hide it, with
        // the faces counted as inside.
        var box = new Bounds(new Vector3(0, 2, 0), new Vector3(2, 2, 2));
        foreach (var slice in new[] { new BoardSlice(box, default), new BoardSlice(default, box) })
        {
            Assert.True(slice.Hides(box.min));
            Assert.True(slice.Hides(box.max));
            Assert.False(slice.Hides(box.max + new Vector3(0, 0.01f, 0)));
            Assert.False(slice.Hides(box.min - new Vector3(0.01f, 0, 0)));
        }
        var flat = new BoardSlice(new Bounds(Vector3.zero, new Vector3(4, 0, 4)), new Bounds(Vector3.zero, new Vector3(4, 0, 4)));
        Assert.False(flat.Hides(Vector3.zero));
        // A zero-height volume hides nothing and leaves the emission depth at 5.
        Assert.Equal(5f, flat.ExtendEmissionDepth(new Vector3(0, 10, 0), new Vector3(0, -1, 0), 5f, 100f));
    }

    [Fact]
    public void ExtendEmissionDepthPassesTheHideBaseOnlyForASteepRayCrossingItsFootprint()
    {
        var eye = new Vector3(0, 10, 0);
        // A ray pointing 30° down; from y = 10 it reaches the hide base at y = 2 after 16 units.
        var forward = new Vector3(0, -0.5f, 0.8660254f);
        var slice = new BoardSlice(new Bounds(new Vector3(0, 4, 250), new Vector3(10, 4, 500)), default);
        // The result, 17.3, lies past that 16-unit crossing, so emission reaches beyond the base.
        Assert.Equal(17.3f, slice.ExtendEmissionDepth(eye, forward, 5f, 100f), 3);
        // A nearly level ray does not extend the depth, even with a limit of 1000.
        Assert.Equal(5f, slice.ExtendEmissionDepth(eye, new Vector3(0, -0.04f, 0.9992f), 5f, 1000f));
        // A depth that is already larger is never shortened.
        Assert.Equal(18f, slice.ExtendEmissionDepth(eye, forward, 18f, 100f));
        // A limit below 17.3 leaves the depth at 5 instead of clamping it to 17.
        Assert.Equal(5f, slice.ExtendEmissionDepth(eye, forward, 5f, 17f));
        var aside = new BoardSlice(new Bounds(new Vector3(8, 4, 12), new Vector3(4, 4, 16)), default);
        // This footprint spans x from 6 to 10, and the ray stays at x = 0, so it is missed.
        Assert.Equal(5f, aside.ExtendEmissionDepth(eye, forward, 5f, 100f));
    }

    [Fact]
    public void WeatherFrameWeighsEachTierByItsPreset()
    {
        var frame = new WeatherFrame(0.5f, 0.25f, 0.25f, 115f);
        // Tier presets: Light 190 and 0.45, Moderate 440 and 0.72, Heavy 820 and 1. Rate = 95 +
        // 110 + 205 = 410, and strength = 0.225 + 0.18 + 0.25 = 0.655.
        Assert.Equal(0.5f * 190 + 0.25f * 440 + 0.25f * 820, frame.RainRate, 3);
        Assert.Equal(0.5f * 0.45f + 0.25f * 0.72f + 0.25f, frame.RainStrength, 4);
        Assert.Equal(0.5f, frame.SnowStrength, 4);
    }
}
