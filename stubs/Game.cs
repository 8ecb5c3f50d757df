// Stand-ins for the host game's own classes that the plug-in calls: the app state, the board
// session, the camera controller, the local client and campaign, the atmosphere, the content
// registry and fetcher, and the physics engine. Plain state that the host (the example) sets when a
// board is loaded; the derived answers (GM lookup, clip fetches, raycasts) are computed from it.
using System;
using System.Collections.Generic;
using System.Linq;
using Bounce.Singletons;
using Bounce.TaleSpire.AssetManagement;
using TaleSpire.ContentManagement;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;

public static class AppStateManager
{
    public static bool UsingCodeInjection { get; set; }
}

public enum ClientMode { Player, GM }

public sealed class BoardPresentation { }

public readonly struct BoardId
{
    public BoardId(Guid value) { Value = value; }
    public Guid Value { get; }
}

public readonly struct BoardInfo
{
    public BoardInfo(Guid id) { Id = new BoardId(id); }
    public BoardId Id { get; }
    public bool IsValid => Id.Value != Guid.Empty;
}

public static class BoardSessionManager
{
    public static bool HasInstance { get; set; }
    public static bool InBoard { get; set; }
    public static bool HasBoardAndIsInNominalState { get; set; }
    public static BoardPresentation BoardPresentation { get; set; }
    public static BoardInfo CurrentBoardInfo { get; set; }
    public static Dictionary<int, Guid> PhotonIdToClientGuid { get; } = new Dictionary<int, Guid>();
    public static Dictionary<Guid, ClientMode> ClientsModes { get; } = new Dictionary<Guid, ClientMode>();
    public static Dictionary<Guid, Guid> ClientsPlayerGuids { get; } = new Dictionary<Guid, Guid>();
}

public static class CampaignSessionManager
{
    public static bool AreAnyOfPlayersClientsInGmMode(Guid player) =>
        BoardSessionManager.ClientsPlayerGuids.Any(pair => pair.Value == player &&
            BoardSessionManager.ClientsModes.TryGetValue(pair.Key, out var mode) && mode == ClientMode.GM);
}

public static class LocalClient
{
    public static bool HasInstance { get; set; }
    public static bool IsInGmMode { get; set; }
}

public struct CutVolume
{
    public bool Active;
}

public static class CameraController
{
    public static bool HasInstance { get; set; }
    public static Camera Camera { get; set; }
    public static float CameraPlaneHeight { get; set; }
    /// <summary>The rim-notch cutter's volume, while there is one.</summary>
    public static (CutVolume Volume, Bounds Bounds)? Cut { get; set; }

    public static Camera GetCamera() => Camera;

    public static bool TryGetCutVolume(out CutVolume volume, out Bounds bounds)
    {
        volume = Cut?.Volume ?? default;
        bounds = Cut?.Bounds ?? default;
        return Cut.HasValue;
    }
}

public static class GlobalShaderData
{
    public static readonly int ID_HideCubeBoundsCenter = Shader.PropertyToID("_HideCubeBoundsCenter");
    public static readonly int ID_HideCubeBoundsSize = Shader.PropertyToID("_HideCubeBoundsSize");
}

public static class PhotonConnectionManager
{
    public static bool HasInstance { get; set; }
}

/// <summary>Applies the board's atmosphere; its sun is the Light on the same object.</summary>
public sealed class AtmosphereApplier : MonoBehaviour
{
    private Light _sunLight;

    private void Awake() => _sunLight = GetComponent<Light>();
}

