/*
 * Tests wet surfaces and lens drops through the host, and PuddleCoverage and ScreenDroplets on
 * their own. The coverage grid is 48 × 48 cells centred on the viewer. It fills 12 cells a frame
 * from the centre outwards, then checks only 2 cells a frame. When the viewer moves it keeps the
 * overlapping columns, and it throttles texture uploads unless the grid moved. ScreenDroplets is
 * seeded so the drop counts are repeatable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TSDynamicWeatherEffects.Example;
using UnityEngine;
using Xunit;

namespace TSDynamicWeatherEffects.Tests;

public sealed class SurfaceTests : HostTests
{
    private static GameHost Raining(GameHost host)
    {
        host.Execute("click Rain");
        host.Execute("click Apply Weather Immediately");
        host.Execute("run 4");
        return host;
    }

    /// <summary>
    /// Each drop is a quad of six indices, so indexCount / 6 is the drop count; with no mesh, the
    /// count is 0.
    /// </summary>
    private static int Visible(GameHost host) => host.DropsMesh()?.GetSubMesh(0).indexCount / 6 ?? 0;

    [Fact]
    public void WetSurfacesCoverOpenFloorAndRoofAndDetachWhenTurnedOff()
    {
        var host = Raining(OnBoard());
        var material = host.SurfaceMaterial();
        Assert.NotNull(material);
        var cover = ((Texture2D)material!.GetTexture("_WeatherCover")).GetPixelData<Vector2>(0).ToArray();
        // Cell (x, z) sits at row z + 24 and column x + 24; for example At(0, 0) is index 24 × 48
        // + 24 = 1176.
        Vector2 At(int x, int z) => cover[(z + 24) * 48 + x + 24];
        Assert.Equal(default(Vector2), At(0, 0));
        Assert.Equal(0f, At(-20, 20).x);
        Assert.Equal(GameHost.RoofTop, At(6, 6).x, 3);
        // The roof cell stores the roof-top height in x and the NoSurface marker in y.
        Assert.Equal(PuddleCoverage.NoSurface.y, At(6, 6).y);

        host.Execute("click Wet Surfaces & Puddles");
        host.Frames(1);
        // Turning the toggle off removes the surface material within one frame.
        Assert.Null(host.SurfaceMaterial());
    }

    [Fact]
    public void LensDropsShowInOpenRainAndClearUnderTheRoof()
    {
        var host = Raining(OnBoard());
        Assert.True(Visible(host) > 0);
        host.Execute("camera 6 12 -0.93 60 0");
        host.Execute("run 4");
        // Under the roof the existing drops clear within four steps and no new ones appear.
        Assert.Equal(0, Visible(host));
    }

    [Fact]
    public void CoverageFillsFromTheCentreKeepsColumnsOnAMoveAndVerifiesOnlyWhenFilled()
    {
        Engine.Reset();
        var coverage = new PuddleCoverage();
        var samples = new List<Vector2>();
        int Frame(float x)
        {
            var before = samples.Count;
            coverage.Update(new Vector3(x, 0f, 1f), (sx, sz) => { samples.Add(new Vector2(sx, sz)); return default(Vector2); });
            return samples.Count - before;
        }

        Assert.Equal(12, Frame(0f));
        // The first 12 samples all lie within 2 cells of the (0.5, 0.5) centre.
        Assert.All(samples, s => Assert.True(Math.Abs(s.x - 0.5f) <= 2 && Math.Abs(s.y - 0.5f) <= 2));
        Assert.All(Enumerable.Range(0, 191), _ => Assert.Equal(12, Frame(0f)));
        // 192 frames of 12 fill all 2304 = 48 × 48 cells; after that only 2 checks are made each
        // frame.
        Assert.Equal(2, Frame(0f));

        // A 4-unit move needs only the 4 new columns, 4 × 48 = 192 cells, which takes 16 frames of
        // 12; the rest are kept.
        Assert.Equal(4 * 48, Enumerable.Range(0, 16).Sum(_ => Frame(4f)));
        Assert.Equal(2, Frame(4f));
    }

    [Fact]
    public void CoverageUploadsAtMostEvery016SecondsUnlessTheGridMoved()
    {
        Engine.Reset();
        var coverage = new PuddleCoverage();
        int Uploaded(float x)
        {
            coverage.Update(new Vector3(x, 0f, 0f), (_, _) => default(Vector2));
            // Counts cells whose x holds a real height; other cells hold a value below -1e5.
            return coverage.Texture.GetPixelData<Vector2>(0).ToArray().Count(h => h.x > -1e5f);
        }

        Assert.Equal(12, Uploaded(0f));
        Engine.Step(0.1);
        // Another 12 cells are sampled, but only 0.1 s has passed, so the texture still shows the
        // first 12.
        Assert.Equal(12, Uploaded(0f));
        Engine.Step(0.1);
        // 0.2 s is past the 0.16 s interval, so all 36 sampled cells are uploaded.
        Assert.Equal(36, Uploaded(0f));
        Engine.Step(0.01);
        // The grid moved, so it uploads after only 0.01 s.
        Assert.Equal(48, Uploaded(4f));
    }

    [Fact]
    public void DropsSpawnAboveTheThresholdWithinCapacity()
    {
        var drops = new ScreenDroplets(new System.Random(1), createMesh: false);
        // Strength 0.005 is below the spawn threshold; Update returns false and no drop exists.
        Assert.False(drops.Update(1f, 0.005f, 1.78f));
        Assert.Equal(0, drops.ActiveCount);

        drops.Update(10f, 1f, 1.78f);
        drops.Update(0.1f, 1f, 1.78f);
        // Even after a 10-second step at full strength, one more short step leaves at most one
        // drop, so a long frame does not pile up drops.
        Assert.InRange(drops.ActiveCount, 0, 1);
    }

    [Fact]
    public void DropsAgeFasterOnceRainStopsAndClearWithPresence()
    {
        var drops = new ScreenDroplets(new System.Random(1), createMesh: false);
        drops.Update(0.6f, 1f, 1.78f);
        Assert.Equal(2, drops.ActiveCount);
        drops.Update(2.25f, 0f, 1.78f);
        // With rain stopped, 2.25 s removes one of the two drops.
        Assert.Equal(1, drops.ActiveCount);

        drops = new ScreenDroplets(new System.Random(1), createMesh: false);
        drops.Update(0.6f, 0.01f, 1.78f);
        Assert.Equal(1, drops.ActiveCount);
        // At low presence, a quarter second without rain clears the only drop, and Update returns
        // false as it does with none left.
        Assert.False(drops.Update(0.25f, 0f, 1.78f));
        Assert.Equal(0, drops.ActiveCount);
    }
}
