/*
 * Loading the plugin through a fresh host must write its default key binding and rain volume to
 * the config file and turn on AppStateManager.UsingCodeInjection.
 */
using System.IO;
using Xunit;

namespace TSDynamicWeatherEffects.Tests;

public sealed class PluginLoadTests : HostTests
{
    [Fact]
    public void LoadingThePluginBindsItsSettingsAndSetsCodeInjection()
    {
        var host = Start();

        var cfg = File.ReadAllText(host.ConfigFilePath);
        Assert.Contains("Menu = F10 + LeftControl", cfg);
        Assert.Contains("RainVolume = 1", cfg);
        Assert.True(AppStateManager.UsingCodeInjection);
    }
}
