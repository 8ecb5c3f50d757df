/*
 * Drives a hosted instance through text commands (key presses, clicks, slider moves and show) to
 * check the weather window, then tests the board store, the packing of the state flags and the
 * transition timer directly. The window tests read back the rendered text and the files the host
 * writes. The store tests write a boards file by hand and read it through a fresh
 * BoardWeatherStore. Each WeatherTransitions result depends on every earlier Update and Snap call,
 * so the calls inside each test must keep their order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TSDynamicWeatherEffects.Tests;

public sealed class WindowTests : HostTests
{
    [Fact]
    public void CtrlF10OpensTheWindowOnlyOnABoardAndEscapeClosesIt()
    {
        var host = Start();
        // Before a board is joined, the shortcut must leave the window closed. After the board
        // command with gm, the same key opens it.
        host.Execute("key LeftControl+F10");
        Assert.StartsWith("window: closed", host.Execute("show"));

        host.Execute($"board {Board} gm");
        host.Execute("key LeftControl+F10");
        Assert.StartsWith("window:\n  Dynamic Weather", host.Execute("show"));
        host.Execute("key Escape");
        Assert.StartsWith("window: closed", host.Execute("show"));
    }

    [Fact]
    public void GmChoicesAreSavedForTheBoardAndShownAgainAfterARestart()
    {
        var host = OnBoard();
        foreach (var label in new[] { "Rain", "Heavy", "Gale", "Camera Lens Droplets" }) host.Execute("click " + label);
        // The fields are board, mode, tier, wind and flags. Flags 7 sets bits 0 to 2 and leaves
        // bit 3 clear, so the lens-droplet click turned that option off, which matches the
        // unchecked box checked below.
        Assert.Contains($"{Board}|1|2|2|7", File.ReadAllLines(host.BoardsFilePath));

        // A second OnBoard host reads the same file, which stands in for a restart.
        var shown = OnBoard().Execute("show");
        foreach (var line in new[] { "[*Rain*]", "[*Heavy*]", "[*Gale*]", "[ ] Camera Lens Droplets" }) Assert.Contains(line, shown);
    }

    [Fact]
    public void APlayerSeesAReadOnlyCard()
    {
        var shown = OnBoard(gm: false).Execute("show");

        Assert.Contains("Controlled by Game Master", shown);
        Assert.Contains("Active Board Weather:  Clear (Off)", shown);
        // No bracketed mode button, marked or unmarked, may appear for a player.
        Assert.DoesNotMatch(@"\[\*?(Off|Rain|Snow)\*?\]", shown);
    }

    [Fact]
    public void TheSliderStoresRainVolumeRoundedToAWholePercent()
    {
        var host = OnBoard();
        host.Execute("slide 0.734");

        // The slider value 0.734 is stored with two decimals, as 0.73.
        Assert.Contains("RainVolume = 0.73", File.ReadAllLines(host.ConfigFilePath));
    }

    [Fact]
    public void StoreLoadsGoodLinesSkipsBadOnesAndALaterDuplicateWins()
    {
        var path = Path.Combine(Folder, "boards.cfg");
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        // Header, comment and blank lines are skipped. Every b line is malformed (too few or too
        // many fields, a non-numeric or empty field, or flags of 256, which is beyond a byte). The
        // empty Guid is refused, and the second c line replaces the first.
        File.WriteAllLines(path, new[]
        {
            "TSDynamicWeatherBoardsV1", "# saved boards", "", $"{a}|1|0|0|9",
            $"{b}|1|2|2", $"{b}|1|2|2|7|7", $"{b}|x|2|2|7", $"{b}|1||2|7", $"{b}|1|2|2|256",
            $"{Guid.Empty}|1|2|2|7", $"{c}|2|1|1|3", $"{c}|1|2|2|7",
        });
        var store = new BoardWeatherStore(path);

        // Flags 9 sets bits 0 and 3.
        Assert.Equal(WeatherState.FromFlags(WeatherKind.Rain, Intensity.Light, WindStrength.Calm, 9), store.GetOrDefault(a));
        Assert.Equal(WeatherState.Default, store.GetOrDefault(b));
        Assert.Equal(WeatherState.FromFlags(WeatherKind.Rain, Intensity.Heavy, WindStrength.Gale, 7), store.GetOrDefault(c));
        // Saving rewrites the file from the store's contents, so the refused empty-Guid line is
        // gone.
        store.Save(a, WeatherState.Default);
        Assert.DoesNotContain(Guid.Empty.ToString(), File.ReadAllText(path));
    }

    [Fact]
    public void StoreSkipsUnchangedSavesAndWarnsOnceForAnUnreadableFile()
    {
        var path = Path.Combine(Folder, "boards.cfg");
        var board = Guid.NewGuid();
        var store = new BoardWeatherStore(path);
        store.Save(board, WeatherState.Default.WithMode(WeatherKind.Snow));
        Assert.True(File.Exists(path));
        File.Delete(path);
        // The state equals the cached one, so nothing is written and the deleted file stays gone.
        store.Save(board, WeatherState.Default.WithMode(WeatherKind.Snow));
        Assert.False(File.Exists(path));

        File.WriteAllText(path, "");
        // FileShare.None keeps the store from opening the file while this stream is alive. Two
        // reads must still report only one warning.
        using var locked = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
        var warnings = new List<string>();
        var unreadable = new BoardWeatherStore(path, warnings.Add);
        unreadable.GetOrDefault(board);
        unreadable.GetOrDefault(board);
        Assert.Single(warnings);
    }

    [Fact]
    public void StateFlagBitsMapBothWaysAndOutOfRangeEnumsFallBack()
    {
        for (var bit = 0; bit < 4; bit++)
        {
            // Each pass sets one bit: bit 0 is overcast lighting, 1 wet surfaces, 2 splashes and
            // ripples, and 3 lens droplets. PackFlags must return that same single bit.
            var s = WeatherState.FromFlags(WeatherKind.Rain, Intensity.Light, WindStrength.Calm, (byte)(1 << bit));
            Assert.Equal(new[] { bit == 0, bit == 1, bit == 2, bit == 3 }, new[] { s.OvercastLighting, s.WetSurfaces, s.SplashesAndRipples, s.LensDroplets });
            Assert.Equal(1 << bit, s.PackFlags());
        }
        // Values outside each enum fall back to Off, Moderate and Breeze.
        var odd = new WeatherState((WeatherKind)3, (Intensity)(-1), (WindStrength)3);
        Assert.Equal((WeatherKind.Off, Intensity.Moderate, WindStrength.Breeze), (odd.Mode, odd.Tier, odd.Wind));
    }

    [Fact]
    public void TransitionsSmoothstepRetargetFromTheCurrentFrameAndSnap()
    {
        var t = new WeatherTransitions();
        t.Update(WeatherKind.Rain, Intensity.Heavy, 0);
        // 0.15625 is smoothstep 3x²−2x³ at x = 0.25, that is, 5 units into a 20-unit fade.
        Assert.Equal(0.15625f, t.Update(WeatherKind.Rain, Intensity.Heavy, 5).HeavyRain, 5);

        // A tier change at the same time starts the new fade from the current 0.15625, not from
        // full.
        var retarget = t.Update(WeatherKind.Rain, Intensity.Light, 5);
        Assert.Equal((0.15625f, 0f), (retarget.HeavyRain, retarget.LightRain));
        var half = t.Update(WeatherKind.Rain, Intensity.Light, 15);
        // Ten units later, x = 0.5 and smoothstep gives 0.5, so heavy rain falls to 0.15625 × 0.5
        // and light rain rises to 0.5.
        Assert.Equal(0.078125f, half.HeavyRain, 5);
        Assert.Equal(0.5f, half.LightRain, 5);

        t.Snap(WeatherKind.Snow, Intensity.Heavy);
        var snapped = t.Update(WeatherKind.Snow, Intensity.Heavy, 16);
        // Snap jumps straight to the target with no fade.
        Assert.Equal((0f, 0f, 230f), (snapped.LightRain, snapped.HeavyRain, snapped.SnowRate));
        Assert.False(t.IsTransitioning);
    }

    [Fact]
    public void FadeToOffIgnoresTierChangesAndPuddlesKeepTheirOwnClock()
    {
        var t = new WeatherTransitions();
        t.Update(WeatherKind.Off, Intensity.Heavy, 0);
        Assert.False(t.IsTransitioning);

        t.Snap(WeatherKind.Rain, Intensity.Heavy);
        t.Update(WeatherKind.Off, Intensity.Heavy, 100);
        // While fading to Off, the tier change does not restart the clock. At 115, x = 0.75 and
        // smoothstep is 0.84375, so heavy rain is 1 − 0.84375.
        t.Update(WeatherKind.Off, Intensity.Light, 110);
        Assert.Equal(0.15625f, t.Update(WeatherKind.Off, Intensity.Light, 115).HeavyRain, 5);

        var done = t.Update(WeatherKind.Off, Intensity.Light, 120);
        Assert.Equal(0f, done.HeavyRain);
        // Puddles fade over 60 units. Twenty units in, x = 1/3 and smoothstep is 7/27, leaving
        // 20/27. IsTransitioning stays true until 160.
        Assert.Equal(20f / 27, done.Puddles, 5);
        Assert.True(t.IsTransitioning);
        Assert.Equal(0f, t.Update(WeatherKind.Off, Intensity.Light, 160).Puddles);
        Assert.False(t.IsTransitioning);
    }
}