internal static class GameStandIns
{
    internal static void Reset()
    {
        AppStateManager.UsingCodeInjection = false;
        BoardSessionManager.HasInstance = BoardSessionManager.InBoard = BoardSessionManager.HasBoardAndIsInNominalState = false;
        BoardSessionManager.BoardPresentation = null;
        BoardSessionManager.CurrentBoardInfo = default;
        BoardSessionManager.PhotonIdToClientGuid.Clear();
        BoardSessionManager.ClientsModes.Clear();
        BoardSessionManager.ClientsPlayerGuids.Clear();
        LocalClient.HasInstance = LocalClient.IsInGmMode = false;
        CameraController.HasInstance = false;
        CameraController.Camera = null;
        CameraController.CameraPlaneHeight = 0f;
        CameraController.Cut = null;
        PhotonConnectionManager.HasInstance = false;
        InternalPackManager.Music = default;
        ContentManager.Reset();
        Bouncyrock.Physics.PhysicsEngine.Default = null;
        PhotonNetwork.Reset();
    }
}

namespace Bounce.Singletons
{
    public abstract class SimpleSingletonBehaviour<T> : MonoBehaviour where T : SimpleSingletonBehaviour<T>
    {
        public static T Instance { get; private set; }
        public static bool HasInstance => Instance != null;

        protected virtual void Awake() => Instance = (T)this;

        protected virtual void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}

namespace TaleSpire.Atmosphere
{
    public sealed class AtmosphereReferenceData
    {
        public InternedContentAddress AmbientMusic { get; set; }
        public float AmbientVolume { get; set; }
    }

    public sealed class AtmosphereManager : SimpleSingletonBehaviour<AtmosphereManager>
    {
        public AtmosphereReferenceData ReferenceData { get; set; }

        public static AtmosphereReferenceData GetCurrentReferenceData() => HasInstance ? Instance.ReferenceData : null;
    }
}

namespace Bounce.TaleSpire.AssetManagement
{
    public readonly struct BlobString
    {
        private readonly string _value;
        public BlobString(string value) { _value = value; }
        public string GetString() => _value ?? "";
    }

    public struct MusicDataV0
    {
        public enum MusicKind { Music, Ambient }

        public MusicKind Kind;
        public BlobString Name;
        public ContentAddress.Packed Address;
    }

    /// <summary>A read-only view of one registry entry.</summary>
    public readonly struct BlobView<T> where T : struct
    {
        private readonly T[] _value;
        public BlobView(T value) { _value = new[] { value }; }
        public ref T Value => ref _value[0];
    }
}

namespace TaleSpire.ContentManagement
{
    public readonly struct InternedContentAddress : IEquatable<InternedContentAddress>
    {
        public InternedContentAddress(int id) { Id = id; }
        public int Id { get; }
        public bool Equals(InternedContentAddress other) => Id == other.Id;
        public override bool Equals(object obj) => obj is InternedContentAddress other && Equals(other);
        public override int GetHashCode() => Id;
    }

    public static class ContentAddress
    {
        public readonly struct Packed : IEquatable<Packed>
        {
            public Packed(Guid pack, ulong asset) { Pack = pack; Asset = asset; }
            public Guid Pack { get; }
            public ulong Asset { get; }
            public bool Equals(Packed other) => Pack == other.Pack && Asset == other.Asset;
            public override bool Equals(object obj) => obj is Packed other && Equals(other);
            public override int GetHashCode() => HashCode.Combine(Pack, Asset);
        }
    }

    public enum FetchState { None, Pending, Success, Failed }

    public sealed class AssetDb : SimpleSingletonBehaviour<AssetDb> { }

    public static class InternalPackManager
    {
        public static NativeHashMap<InternedContentAddress, BlobView<MusicDataV0>> Music { get; set; }
    }

    /// <summary>Fetches a clip by address: one the music registry holds arrives as a clip of that track; any other fails.</summary>
    public static class ContentManager
    {
        private static readonly Dictionary<int, AudioClip> Fetches = new Dictionary<int, AudioClip>();
        private static int _lastKey;

        public readonly struct FetchKey
        {
            internal FetchKey(int id) { Id = id; }
            internal int Id { get; }
            public bool IsCreated => Id != 0;
        }

