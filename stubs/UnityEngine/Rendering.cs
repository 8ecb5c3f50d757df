// Stand-in for UnityEngine's rendering objects as plain data: textures, materials, shaders, meshes,
// asset bundles, fonts, cameras, lights, RenderSettings and GL, with UnityEngine.Rendering
// (CommandBuffer and friends) and UnityEngine.Experimental.Rendering. Nothing is drawn: buffers
// record their commands and textures keep their last pixel data for the host to read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D keeps one pixel array of whatever element type was last written. Material stores
    /// values by property id and falls back to its shader's declared defaults, and CommandBuffer
    /// turns each call into a text line, naming property ids through Shader.NameOf.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4, RGFloat = 19 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { Default = 7, DefaultHDR = 9 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class RenderTexture : Texture
    {
        public GraphicsFormat graphicsFormat { get; set; } = GraphicsFormat.R8G8B8A8_SRGB;
    }

    public sealed class Texture2D : Texture
    {
        private Array _pixels;

        /// <summary>
        /// Format, mip chain and linear flag are ignored, so the pixel layout follows the element
        /// type passed to the pixel calls, not textureFormat as in Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
        }

        public bool isReadable { get; private set; } = true;

        public void SetPixel(int x, int y, Color color)
        {
            var pixels = Writable<Color>();
            pixels[y * width + x] = color;
        }

        public void SetPixels32(Color32[] colors) => SetPixelData(colors, 0);

        public void SetPixelData<T>(T[] data, int mipLevel) where T : struct
        {
            EnsureReadable();
            _pixels = (T[])data.Clone();
        }

        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            EnsureReadable();
            // The array is a copy, so writes to it never reach the texture, while Unity's
            // GetPixelData gives a view of the texture's own memory.
            return new NativeArray<T>(_pixels is T[] pixels ? (T[])pixels.Clone() : new T[width * height], Allocator.None);
        }

        /// <summary>Nothing to upload; true for the second argument drops the CPU copy, as in Unity.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            EnsureReadable();
            if (makeNoLongerReadable) isReadable = false;
        }

        private T[] Writable<T>()
        {
            EnsureReadable();
            // Pixels of another element type are dropped here, so SetPixel after SetPixels32
            // starts from a blank Color array, while Unity keeps the earlier pixels.
            if (_pixels is not T[] pixels) _pixels = pixels = new T[width * height];
            return pixels;
        }

        private void EnsureReadable()
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, Vector4> Globals = new Dictionary<int, Vector4>();

        /// <summary>Built-in shaders the stand-in knows, with their properties and defaults.</summary>
        private static readonly Dictionary<string, Dictionary<string, object>> BuiltIn = new Dictionary<string, Dictionary<string, object>>
        {
            ["Legacy Shaders/Particles/Alpha Blended"] = new Dictionary<string, object> { ["_MainTex"] = null, ["_TintColor"] = new Color(0.5f, 0.5f, 0.5f, 0.5f) },
            ["Sprites/Default"] = new Dictionary<string, object> { ["_MainTex"] = null, ["_Color"] = Color.white },
            ["Particles/Standard Unlit"] = new Dictionary<string, object> { ["_MainTex"] = null, ["_Color"] = Color.white },
        };

        internal Shader(string name, IDictionary<string, object> properties)
        {
            this.name = name;
            Properties = properties;
        }

        internal IDictionary<string, object> Properties { get; }
        public bool isSupported => true;

        /// <summary>
        /// Each call builds a new Shader, so two finds of one name are not ==, while Unity returns
        /// the same shader object.
        /// </summary>
        public static Shader Find(string name) => BuiltIn.TryGetValue(name, out var properties) ? new Shader(name, properties) : null;

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (Ids) return Ids.FirstOrDefault(pair => pair.Value == id).Key;
        }

        public static Vector4 GetGlobalVector(int nameID) => Globals.TryGetValue(nameID, out var value) ? value : Vector4.zero;
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals[nameID] = value;
        internal static void ResetGlobals() => Globals.Clear();
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => shader.Properties.ContainsKey(name);
        public bool HasProperty(int nameID) => Shader.NameOf(nameID) is string name && HasProperty(name);

        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public void SetMatrix(int nameID, Matrix4x4 value) => _values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public Vector4 GetVector(string name) => Get<Vector4>(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));

        private T Get<T>(int nameID)
        {
            if (_values.TryGetValue(nameID, out var value) && value is T set) return set;
            return Shader.NameOf(nameID) is string name && shader.Properties.TryGetValue(name, out var fallback) && fallback is T declared ? declared : default;
        }
    }

    public sealed class Mesh : Object
    {
        private readonly Dictionary<int, SubMeshDescriptor> _subMeshes = new Dictionary<int, SubMeshDescriptor>();

        public Bounds bounds { get; set; }
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector4[] uv { get; private set; } = new Vector4[0];
        public int[] triangles { get; private set; } = new int[0];

        public void MarkDynamic() { }

        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) =>
            vertices = inVertices.Skip(start).Take(length).ToArray();

        /// <summary>
        /// The channel is ignored and every channel shares one uv array, while Unity keeps each
        /// channel separate.
        /// </summary>
        public void SetUVs(int channel, Vector4[] uvs, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) =>
            uv = uvs.Skip(start).Take(length).ToArray();

        /// <summary>
        /// Setting one submesh replaces the whole index list, its descriptor always starts at index
        /// 0, and bounds are not recalculated. Unity keeps each submesh's indices separate and
        /// recomputes bounds when calculateBounds is true.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            this.triangles = (int[])triangles.Clone();
            _subMeshes[submesh] = new SubMeshDescriptor(0, triangles.Length) { vertexCount = vertices.Length };
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) => _subMeshes[index] = desc;
        public SubMeshDescriptor GetSubMesh(int index) => _subMeshes.TryGetValue(index, out var desc) ? desc : default;
    }

    /// <summary>A bundle holding whatever shader is asked of it: the engine is not rebuilt, so nothing is parsed.</summary>
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> _loaded = new List<Object>();

        public static AssetBundle LoadFromStream(Stream stream) => stream is null ? null : new AssetBundle();

        public T LoadAsset<T>(string name) where T : Object
        {
            if (typeof(T) != typeof(Shader)) return null;
            var shader = new Shader(name, new Dictionary<string, object>());
            _loaded.Add(shader);
            return (T)(Object)shader;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) _loaded.ForEach(Destroy);
            Destroy(this);
        }
    }

    public sealed class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames.FirstOrDefault() ?? "" };
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreRender;

        private readonly Dictionary<CameraEvent, List<CommandBuffer>> _buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public RenderingPath actualRenderingPath { get; set; } = RenderingPath.Forward;
        public DepthTextureMode depthTextureMode { get; set; }
        public int scaledPixelWidth { get; set; } = Screen.width;
        public int scaledPixelHeight { get; set; } = Screen.height;
        public float aspect => scaledPixelWidth / (float)scaledPixelHeight;
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// The orthographic flag is ignored here and in ViewportPointToRay, so both stay
        /// perspective, while Unity switches to an orthographic projection.
        /// </summary>
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        /// <summary>Camera space looks down -z, as in Unity.</summary>
        public Matrix4x4 cameraToWorldMatrix => Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f));

        public Ray ViewportPointToRay(Vector3 pos)
        {
            var tan = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            var local = new Vector3((2f * pos.x - 1f) * tan * aspect, (2f * pos.y - 1f) * tan, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!_buffers.TryGetValue(evt, out var list)) _buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (_buffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => _buffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];
    }

    public static class GL
    {
        /// <summary>The stand-in's "GPU" takes the OpenGL convention, so the matrix passes unchanged.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float shadowStrength { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public static class RenderSettings
    {
        public static float ambientIntensity { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Light sun { get; set; }

        internal static void Reset()
        {
            ambientIntensity = 1f;
            ambientSkyColor = new Color(0.212f, 0.227f, 0.259f);
            sun = null;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeForwardAlpha = 10, AfterImageEffects = 18 }
    public enum BuiltinRenderTextureType { None = 0, CameraTarget = 2 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }

    public struct RenderTargetIdentifier
    {
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { BuiltinType = type; NameId = -1; }
        public RenderTargetIdentifier(int nameID) { BuiltinType = BuiltinRenderTextureType.None; NameId = nameID; }
        public BuiltinRenderTextureType BuiltinType { get; }
        public int NameId { get; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public override string ToString() => NameId >= 0 ? (Shader.NameOf(NameId) ?? NameId.ToString()) : BuiltinType.ToString();
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            bounds = default;
            vertexCount = 0;
        }

        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount { get; set; }
    }

    /// <summary>One recorded command: its name and what it draws with.</summary>
    public readonly struct RecordedCommand
    {
        public RecordedCommand(string text, Material material = null, Mesh mesh = null) { Text = text; Material = material; Mesh = mesh; }
        public string Text { get; }
        public Material Material { get; }
        public Mesh Mesh { get; }
    }

    public sealed class CommandBuffer
    {
        private readonly List<RecordedCommand> _commands = new List<RecordedCommand>();

        public string name { get; set; } = "";
        public IReadOnlyList<RecordedCommand> Commands => _commands;

        public void Clear() => _commands.Clear();
        public void Release() => _commands.Clear();

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) =>
            Add($"GetTemporaryRT {Shader.NameOf(nameID)} {width}x{height} {format}");

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, GraphicsFormat format) =>
            Add($"GetTemporaryRT {Shader.NameOf(nameID)} {width}x{height} {format}");

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Add($"Blit {source} -> {dest}");

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) =>
            _commands.Add(new RecordedCommand($"Blit {source} -> {dest} with {mat?.name} pass {pass}", mat));

        public void SetRenderTarget(RenderTargetIdentifier rt) => Add($"SetRenderTarget {rt}");

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) =>
            _commands.Add(new RecordedCommand($"DrawMesh {mesh?.name} submesh {submeshIndex} pass {shaderPass}", material, mesh));

        public void ReleaseTemporaryRT(int nameID) => Add($"ReleaseTemporaryRT {Shader.NameOf(nameID)}");

        private void Add(string text) => _commands.Add(new RecordedCommand(text));
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R16G16B16A16_SFloat = 48 }
    public enum DefaultFormat { LDR, HDR }
}
