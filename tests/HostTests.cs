using System;
using System.IO;
using TSDynamicWeatherEffects.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TSDynamicWeatherEffects.Tests;

/// <summary>Runs the plug-in through the example's host in a fresh folder; the stand-ins are reset around each test.</summary>
public abstract class HostTests : IDisposable
{
    protected const string Board = "6a1e0f3c-1d2b-4c5d-8e9f-0a1b2c3d4e5f";
    protected readonly string Folder = Directory.CreateTempSubdirectory("weather-").FullName;

    protected GameHost Start() => new(Folder);

    /// <summary>A host on the board, window open, local user as GM or player.</summary>
    protected GameHost OnBoard(bool gm = true)
    {
        var host = Start();
        host.Execute($"board {Board} {(gm ? "gm" : "player")}");
        host.Execute("key LeftControl+F10");
        return host;
    }

    public void Dispose()
    {
        Engine.Reset();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
