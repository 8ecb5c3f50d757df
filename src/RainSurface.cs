/*
 * Draws rain onto the view through two camera command buffers that share one material loaded from
 * an embedded asset bundle. Update is called each frame with the active camera and the weather
 * values. It switches cameras when needed, adds or removes the wet-surface pass (before
 * transparent geometry) and the screen-droplet pass (after image effects), and advances the
 * droplet simulation. PrepareCamera, hooked to Camera.onPreRender, copies per-frame values into
 * the material before the tracked camera renders, so the recorded buffers stay unchanged between
 * frames. Stop detaches and clears state, and Dispose also frees every owned resource.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace TSDynamicWeatherEffects
{
    internal sealed class RainSurface : IDisposable
    {
        private static readonly int SurfaceCopy = Shader.PropertyToID("_TSWeatherOpaqueCopy");
        private static readonly int DropsCopy = Shader.PropertyToID("_TSWeatherDropsCopy");
        private static readonly int Region = Shader.PropertyToID("_WeatherRegion");
        private static readonly int Params = Shader.PropertyToID("_WeatherParams");
        private static readonly int DepthStep = Shader.PropertyToID("_WeatherDepthStep");
        private static readonly int Puddles = Shader.PropertyToID("_WeatherPuddles");
        private static readonly int Projection = Shader.PropertyToID("_WeatherInvProjection");
        private static readonly int CameraToWorld = Shader.PropertyToID("_WeatherCameraToWorld");
        private static readonly int DropAspect = Shader.PropertyToID("_WeatherDropInvAspect");

        private const CameraEvent SurfaceEvent = CameraEvent.BeforeForwardAlpha;
        private const CameraEvent DropsEvent = CameraEvent.AfterImageEffects;

        private readonly Stream _bundleStream;
        private readonly AssetBundle _bundle;
        private readonly Material _material;
        private readonly Texture2D _noise;
        private readonly CommandBuffer _surfaces = new() { name = "TaleSpire wet opaque surfaces" };
        private readonly CommandBuffer _droplets = new() { name = "TaleSpire screen droplets" };
        private readonly PuddleCoverage _coverage = new();
        private readonly ScreenDroplets _screenDrops = new();

        /// <summary>
        /// Null until the first Update and after Stop; while it is null, the next Update snaps
        /// _openSky instead of fading it.
        /// </summary>
        private Camera _camera;
        private bool _surfaceHdr;
        private bool _surfaceAttached;
        private bool _dropsAttached;
        private float _wetness;
        private float _ripples;
        private float _puddles;
        private float _openSky;
        /// <summary>
        /// Size and format the droplet buffer was last recorded for; zeroing them forces a
        /// re-record.
        /// </summary>
        private int _dropWidth, _dropHeight;
        private GraphicsFormat _dropFormat;

        public RainSurface()
        {
            try
            {
                _bundleStream = typeof(RainSurface).Assembly.GetManifestResourceStream("TSDynamicWeather.Shader");
                if (_bundleStream == null) throw new InvalidOperationException("Weather shader resource is missing.");
                _bundle = AssetBundle.LoadFromStream(_bundleStream);
                Shader shader = _bundle != null ? _bundle.LoadAsset<Shader>("Assets/WeatherSurface.shader") : null;
                if (shader == null || !shader.isSupported) throw new InvalidOperationException("Weather surface shader is unsupported.");
                _material = new Material(shader) { hideFlags = HideFlags.DontSave };
                _noise = MakeNoise();
                _material.SetTexture("_WeatherNoise", _noise);
                if (_coverage.Texture != null) _material.SetTexture("_WeatherCover", _coverage.Texture);
                Camera.onPreRender += PrepareCamera;
            }
            catch
            {
                // On any failure, whatever was already created is freed before rethrowing; Dispose
                // checks the fields that may still be null.
                Dispose();
                throw;
            }
        }

        private static Texture2D MakeNoise()
        {
            var pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // Continuous over the torus, not merely repeated Perlin.
                float u = (x + 0.5f) / 128f, v = (y + 0.5f) / 128f;
                // Two tileable octaves weighted 0.76 and 0.24 fill a 128×128 linear, mipmapped
                // grey texture.
                float noise = 0.76f * TileNoise(u, v, 9f) + 0.24f * TileNoise(u, v, 25f);
                byte value = (byte)(Mathf.Clamp01(noise) * 255f);
                pixels[y * 128 + x] = new Color32(value, value, value, 255);
            }
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, true, true)
            {
                name = "Rain puddle Perlin noise",
                hideFlags = HideFlags.DontSave,
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
            };
            texture.SetPixels32(pixels);
            // Generates the mipmaps and drops the CPU copy, so the pixels cannot be read back
            // afterwards.
            texture.Apply(true, true);
            return texture;
        }

        private static float TileNoise(float u, float v, float span)
        {
            float x = 18.7f + u * span, y = 42.4f + v * span;
            // Blends four samples offset by one span in x and y, weighted by the smoothed u and v.
            // At u = 0 the weight selects Perlin at x = 18.7, and at u = 1 it selects Perlin at x
            // - span, which is 18.7 again, so opposite edges match.
            float fx = Mathf.SmoothStep(0f, 1f, u), fy = Mathf.SmoothStep(0f, 1f, v);
            return Mathf.Lerp(
                Mathf.Lerp(Mathf.PerlinNoise(x, y), Mathf.PerlinNoise(x - span, y), fx),
                Mathf.Lerp(Mathf.PerlinNoise(x, y - span), Mathf.PerlinNoise(x - span, y - span), fx), fy);
        }

        public void Update(Camera camera, Vector3 focus, Func<float, float, Vector2> sampleSurface,
            float rainStrength, float puddles, bool sheltered, bool drawWetSurfaces,
            bool drawRipples, bool drawDrops)
        {
            _wetness = rainStrength;
            _ripples = drawRipples ? rainStrength : 0f;
            _puddles = puddles;
            // The first Update without a camera starts at the current shelter state. Later changes
            // fade at 0.9 per second, about 1.1 s from sheltered to open.
            if (_camera == null) _openSky = sheltered ? 0f : 1f;
            _openSky = Mathf.MoveTowards(_openSky, sheltered ? 0f : 1f, Time.unscaledDeltaTime * 0.9f);
            // A new camera or HDR setting needs the surface pass recorded with a matching copy
            // format, and zeroing the drop size makes the droplet pass record again too.
            if (_camera != camera || _surfaceHdr != camera.allowHDR)
            {
                Detach();
                _camera = camera;
                _surfaceHdr = camera.allowHDR;
                RecordSurfacePass();
                _dropWidth = _dropHeight = 0;
            }

            // Wet surfaces are drawn only when the camera already produces depth, through deferred
            // shading or its depth texture mode, and when there is rain or puddles to show.
            bool cameraUsesPrimaryDepth = camera.actualRenderingPath == RenderingPath.DeferredShading
                || (camera.depthTextureMode & DepthTextureMode.Depth) != 0;
            bool wet = drawWetSurfaces && cameraUsesPrimaryDepth && _coverage.Texture != null
                && (rainStrength > 0f || puddles > 0f);
            if (wet) _coverage.Update(focus, sampleSurface);
            SetPass(SurfaceEvent, _surfaces, wet, ref _surfaceAttached);

            // Sheltered or disabled drops spawn nothing, but the simulation still runs so existing
            // drops fade out; the aspect floor of 0.01 avoids a division by zero.
            float spawnRain = drawDrops && !sheltered ? rainStrength * _openSky : 0f;
            bool drops = _screenDrops.Update(Time.unscaledDeltaTime, spawnRain, Mathf.Max(0.01f, camera.aspect));
            if (drops) PrepareDropsPass(camera);
            SetPass(DropsEvent, _droplets, drops, ref _dropsAttached);
        }

        // Record once per camera/HDR change; per-frame state is on the material.
        private void RecordSurfacePass()
        {
            _surfaces.Clear();
            // A width and height of -1 size the copy to the camera's pixels. The image is copied
            // out first so that material pass 0 can read it while writing back to the camera
            // target.
            _surfaces.GetTemporaryRT(SurfaceCopy, -1, -1, 0, FilterMode.Bilinear,
                _surfaceHdr ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default);
            _surfaces.Blit(BuiltinRenderTextureType.CameraTarget, SurfaceCopy);
            _surfaces.Blit(SurfaceCopy, BuiltinRenderTextureType.CameraTarget, _material, 0);
            _surfaces.ReleaseTemporaryRT(SurfaceCopy);
        }

        private void PrepareDropsPass(Camera camera)
        {
            int width = Mathf.Max(1, camera.scaledPixelWidth);
            int height = Mathf.Max(1, camera.scaledPixelHeight);
            var target = camera.targetTexture;
            var format = target != null ? target.graphicsFormat : SystemInfo.GetGraphicsFormat(DefaultFormat.LDR);
            // Recorded again only when the camera's pixel size or target format changes; the mesh
            // it draws is the same object, refilled each frame.
            if (_dropWidth == width && _dropHeight == height && _dropFormat == format) return;
            _dropWidth = width;
            _dropHeight = height;
            _dropFormat = format;
            _droplets.Clear();
            _droplets.GetTemporaryRT(DropsCopy, width, height, 0, FilterMode.Bilinear, format);
            _droplets.Blit(BuiltinRenderTextureType.CameraTarget, DropsCopy);
            _droplets.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            // Draws submesh 0 with shader pass 1, using the identity matrix because ScreenDroplets
            // writes positions in -1..1 screen coordinates.
            _droplets.DrawMesh(_screenDrops.Mesh, Matrix4x4.identity, _material, 0, 1);
            _droplets.ReleaseTemporaryRT(DropsCopy);
        }

        private void SetPass(CameraEvent stage, CommandBuffer buffer, bool active, ref bool attached)
        {
            // Does nothing when the state already matches. With no camera, the flag is still
            // updated, so Detach always leaves both flags false.
            if (active == attached) return;
            if (_camera != null)
            {
                if (active) _camera.AddCommandBuffer(stage, buffer);
                else _camera.RemoveCommandBuffer(stage, buffer);
            }
            attached = active;
        }

        private void PrepareCamera(Camera camera)
        {
            // Runs for every rendered camera, but only the tracked one gets values.
            if (camera != _camera) return;
            if (_surfaceAttached)
            {
                Matrix4x4 projection = GL.GetGPUProjectionMatrix(camera.projectionMatrix, false);
                _material.SetMatrix(Projection, projection.inverse);
                _material.SetMatrix(CameraToWorld, camera.cameraToWorldMatrix);
                _material.SetVector(Region, _coverage.Texture != null ? _coverage.Region : Vector4.zero);
                _material.SetVector(Params, new Vector4(_wetness, _ripples, Time.unscaledTime, 0f));
                // The depth step is 2.5 pixels in screen UV; a 1920-pixel-wide camera gives 2.5 /
                // 1920 ≈ 0.0013.
                float depthStepX = 2.5f / Mathf.Max(1, camera.scaledPixelWidth);
                float depthStepY = 2.5f / Mathf.Max(1, camera.scaledPixelHeight);
                _material.SetVector(DepthStep, new Vector4(depthStepX, depthStepY, 0f, 0f));
                _material.SetFloat(Puddles, _puddles);
            }
            if (_dropsAttached) _material.SetFloat(DropAspect, 1f / Mathf.Max(0.01f, camera.aspect));
        }

        private void Detach()
        {
            // The buffers are removed from the still-set _camera, which is cleared only
            // afterwards.
            SetPass(SurfaceEvent, _surfaces, false, ref _surfaceAttached);
            SetPass(DropsEvent, _droplets, false, ref _dropsAttached);
            _camera = null;
        }

        public void Stop()
        {
            Detach();
            _coverage.Clear();
            _screenDrops.ClearImmediate();
            // _openSky is zeroed here, but because _camera is null, the next Update resets it
            // straight to the shelter state.
            _wetness = _ripples = _puddles = _openSky = 0f;
        }

        public void Dispose()
        {
            Camera.onPreRender -= PrepareCamera;
            Detach();
            _surfaces.Release();
            _droplets.Release();
            _screenDrops.Dispose();
            _coverage.Dispose();
            if (_material != null) UnityEngine.Object.Destroy(_material);
            if (_noise != null) UnityEngine.Object.Destroy(_noise);
            // Unload(true) also unloads the shader loaded from the bundle; it comes after the
            // material built on that shader is destroyed.
            if (_bundle != null) _bundle.Unload(true);
            _bundleStream?.Dispose();
        }
    }
}
