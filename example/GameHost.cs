using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Bounce.TaleSpire.AssetManagement;
using BepInEx;
using BepInEx.Logging;
using Bouncyrock.Physics;
using TaleSpire.Atmosphere;
using TaleSpire.ContentManagement;
using TMPro;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace TSDynamicWeatherEffects.Example;

/// <summary>
/// The host's part: loads the plug-in the way BepInEx does, builds the game's scenes and board,
/// runs frames the way Unity does, plays the user, and reads back what a user would see.
/// </summary>
public sealed class GameHost
{
    /// <summary>
    /// The run command turns seconds into whole frames of this length. For example, run 2 gives
    /// round(2 × 60) = 120 frames, and run 0.01 gives round(0.6) = 1 frame.
    /// </summary>
    public const double FrameSeconds = 1.0 / 60.0;
    public const string LoginCaption = "Copyright (c) 2026. All rights reserved.";
    /// <summary>
    /// Every receive command delivers its payload under this event code and names it in the answer.
    /// </summary>
    public const byte PhotonEventCode = 180;
    /// <summary>
    /// This equals HutRoof.max.y, the roof's centre of 3.1 plus half its height of 0.2.
    /// </summary>
    public const float RoofTop = 3.2f;
    /// <summary>The hut's roof covers x and z from 3.5 to 8.5.</summary>
    public static readonly Bounds HutRoof = new(new Vector3(6f, 3.1f, 6f), new Vector3(5f, 0.2f, 5f));

    /// <summary>
    /// Holds the answers and log lines of the current command until TakeOutput drains and clears
    /// them.
    /// </summary>
    private readonly StringBuilder _output = new();
    /// <summary>
    /// Maps each other actor number in the room to whether that actor is a GM. Every room command
    /// rebuilds it.
    /// </summary>
    private readonly Dictionary<int, bool> _otherActors = new();
    /// <summary>
    /// 0 means the host is not in a room. SetGm writes the local client's mode into ClientsModes
    /// only while this is above 0.
    /// </summary>
    private int _localActor;
    /// <summary>
    /// This is read through Unity's object truth test rather than a null check, so a caption object
    /// that was destroyed reads as no caption.
    /// </summary>
    private TMP_Text? _caption;

    public GameHost(string workingDirectory)
    {
        Engine.Reset();
        // This must come before AddComponent, because BaseUnityPlugin's constructor builds the
        // plug-in's ConfigFile path from Paths.ConfigPath.
        Paths.ConfigPath = Path.Combine(workingDirectory, "BepInEx", "config");
        new ManualLogSource("BepInEx").LogInfo($"Loading [{WeatherPlugin.PluginName} {WeatherPlugin.PluginVersion}]");
        Manager = new GameObject("BepInEx_Manager");
        // Keeps the manager and its plug-in alive across the scene loads for login, board and
        // menu. Only the quit command removes it.
        Object.DontDestroyOnLoad(Manager);
        Plugin = Manager.AddComponent<WeatherPlugin>();
    }

    public GameObject Manager { get; }
    public WeatherPlugin Plugin { get; }
    public Camera? Camera { get; private set; }
    public Light? Sun { get; private set; }
    public bool HasQuit { get; private set; }
    public string ConfigFilePath => Path.Combine(Paths.ConfigPath, WeatherPlugin.PluginGuid + ".cfg");
    public string BoardsFilePath => Path.Combine(Paths.ConfigPath, WeatherPlugin.PluginName, "boards.cfg");
    public string? Caption => _caption ? _caption!.text : null;

