/*
 * Checks the plugin's line in the login screen's installed-mods caption, through the host and
 * directly on LoginModListFormatter. Append adds the header only when it is absent, reports
 * through out parameters whether it added one and whether the text changed, and leaves any
 * existing line for the mod alone. Remove takes off only a line with the exact version written,
 * and drops the header only when told it was added.
 */
using TSDynamicWeatherEffects.Example;
using Xunit;

namespace TSDynamicWeatherEffects.Tests;

public sealed class LoginTests : HostTests
{
    private const string Name = WeatherPlugin.PluginName, Version = WeatherPlugin.PluginVersion;
    /// <summary>
    /// The exact entry expected in the caption; its version text must match
    /// WeatherPlugin.PluginVersion.
    /// </summary>
    private const string Line = "\n<indent=5%>TSDynamicWeatherEffects - 0.6.4</indent>";

    [Fact]
    public void LoginCaptionGainsTheLineOncePerLoadAndGetsItsTextBackOnQuit()
    {
        var host = Start();
        host.Execute("login");
        // A second login in the same load must not add the line again.
        host.Execute("login");

        Assert.Equal(GameHost.LoginCaption + "\n\nInstalled Mods:" + Line, host.Caption);
        host.Execute("quit");
        Assert.Equal(GameHost.LoginCaption, host.Caption);
    }

    [Fact]
    public void AppendLeavesAnyExistingLineForTheModAlone()
    {
        // The name differs in case and the version and tags differ, yet the line still counts as
        // present and the text comes back unchanged.
        var text = "Game\n\nInstalled Mods:\n<INDENT=5%>tsdynamicweathereffects - 0.1.0</INDENT>";

        Assert.Equal(text, LoginModListFormatter.Append(text, Name, Version, out _, out var modified));
        Assert.False(modified);
    }

    [Fact]
    public void AnExistingHeaderIsReusedAndKeptAndOnlyTheWrittenVersionIsRemoved()
    {
        const string text = "Game\n\nInstalled Mods:";

        var added = LoginModListFormatter.Append(text, Name, Version, out var addedHeader, out var modified);
        Assert.True(modified);
        Assert.False(addedHeader);
        Assert.Equal(text + Line, added);
        // Because addedHeader was false, Remove keeps the header that was already there.
        Assert.Equal(text, LoginModListFormatter.Remove(added, Name, Version, addedHeader));
        // A different version is not matched, even with addedHeader true, so nothing is removed.
        Assert.Equal(added, LoginModListFormatter.Remove(added, Name, "0.6.5", true));
        // The header is found regardless of case and without the leading blank line.
        LoginModListFormatter.Append("installed mods:", Name, Version, out addedHeader, out _);
        Assert.False(addedHeader);
    }
}