        public static FetchKey FetchAudioClip(ref ContentAddress.Packed address, bool isRetry)
        {
            var wanted = address;
            var registry = InternalPackManager.Music;
            string track = null;
            if (registry.IsCreated)
            {
                using var entries = registry.GetKeyValueArrays(Allocator.Temp);
                for (var i = 0; i < entries.Values.Length && track is null; i++)
                    if (entries.Values[i].Value.Address.Equals(wanted)) track = entries.Values[i].Value.Name.GetString();
            }
            Fetches[++_lastKey] = track is null ? null : new AudioClip { name = track };
            return new FetchKey(_lastKey);
        }

        public static FetchState TryGetAudioClip(FetchKey key, out bool cached, out float progress, out AudioClip clip, out string error)
        {
            cached = false;
            progress = 1f;
            error = null;
            if (!key.IsCreated || !Fetches.TryGetValue(key.Id, out clip))
            {
                clip = null;
                return FetchState.None;
            }
            if (clip is null)
            {
                error = "No such audio clip.";
                return FetchState.Failed;
            }
            Fetches.Remove(key.Id);
            return FetchState.Success;
        }

        public static void AbandonFetch(ref FetchKey key)
        {
            Fetches.Remove(key.Id);
            key = default;
        }

        internal static void Reset() => Fetches.Clear();
    }
}

namespace Bouncyrock.Physics
{
    /// <summary>Named collision layers; each name gets the next bit on first use.</summary>
    public static class BouncePhysicsLayers
    {
        private static readonly List<string> Names = new List<string>();

        public static CollisionFilter GetQueryFilterByLayerNames(params string[] layerNames)
        {
            uint bits = 0;
            lock (Names)
            {
                foreach (var name in layerNames)
                {
                    if (!Names.Contains(name)) Names.Add(name);
                    bits |= 1u << Names.IndexOf(name);
                }
            }
            return new CollisionFilter { BelongsTo = bits, CollidesWith = bits };
        }
    }

    public sealed class PhysicsEngine
    {
        public PhysicsEngine(PhysicsWorld world) { PhysicsWorld = world; }

        /// <summary>The loaded board's engine; none while no board is loaded.</summary>
        public static PhysicsEngine Default { get; set; }
        public PhysicsWorld PhysicsWorld { get; }

        public static bool TryGetDefaultEngine(ref PhysicsEngine engine)
        {
            engine = Default;
            return engine is not null;
        }

        /// <summary>The nearest box face that the ray enters within the distance, on a layer of the filter.</summary>
        public bool Raycast(float3 origin, float3 direction, out RaycastHit hit, float distance, CollisionFilter filter)
        {
            hit = default;
            var best = float.PositiveInfinity;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            foreach (var (box, bodyFilter) in PhysicsWorld.CollisionWorld.Bodies)
            {
                if ((bodyFilter.BelongsTo & filter.CollidesWith) == 0) continue;
                float[] min = { box.Min.x, box.Min.y, box.Min.z }, max = { box.Max.x, box.Max.y, box.Max.z };
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                var axis = -1;
                for (var i = 0; i < 3; i++)
                {
                    if (Math.Abs(d[i]) < 1e-9f)
                    {
                        if (o[i] < min[i] || o[i] > max[i]) { exit = float.NegativeInfinity; break; }
                        continue;
                    }
                    float t0 = (min[i] - o[i]) / d[i], t1 = (max[i] - o[i]) / d[i];
                    if (t0 > t1) (t0, t1) = (t1, t0);
                    if (t0 > enter) { enter = t0; axis = i; }
                    exit = Math.Min(exit, t1);
                }
                if (axis < 0 || enter > exit || enter < 0f || enter > distance || enter >= best) continue;
                best = enter;
                var normal = new float[3];
                normal[axis] = d[axis] > 0f ? -1f : 1f;
                hit = new RaycastHit
                {
                    point = new Vector3(o[0] + d[0] * enter, o[1] + d[1] * enter, o[2] + d[2] * enter),
                    normal = new Vector3(normal[0], normal[1], normal[2]),
                };
            }
            return best < float.PositiveInfinity;
        }
    }
}