    /// <summary>Runs one command and returns its answer, followed by any new log lines.</summary>
    public string Execute(string line)
    {
        // Repeated spaces yield no empty words. A blank line therefore answers with an empty
        // string.
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            // Run also gets the whole trimmed line, so click can keep spaces inside a label.
            Say(words.Length == 0 ? "" : Run(words[0], words.Skip(1).ToArray(), line.Trim()));
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentException)
        {
            Say("could not read that command: " + ex.Message);
        }
        return TakeOutput();
    }

    public string TakeOutput()
    {
        // Log lines are appended after the answer, so the command's own answer always comes first.
        foreach (var log in Engine.TakeLog()) _output.AppendLine(log);
        // TrimEnd drops the newline that AppendLine leaves after the last line.
        var text = _output.ToString().TrimEnd();
        _output.Clear();
        return text;
    }

    public void Frames(int count, double seconds = FrameSeconds)
    {
        // Every step gets the same fixed delta, so a run of n frames always covers n × seconds of
        // game time.
        for (var i = 0; i < count; i++) Engine.Step(seconds);
    }

    private void Say(string text) => _output.AppendLine(text);

    private string Run(string command, string[] args, string line)
    {
        switch (command)
        {
            case "login":
                Engine.LoadScene("Login", () =>
                {
                    _caption = new GameObject("Copyright Text").AddComponent<TMP_Text>();
                    _caption.text = LoginCaption;
                });
                // One frame runs before the caption is read, so the answer shows the text as it
                // stands after that frame, not just as set.
                Frames(1);
                return "login screen, caption:\n" + Caption;
            case "board":
                // With no second argument, or with gm, the local user is a GM. Any other word,
                // such as player, makes a player.
                LoadBoard(Guid.Parse(args[0]), args.Length < 2 || args[1] == "gm");
                return $"board {args[0]} loaded, local user is {(LocalClient.IsInGmMode ? "GM" : "a player")}";
            case "leave":
                LeaveBoard();
                return "left the board";
            case "gm":
                SetGm(args[0] == "on");
                return "GM mode " + (LocalClient.IsInGmMode ? "on" : "off");
            case "room":
                // Other than off, the arguments are the local actor number followed by the other
                // actors, each as number or number:gm.
                return args[0] == "off" ? LeaveRoom() : JoinRoom(args);
            case "receive":
                // The answer reports nothing delivered whenever PhotonNetwork.inRoom is false.
                PhotonNetwork.Deliver(int.Parse(args[0], CultureInfo.InvariantCulture), PhotonEventCode, Convert.FromHexString(args[1]));
                return PhotonNetwork.inRoom ? $"delivered event {PhotonEventCode} from actor {args[0]}" : "not in a room: nothing delivered";
            case "key":
                // Names are KeyCode members, matched case-insensitively and joined by plus signs.
                // The last one is the pressed key and the rest are held. For example, leftshift+F5
                // presses F5 while LeftShift is held.
                var keys = args[0].Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
                Engine.PressKeys(keys[^1], keys[..^1]);
                Frames(1);
                return "pressed " + string.Join("+", keys);
            case "click":
                // The label is taken from the raw line rather than from args, so click Rain heavy
                // yields the label Rain heavy.
                var label = line.Substring("click".Length).Trim();
                Engine.Click(label);
                Frames(1);
                // InputReachedControl is read after the frame, so it tells whether a control with
                // that label was drawn in it.
                return Engine.InputReachedControl ? $"clicked {label}" : $"no control labelled '{label}' this frame";
            case "slide":
                Engine.Slide(float.Parse(args[0], CultureInfo.InvariantCulture));
                Frames(1);
                return Engine.InputReachedControl ? $"moved the slider to {args[0]}" : "no slider this frame";
            case "camera":
                if (Camera is null) return "no board camera";
                var v = args.Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray();
                // The arguments are x y z, then pitch and yaw in degrees, with roll fixed at 0.
                // For example, camera 6 10 6 90 0 looks straight down on the hut from 10 units up.
                Camera.transform.SetPositionAndRotation(new Vector3(v[0], v[1], v[2]), Quaternion.Euler(v[3], v[4], 0f));
                return "camera moved";
            case "cut":
                return SetHideVolume(args);
            case "run":
                var seconds = double.Parse(args[0], CultureInfo.InvariantCulture);
                // The duration is rounded to whole frames, so anything under half a frame runs no
                // frames at all.
                Frames((int)Math.Round(seconds / FrameSeconds));
                return $"ran {seconds.ToString(CultureInfo.InvariantCulture)} s";
            case "show":
                return Show();
            case "quit":
                Object.Destroy(Manager);
                HasQuit = true;
                // The caption is only repeated when the active scene is still Login.
                return SceneManager.GetActiveScene().name == "Login" ? "quit, caption:\n" + Caption : "quit";
            default:
                return $"unknown command '{command}'";
        }
    }

    private void LoadBoard(Guid id, bool gm)
    {
        // A non-null Camera means a board is loaded, so moving to another board first goes through
        // the menu scene.
        if (Camera is not null)
        {
            // The game passes through a loading screen, with no board, between two boards.
            LeaveBoard();
            Frames(1);
        }
        Engine.LoadScene("Board", () =>
        {
            Camera = new GameObject("Main Camera").AddComponent<Camera>();
            Camera.depthTextureMode = DepthTextureMode.Depth;
            // Pitching 60° gives a forward vector of (0, −0.866, 0.5). From y 12 this reaches the
            // floor after about 13.9 units, near (0, 0, 0.93).
            Camera.transform.SetPositionAndRotation(new Vector3(0f, 12f, -6f), Quaternion.Euler(60f, 0f, 0f));

            var atmosphere = new GameObject("Atmosphere");
            atmosphere.AddComponent<AudioSource>().outputAudioMixerGroup = new AudioMixerGroup { name = "Ambient" };
            // Address 4 is the fourth track that MusicRegistry numbers from 1, which is Forest, an
            // ambient track.
            atmosphere.AddComponent<AtmosphereManager>().ReferenceData = new AtmosphereReferenceData { AmbientMusic = new InternedContentAddress(4), AmbientVolume = 0.8f };
            // A SimpleSingletonBehaviour sets its static Instance in Awake, so this object is what
            // makes AssetDb.HasInstance true.
            new GameObject("AssetDb").AddComponent<AssetDb>();
            var sunObject = new GameObject("Sun");
            Sun = sunObject.AddComponent<Light>();
            Sun.type = LightType.Directional;
            Sun.intensity = 1.2f;
            Sun.shadowStrength = 0.85f;
            Sun.color = new Color(1f, 0.95f, 0.84f);
            // The Light is added before AtmosphereApplier, because its Awake caches
            // GetComponent<Light>() and would find nothing if it ran first.
            sunObject.AddComponent<AtmosphereApplier>();
        });
        // This reads Sun, which the scene callback above has assigned.
        RenderSettings.sun = Sun;
        RenderSettings.ambientIntensity = 1f;
        RenderSettings.ambientSkyColor = new Color(0.45f, 0.6f, 0.85f);
        // Each board load installs a fresh registry of the five tracks, which ContentManager
        // searches when a clip is fetched.
        InternalPackManager.Music = MusicRegistry();
        PhysicsEngine.Default = new PhysicsEngine(new PhysicsWorld(BoardWorld()));
        // A zero-size hide volume means that nothing is cut away. The cut command changes it
        // later.
        Shader.SetGlobalVector(GlobalShaderData.ID_HideCubeBoundsCenter, Vector4.zero);
        Shader.SetGlobalVector(GlobalShaderData.ID_HideCubeBoundsSize, Vector4.zero);
        BoardSessionManager.HasInstance = BoardSessionManager.InBoard = BoardSessionManager.HasBoardAndIsInNominalState = true;
        BoardSessionManager.BoardPresentation = new BoardPresentation();
        // BoardInfo.IsValid is false only for Guid.Empty, so board
        // 00000000-0000-0000-0000-000000000000 loads a board that reports itself invalid.
        BoardSessionManager.CurrentBoardInfo = new BoardInfo(id);
        CameraController.HasInstance = true;
        CameraController.Camera = Camera;
        CameraController.CameraPlaneHeight = 0f;
        PhotonConnectionManager.HasInstance = true;
        LocalClient.HasInstance = true;
        // This comes last, so the local client's mode also reaches ClientsModes when a room was
        // joined before the board.
        SetGm(gm);
    }

    private void LeaveBoard()
    {
        // LocalClient, PhotonConnectionManager, the room maps and BoardSessionManager.HasInstance
        // stay as they were. Only the board's own state is cleared.
        Engine.LoadScene("Menu");
        Camera = null;
        Sun = null;
        RenderSettings.sun = null;
        PhysicsEngine.Default = null;
        BoardSessionManager.InBoard = BoardSessionManager.HasBoardAndIsInNominalState = false;
        BoardSessionManager.BoardPresentation = null;
        BoardSessionManager.CurrentBoardInfo = default;
        CameraController.HasInstance = false;
        CameraController.Camera = null;
    }

    /// <summary>Floor tiles (layer Tile, top at y 0) and a hut of four posts under a Props roof.</summary>
    private static CollisionWorld BoardWorld()
    {
        // The tiles step by 8 from −64 to 56 on both axes. That makes 16 × 16 = 256 tiles, each
        // 0.5 thick with its top at y 0, covering −64 to 64.
        var world = new CollisionWorld();
        // Layer bits are handed out in order of first use, so the bit numbers of Tile and Props
        // depend on which names were asked for earlier.
        var tile = BouncePhysicsLayers.GetQueryFilterByLayerNames("Tile");
        var props = BouncePhysicsLayers.GetQueryFilterByLayerNames("Props");
        for (var x = -64; x < 64; x += 8)
            for (var z = -64; z < 64; z += 8)
                world.AddBox(Box(x, -0.5f, z, x + 8, 0f, z + 8), tile);
        // Each post is 0.2 square and rises from 0 to 3. The posts sit in the roof's corners, for
        // example from 8.3 to 8.5, directly under the roof, which spans y 3.0 to 3.2.
        foreach (var (x, z) in new[] { (3.5f, 3.5f), (8.3f, 3.5f), (3.5f, 8.3f), (8.3f, 8.3f) })
            world.AddBox(Box(x, 0f, z, x + 0.2f, 3f, z + 0.2f), props);
        world.AddBox(Box(HutRoof.min.x, HutRoof.min.y, HutRoof.min.z, HutRoof.max.x, HutRoof.max.y, HutRoof.max.z), props);
        return world;
    }

    private static Aabb Box(float x0, float y0, float z0, float x1, float y1, float z1) =>
        new() { Min = new float3(x0, y0, z0), Max = new float3(x1, y1, z1) };

    /// <summary>The game's music: three rain ambients, another ambient and a non-ambient track.</summary>
    private static NativeHashMap<InternedContentAddress, BlobView<MusicDataV0>> MusicRegistry()
    {
        // All tracks share this pack. Asset number i + 1 matches interned id i + 1, so a fetch by
        // packed address finds the same track.
        var pack = new Guid("6f0b3c52-0c2a-4a5e-9d3e-2b1f6a7c8d90");
        var tracks = new (string Name, MusicDataV0.MusicKind Kind)[]
        {
            ("Rain, light", MusicDataV0.MusicKind.Ambient), ("Rain", MusicDataV0.MusicKind.Ambient), ("Rain, heavy", MusicDataV0.MusicKind.Ambient),
            ("Forest", MusicDataV0.MusicKind.Ambient), ("Tavern", MusicDataV0.MusicKind.Music),
        };
        var registry = new NativeHashMap<InternedContentAddress, BlobView<MusicDataV0>>(tracks.Length, Allocator.Persistent);
        for (var i = 0; i < tracks.Length; i++)
        {
            // For example, i = 0 registers Rain, light under interned id 1 with asset 1 in the
            // pack.
            registry.Add(new InternedContentAddress(i + 1), new BlobView<MusicDataV0>(new MusicDataV0
            {
                Kind = tracks[i].Kind,
                Name = new BlobString(tracks[i].Name),
                Address = new ContentAddress.Packed(pack, (ulong)(i + 1)),
            }));
        }
        return registry;
    }

    private void SetGm(bool gm)
    {
        LocalClient.IsInGmMode = gm;
        // Other actors' modes are not touched. The local actor's entry is written only while in a
        // room.
        if (_localActor > 0) BoardSessionManager.ClientsModes[ClientOf(_localActor)] = gm ? ClientMode.GM : ClientMode.Player;
    }

    private string JoinRoom(string[] args)
    {
        // For example, room 2 1:gm 3 makes the local actor 2, with actor 1 as a GM and actor 3 as
        // a player.
        _localActor = int.Parse(args[0], CultureInfo.InvariantCulture);
        _otherActors.Clear();
        foreach (var arg in args.Skip(1))
        {
            var parts = arg.Split(':');
            // An actor listed twice keeps its last mode, because this assigns by key.
            _otherActors[int.Parse(parts[0], CultureInfo.InvariantCulture)] = parts.Length > 1 && parts[1] == "gm";
        }
        BoardSessionManager.PhotonIdToClientGuid.Clear();
        BoardSessionManager.ClientsModes.Clear();
        BoardSessionManager.ClientsPlayerGuids.Clear();
        // The local actor is added last, with its current GM mode. If its number is also listed as
        // another actor, this later entry overwrites that actor's maps.
        foreach (var (actor, gm) in _otherActors.Append(new KeyValuePair<int, bool>(_localActor, LocalClient.IsInGmMode)))
        {
            BoardSessionManager.PhotonIdToClientGuid[actor] = ClientOf(actor);
            BoardSessionManager.ClientsModes[ClientOf(actor)] = gm ? ClientMode.GM : ClientMode.Player;
            // The player GUID differs from the client GUID only in its second field (1 instead of
            // 0). Each actor is therefore its own player, and a player-GM check looks at just that
            // one client.
            BoardSessionManager.ClientsPlayerGuids[ClientOf(actor)] = new Guid(actor, 1, 0, new byte[8]);
        }
        // The session maps are filled before the room is joined, so they are complete by the time
        // the room exists.
        PhotonNetwork.JoinRoom(_localActor, _otherActors.Keys.ToArray());
        return $"in a room as actor {_localActor} with " + (_otherActors.Count == 0 ? "nobody else" :
            string.Join(", ", _otherActors.Select(a => $"{a.Key} ({(a.Value ? "GM" : "player")})")));
    }

    private string LeaveRoom()
    {
        PhotonNetwork.LeaveRoom();
        _localActor = 0;
        _otherActors.Clear();
        BoardSessionManager.PhotonIdToClientGuid.Clear();
        BoardSessionManager.ClientsModes.Clear();
        BoardSessionManager.ClientsPlayerGuids.Clear();
        return "left the room";
    }

    /// <summary>
    /// For example, actor 5 gives 00000005-0000-0000-0000-000000000000.
    /// </summary>
    private static Guid ClientOf(int actor) => new(actor, 0, 0, new byte[8]);

    private static string SetHideVolume(string[] args)
    {
        // Off restores the zero-size volume that a new board starts with.
        if (args[0] == "off")
        {
            Shader.SetGlobalVector(GlobalShaderData.ID_HideCubeBoundsCenter, Vector4.zero);
            Shader.SetGlobalVector(GlobalShaderData.ID_HideCubeBoundsSize, Vector4.zero);
            return "hide volume cleared";
        }
        // The six numbers are the min x y z, then the max x y z. For example, cut 3 0 3 9 4 9 sets
        // centre (6, 2, 6) and size (6, 4, 6), with w 0 from the Vector3 to Vector4 conversion.
        var v = args.Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray();
        var min = new Vector3(v[0], v[1], v[2]);
        var max = new Vector3(v[3], v[4], v[5]);
        Shader.SetGlobalVector(GlobalShaderData.ID_HideCubeBoundsCenter, (min + max) * 0.5f);
        Shader.SetGlobalVector(GlobalShaderData.ID_HideCubeBoundsSize, max - min);
        return "hide volume set";
    }

    /// <summary>What a user would see: the drawn window, then one line each for the effects, then what was sent.</summary>
    private string Show()
    {
        var lines = new List<string>();
        lines.Add(Engine.DrawnWindow.Count == 0 ? "window: closed" : "window:");
        lines.AddRange(Engine.DrawnWindow.Select(l => "  " + l));
        lines.Add(Precipitation("rain", "Rain", "RainSplashes"));
        lines.Add(Precipitation("snow", "Snow", null));
        lines.Add(Sun is null ? "lighting: no board" :
            $"lighting: ambient {F(RenderSettings.ambientIntensity)}, sun {F(Sun.intensity)}, shadows {F(Sun.shadowStrength)}");
        // Only AudioSources on the manager count, so the board's atmosphere source is not listed.
        // After quit the destroyed manager reads false and no sources are shown.
        var sources = Manager ? Manager.GetComponents<AudioSource>() : Array.Empty<AudioSource>();
        if (sources.Length == 0) lines.Add("audio: no rain source");
        lines.AddRange(sources.Select(s => $"audio: {(s.clip ? s.clip!.name : "no clip")}, volume {F(s.volume)}, {(s.isPlaying ? "playing" : "stopped")}"));
        lines.Add(Surface());
        lines.Add(LensDrops());
        foreach (var sent in PhotonNetwork.Sent)
        {
            // A null or empty target list means the event went to all.
            var target = sent.TargetActors is { Length: > 0 } ? string.Join(",", sent.TargetActors) : "all";
            lines.Add($"sent to {target}: {Convert.ToHexString((byte[])sent.Content).ToLowerInvariant()}");
        }
        // Clearing the sent list makes each show list only the events sent since the previous
        // show.
        PhotonNetwork.Sent.Clear();
        return string.Join("\n", lines);
    }

    public static ParticleSystem? FindParticles(string kind) =>
        Object.FindObjectsOfType<ParticleSystem>(true).FirstOrDefault(p => p.name == WeatherPlugin.PluginName + "." + kind);

    private static string Precipitation(string label, string kind, string? splashKind)
    {
        var particles = FindParticles(kind);
        // A system counts as active only when it exists, its object is active and it is playing.
        if (particles is null || !particles.gameObject.activeSelf || !particles.isPlaying) return $"{label}: off";
        var text = $"{label}: active, rate {particles.emission.rateOverTime.constant:0}, particles {particles.particleCount}";
        var splashes = splashKind is null ? null : FindParticles(splashKind);
        // Splashes count as 0 while their object is inactive. Snow has no splash system, so its
        // line never shows splashes.
        return splashes is null ? text : text + $", splashes {(splashes.gameObject.activeSelf ? splashes.particleCount : 0)}";
    }

    /// <summary>The material of the wet-surface pass while it is attached to the board camera.</summary>
    public Material? SurfaceMaterial() =>
        Camera?.GetCommandBuffers(CameraEvent.BeforeForwardAlpha).SelectMany(b => b.Commands).Select(c => c.Material).FirstOrDefault(m => m is not null);

    public Mesh? DropsMesh() =>
        Camera?.GetCommandBuffers(CameraEvent.AfterImageEffects).SelectMany(b => b.Commands).Select(c => c.Mesh).FirstOrDefault(m => m is not null);

    private string Surface()
    {
        var material = SurfaceMaterial();
        if (material is null) return "surface: detached";
        var cover = material.GetTexture("_WeatherCover") as Texture2D;
        // Pixels whose x is −100000 or lower are not counted as floor columns.
        var floors = cover is null ? 0 : cover.GetPixelData<Vector2>(0).ToArray().Count(h => h.x > -1e5f);
        return $"surface: attached, wetness {F(material.GetVector("_WeatherParams").x)}, puddles {F(material.GetFloat("_WeatherPuddles"))}, floor columns {floors}";
    }

    private string LensDrops()
    {
        var mesh = DropsMesh();
        // Six indices make one drop. For example, 36 indices report 6 visible drops.
        return mesh is null ? "lens drops: detached" : $"lens drops: attached, visible {mesh.GetSubMesh(0).indexCount / 6}";
    }

    /// <summary>
    /// Two decimals in the invariant culture, so 0.8 shows as 0.80 and 1.2 as 1.20.
    /// </summary>
    private static string F(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}
