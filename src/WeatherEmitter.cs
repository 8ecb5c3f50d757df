/*
 * Runs one precipitation effect, rain or snow, as a Unity particle system under a given parent
 * transform; rain also gets a second, non-looping system for ground splashes. The constructor
 * builds hidden hosts, generated textures and materials. Each Show call places a box volume in
 * front of a camera, updates rate, wind and size, and then, on a timer, calls CullParticles.
 * CullParticles drops particles that the BoardSlice hides or whose column the PrecipitationMask
 * reports as board, emits splashes from some of those, and zeroes alpha outside mask coverage.
 * Stop clears and hides everything so the next Show starts fresh, and Dispose destroys every
 * created object.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace TSDynamicWeatherEffects
{
    internal sealed class WeatherEmitter : IDisposable
    {
        /// <summary>
        /// Caps the splashes emitted by one CullParticles pass. The splash system itself holds at
        /// most 96 live rings.
        /// </summary>
        private const int MaxSplashesPerTick = 4;
        private readonly WeatherKind _kind;
        /// <summary>
        /// Emission rate of the Light tier for this kind. Show multiplies the tint alpha by rate
        /// divided by this value, so any rate at or above it gives full base alpha.
        /// </summary>
        private readonly float _lightRate;
        /// <summary>
        /// Colour that ConfigureEmitter gives new particles. CullParticles compares its alpha with
        /// each particle's start alpha to show or hide that particle.
        /// </summary>
        private readonly Color32 _particleColor;
        private readonly GameObject _host;
        private readonly ParticleSystem _particles;
        private readonly ParticleSystemRenderer _renderer;
        private readonly Material _material;
        private readonly Texture2D _texture;
        private readonly GameObject _splashHost;
        private readonly ParticleSystem _splashes;
        private readonly Material _splashMaterial;
        private readonly Texture2D _splashTexture;
        private readonly PrecipitationMask _mask;
        /// <summary>
        /// Has the same length as the emitter's maxParticles, which ConfigureEmitter sets from it,
        /// so GetParticles can read every live particle without allocating.
        /// </summary>
        private readonly ParticleSystem.Particle[] _particleBuffer;
        private readonly int _tintProperty;
        private readonly Color _baseTint;
        private readonly float _cullInterval;
        /// <summary>
        /// Rotating offset that picks which particles may splash. CullParticles adds 3 modulo 8 on
        /// each pass.
        /// </summary>
        private int _splashStride;
        /// <summary>
        /// Camera the volume is aligned to. It is null after Stop, so the next Show treats any
        /// camera as just activated.
        /// </summary>
        private Camera _camera;
        /// <summary>
        /// Last box scale pushed to the shape module, kept so tiny resizes can be skipped.
        /// </summary>
        private Vector3 _box;
        /// <summary>
        /// Starts outside the enum values. The constructor's ApplyWind(Breeze) replaces it, and
        /// after that Show reapplies wind only when the strength differs.
        /// </summary>
        private WindStrength _wind = (WindStrength)(-1);
        /// <summary>
        /// Last emission rate applied. Starting at -1 means the first positive rate always differs
        /// by more than the 0.25 threshold in Show.
        /// </summary>
        private float _rate = -1f;
        /// <summary>
        /// Unscaled time at which Show may cull next. A value of 0 forces a cull on the next Show.
        /// </summary>
        private float _nextCullTime;

        /// <summary>
        /// Creates a hidden particle host under <paramref name="parent"/> (and, for rain, a ground-splash host).
        /// Live particles are culled against <paramref name="mask"/>.
        /// </summary>
        public WeatherEmitter(Transform parent, WeatherKind kind, PrecipitationMask mask)
        {
            _kind = kind;
            _mask = mask;
            bool rain = kind == WeatherKind.Rain;
            // Culls run at most this often in unscaled time: about every 16.7 ms for rain and
            // about every 27.8 ms for snow.
            _cullInterval = rain ? 1f / 60f : 1f / 36f;
            _lightRate = WeatherPresets.Rate(kind, Intensity.Light);
            _particleColor = rain
                ? new Color(0.76f, 0.87f, 1f, 0.72f)
                : new Color(0.95f, 0.98f, 1f, 0.94f);

            // Deactivate and parent the host before any component exists, so the first activation never
            // renders from the world origin.
            int layer = ResolveDefaultLayer();
            _host = new GameObject("TSDynamicWeatherEffects." + kind) { layer = layer };
            _host.hideFlags = HideFlags.DontSave;
            _host.SetActive(false);
            _host.transform.SetParent(parent, false);

            // Any failure, including a missing shader, disposes what was built so far and
            // rethrows. Dispose null-checks each object because fields after the failure point are
            // still null.
            try
            {
                _particles = _host.AddComponent<ParticleSystem>();
                // Adding a ParticleSystem also adds its renderer, which GetComponent fetches here.
                _renderer = _host.GetComponent<ParticleSystemRenderer>();

                ParticleSystem.MainModule main = _particles.main;
                // Emission starts only when Show calls Play.
                main.playOnAwake = false;
                main.loop = true;
                // World-space particles keep what is already falling when the volume moves with the camera.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.scalingMode = ParticleSystemScalingMode.Shape;
                main.cullingMode = ParticleSystemCullingMode.Automatic;
                // Particles get no launch speed. All their motion comes from the
                // velocity-over-lifetime module that ApplyWind fills.
                main.startSpeed = 0f;

                // The box volume is sized every frame in Show.
                ParticleSystem.ShapeModule shape = _particles.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Box;

                ParticleSystem.VelocityOverLifetimeModule velocity = _particles.velocityOverLifetime;
                velocity.enabled = true;
                // Wind velocities use world axes, so the slant does not turn with the camera.
                velocity.space = ParticleSystemSimulationSpace.World;

                // Short fade in and out so particles never pop at the start or end of their life.
                ParticleSystem.ColorOverLifetimeModule color = _particles.colorOverLifetime;
                Gradient gradient = new Gradient();
                // Alpha rises from 0 to 1 over the first 8% of life, holds until 78%, and falls to
                // 0 at death.
                gradient.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(1f, 0.78f), new GradientAlphaKey(0f, 1f) });
                color.enabled = true;
                color.color = gradient;

                // The default material the renderer came with is offered as the fallback. A throw
                // here reaches the catch below.
                Shader shader = FindParticleShader(_renderer.sharedMaterial);
                _material = new Material(shader);
                _material.name = "Weather particles";
                _material.hideFlags = HideFlags.DontSave;
                // Uses _TintColor when the shader has it and _Color otherwise. If neither exists,
                // _baseTint is white and Show skips tinting because HasProperty stays false.
                _tintProperty = Shader.PropertyToID(_material.HasProperty("_TintColor") ? "_TintColor" : "_Color");
                _baseTint = _material.HasProperty(_tintProperty) ? _material.GetColor(_tintProperty) : Color.white;

                _texture = rain ? MakeRainStreakTexture() : MakeSnowflakeTexture();
                _material.mainTexture = _texture;

                ConfigureRenderer(_renderer, _material);
                // Holds up to 1200 rain drops or 960 flakes. ConfigureEmitter reads this length,
                // so it must run after this line.
                _particleBuffer = new ParticleSystem.Particle[rain ? 1200 : 960];

                ConfigureEmitter(rain);
                // Sets an initial wind so velocities are defined before the first Show.
                ApplyWind(WindStrength.Breeze);
                // Ground splashes lie flat on the surface (horizontal billboards).
                if (rain)
                {
                    layer = ResolveDefaultLayer();
                    _splashHost = new GameObject("TSDynamicWeatherEffects.RainSplashes") { layer = layer };
                    _splashHost.hideFlags = HideFlags.DontSave;
                    _splashHost.SetActive(false);
                    _splashHost.transform.SetParent(parent, false);
                    _splashes = _splashHost.AddComponent<ParticleSystem>();
                    ParticleSystemRenderer splashRenderer = _splashHost.GetComponent<ParticleSystemRenderer>();
                    _splashTexture = MakeSplashRingTexture();
                    // Splashes reuse the shader already found, so no second lookup is needed.
                    _splashMaterial = new Material(shader);
                    _splashMaterial.name = "Rain ground splashes";
                    _splashMaterial.hideFlags = HideFlags.DontSave;
                    _splashMaterial.mainTexture = _splashTexture;
                    ConfigureRenderer(splashRenderer, _splashMaterial);
                    splashRenderer.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
                    ConfigureSplashes();
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Uses the TransparentFX layer when the project defines it, otherwise layer 0. NameToLayer
        /// returns -1 for an unknown name.
        /// </summary>
        private static int ResolveDefaultLayer()
        {
            int layer = LayerMask.NameToLayer("TransparentFX");
            return layer < 0 ? 0 : layer;
        }

        /// <summary>
        /// Shared by the falling-particle system and the splash system.
        /// </summary>
        private static void ConfigureRenderer(ParticleSystemRenderer renderer, Material material)
        {
            renderer.sharedMaterial = material;
            // Particles are atmospheric VFX: no shadows, probes or motion vectors.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            renderer.sortMode = ParticleSystemSortMode.None;
            // Zero removes any minimum on-screen size, so far particles may shrink freely.
            renderer.minParticleSize = 0f;
        }

        /// <summary>
        /// Prefers a known built-in blend shader by name; otherwise accepts the renderer's default material
        /// shader when it is supported and has a texture slot.
        /// </summary>
        private static Shader FindParticleShader(Material fallback)
        {
            // Tried in order: the first shader that is found and supported wins.
            string[] names =
            {
                "Legacy Shaders/Particles/Alpha Blended",
                "Sprites/Default"
            };

            foreach (string name in names)
            {
                Shader shader = Shader.Find(name);
                if (shader != null && shader.isSupported)
                    return shader;
            }

            // The fallback must expose _MainTex because the caller assigns the generated texture
            // through mainTexture.
            if (fallback != null && fallback.shader.isSupported && fallback.HasProperty("_MainTex"))
                return fallback.shader;

            throw new InvalidOperationException("No supported transparent particle shader available.");
        }

        /// <summary>
        /// A generated white 16×64 vertical streak: a soft fade along its length and a smooth falloff across
        /// its width (1 at the centre, 0 at both edges). No external art.
        /// </summary>
        private static Texture2D MakeRainStreakTexture()
        {
            const int width = 16;
            const int height = 64;
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                // SetPixels32 fills from the bottom row, so along is 0 at the bottom and 1 at the
                // top.
                float along = (y + 0.5f) / height;
                // fadeIn ramps over the bottom 18% of rows, while wake stays 1 up to along 0.18
                // and decays to 0 at the top. The streak is therefore brightest near along 0.18.
                float fadeIn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(along / 0.18f));
                float wake = Mathf.Pow(Mathf.Clamp01((1f - along) / 0.82f), 1.35f);
                float lengthAlpha = fadeIn * wake;
                for (int x = 0; x < width; x++)
                {
                    // Maps column centres to the range -1 to 1. Column 8 gives 0.0625 and lateral
                    // about 0.996, while column 0 gives -0.9375 and lateral about 0.12, which
                    // squares to about 0.015.
                    float across = (x + 0.5f) * 2f / width - 1f;
                    float lateral = Mathf.Clamp01(1f - across * across);
                    // The 1.15 gain lets the brightest pixels reach 1 after clamping.
                    float alpha = Mathf.Clamp01(lateral * lateral * lengthAlpha * 1.15f);
                    pixels[y * width + x] = new Color32(255, 255, 255, (byte)(255f * alpha));
                }
            }
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true);
            texture.name = "Rain streak";
            texture.hideFlags = HideFlags.DontSave;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.SetPixels32(pixels);
            // Builds mipmaps and drops the CPU-side copy, since the pixels are never read back.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// A generated white 32×32 six-armed crystal (cos(6·angle) weighted radial mask, soft edge). No
        /// external art.
        /// </summary>
        private static Texture2D MakeSnowflakeTexture()
        {
            const int size = 32;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) * 2f / size - 1f;
                    float dy = (y + 0.5f) * 2f / size - 1f;
                    float radialSquared = dx * dx + dy * dy;
                    float angle = Mathf.Atan2(dy, dx);
                    // The edge radius swings between 0.76 and 1.0 with angle, giving six lobes. On
                    // an arm the edge is 1, so radialSquared 0.5 gives coverage 0.64. Between arms
                    // the edge is 0.76 and the same pixel gets about 0.17.
                    float armEdge = 0.88f + 0.12f * Mathf.Cos(6f * angle);
                    float coverage = Mathf.Clamp01((1f - radialSquared / (armEdge * armEdge)) * 1.28f);
                    float alpha = Mathf.SmoothStep(0f, 1f, coverage);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(255f * alpha));
                }
            }
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true);
            texture.name = "Snowflake crystal";
            texture.hideFlags = HideFlags.DontSave;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.SetPixels32(pixels);
            // Builds mipmaps and frees the CPU copy, as for the rain streak.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// A generated pale-blue 32×32 ring with a faint centre spot. No external art.
        /// </summary>
        private static Texture2D MakeSplashRingTexture()
        {
            const int size = 32;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) * 2f / size - 1f;
                    float dy = (y + 0.5f) * 2f / size - 1f;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    // Ring alpha rises between radius 0.32 and 0.72 and falls between 0.74 and 1,
                    // so it is full only from 0.72 to 0.74. The centre term adds up to 0.35 and
                    // fades out by radius 0.3.
                    float ring = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.32f, 0.72f, radius)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.74f, 1f, radius)));
                    float centre = (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.3f, radius))) * 0.35f;
                    float alpha = Mathf.Clamp01(ring + centre);
                    pixels[y * size + x] = new Color32(225, 238, 255, (byte)(255f * alpha));
                }
            }
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true);
            texture.name = "Rain splash ring";
            texture.hideFlags = HideFlags.DontSave;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.SetPixels32(pixels);
            texture.Apply(true, true);
            return texture;
        }

        private void ConfigureSplashes()
        {
            ParticleSystem.MainModule main = _splashes.main;
            main.playOnAwake = false;
            main.loop = false;
            // Rings live 0.14 to 0.23 s. At 4 rings per cull and at most 60 rain culls per second,
            // at most about 55 are alive at once.
            main.maxParticles = 96;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.cullingMode = ParticleSystemCullingMode.Automatic;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.14f, 0.23f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            main.startColor = new Color(0.82f, 0.9f, 1f, 0.52f);

            ParticleSystem.EmissionModule emission = _splashes.emission;
            emission.enabled = false; // splashes are emitted one by one from CullParticles

            // The ring grows as it fades.
            ParticleSystem.SizeOverLifetimeModule size = _splashes.sizeOverLifetime;
            size.enabled = true;
            // The size multiplier runs linearly from 0.38 to 1.35 of the start size over each
            // ring's life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.38f, 1f, 1.35f));

            ParticleSystem.ColorOverLifetimeModule color = _splashes.colorOverLifetime;
            Gradient gradient = new Gradient();
            // Alpha starts at 0.95, is 0.55 at 45% of life and reaches 0 at death.
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.55f, 0.45f), new GradientAlphaKey(0f, 1f) });
            color.enabled = true;
            color.color = gradient;
        }

        public void Stop()
        {
            // Nothing needs undoing when no camera is attached and the host is already hidden, so
            // repeated Stop calls return here.
            if (_camera == null && !_host.activeSelf)
                return;
            // Clears live particles as well, so a later Show starts from an empty volume.
            _particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            _host.SetActive(false);
            if (_splashHost != null)
            {
                _splashes.Clear(false);
                _splashHost.SetActive(false);
            }
            // A null camera makes the next Show take the activation path, which clears,
            // repositions and plays.
            _camera = null;
            _nextCullTime = 0f;
        }

        /// <summary>
        /// If the camera does not render the host's layer, falls back to the default layer when the camera
        /// renders that one.
        /// </summary>
        private void SyncCameraLayer(int cullingMask)
        {
            // Example: the host is on TransparentFX, but the camera mask lacks that bit and has
            // bit 0, so both hosts move to layer 0. If bit 0 is also missing, the layer stays and
            // Show then stops the emitter.
            if ((cullingMask & (1 << _host.layer)) != 0)
                return;
            int layer = (cullingMask & 1) != 0 ? 0 : -1;
            if (layer < 0)
                return;
            _host.layer = layer;
            if (_splashHost != null)
                _splashHost.layer = layer;
        }

        /// <summary>
        /// Places the emission volume in front of <paramref name="camera"/> toward the board at
        /// <paramref name="boardHeight"/> and culls live particles against <paramref name="slice"/> and the mask.
        /// </summary>
        public void Show(Camera camera, float boardHeight, float rate, WindStrength wind, bool spawnSplashes, in BoardSlice slice)
        {
            // A zero or negative rate, a missing camera or a disabled camera all hide the effect.
            if (rate <= 0f || camera == null || !camera.isActiveAndEnabled)
            {
                Stop();
                return;
            }

            SyncCameraLayer(camera.cullingMask);
            // Checked again because SyncCameraLayer may leave the host on a layer this camera does
            // not render.
            if ((camera.cullingMask & (1 << _host.layer)) == 0)
            {
                Stop();
                return;
            }

            if (_wind != wind)
                ApplyWind(wind);

            Transform camTransform = camera.transform;
            Vector3 forward = camTransform.forward;

            // Distance along the view ray to the board plane (0 when looking nearly level).
            bool facingDownward = Mathf.Abs(forward.y) > 0.05f;
            // Ray distance to the plane y = boardHeight. A camera 10 above the board looking 45°
            // down has forward.y ≈ -0.707, so the distance is about 14.1. A camera looking upward
            // gives a negative distance, which counts as no board.
            float boardDistance = facingDownward ? (boardHeight - camTransform.position.y) / forward.y : 0f;
            // Example: a distance of 14.1 gives 8.5. With no board hit the depth is 6. The result is
            // kept between near + 0.75 and max(20, near + 0.75).
            float emissionDepth = Mathf.Clamp(
                boardDistance > 0f ? boardDistance * 0.6f : 6f,
                camera.nearClipPlane + 0.75f,
                Mathf.Max(20f, camera.nearClipPlane + 0.75f));
            emissionDepth = slice.ExtendEmissionDepth(
                camTransform.position,
                forward,
                emissionDepth,
                camera.farClipPlane);

            // fieldOfView is vertical, so halfHeight is half the view height at emissionDepth. A
            // 60° field at depth 8.5 gives about 4.9, so visibleHeight is about 9.8 and
            // visibleWidth is 9.8 times the aspect ratio.
            float fovTan = Mathf.Tan(0.5f * camera.fieldOfView * Mathf.Deg2Rad);
            float halfHeight = camera.orthographic
                ? camera.orthographicSize
                : emissionDepth * fovTan;
            // At least 1, so a tiny orthographic size or depth still yields a usable box.
            float visibleHeight = Mathf.Max(1f, halfHeight * 2f);
            float visibleWidth = visibleHeight * camera.aspect;

            // Example: depth 8.5 with a near plane of 0.3 gives 8.2 × 0.82 ≈ 6.7, so the cap of
            // 5.5 applies.
            float boxDepth = Mathf.Min(5.5f, (emissionDepth - camera.nearClipPlane) * 0.82f);

            // Shift the volume slightly up-screen so falling particles cover the lower part of the view.
            Vector3 downwardScreen = Vector3.up - forward * forward.y;
            // downwardScreen is world up with its component along forward removed, which is the
            // screen's up direction with length sqrt(1 − forward.y²). Looking 45° down it is about
            // 0.707 long, so the centre moves up by about 0.11 × visibleHeight.
            Vector3 volumeCenter = camTransform.position + forward * emissionDepth
                + downwardScreen * (0.16f * visibleHeight);
            Transform hostTransform = _host.transform;
            float centerShiftSq = (volumeCenter - hostTransform.position).sqrMagnitude;
            // True on the first Show after construction or Stop, and whenever a different camera
            // is passed in.
            bool justActivated = _camera != camera;
            // Realigns after a jump larger than the visible height, or after a turn of more than
            // 60° from the host's facing (dot below 0.5). The host takes the camera rotation on
            // each update, so this compares against the last applied rotation.
            bool needsRealign = !justActivated
                && (centerShiftSq > visibleHeight * visibleHeight
                    || Vector3.Dot(forward, hostTransform.forward) < 0.5f);
            // Blend is 0 at a distance of 18 or less and 1 at 52 or more. A distance of 35 gives 0.5,
            // which scales the rate by 0.85.
            float distanceBlend = boardDistance > 0f
                ? Mathf.InverseLerp(18f, 52f, boardDistance)
                : 0f;
            // Thin out the rate as the board gets farther away.
            float cameraRate = rate * Mathf.Lerp(1f, 0.7f, distanceBlend);

            // Clear BEFORE moving on a jump, so world-space particles are not left hanging at the old spot.
            if (justActivated || needsRealign)
                _particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);

            // Pushes only rate changes above 0.25 particles per second. The tint uses the caller's
            // rate, not the thinned one: half the light rate halves the base alpha, and the light
            // rate or more gives full alpha.
            if (Mathf.Abs(_rate - cameraRate) > 0.25f)
            {
                ParticleSystem.EmissionModule emission = _particles.emission;
                emission.rateOverTime = cameraRate;
                if (_material.HasProperty(_tintProperty))
                {
                    Color tint = _baseTint;
                    tint.a *= Mathf.Clamp01(rate / _lightRate);
                    _material.SetColor(_tintProperty, tint);
                }
                _rate = cameraRate;
            }

            // Only retransform when the center or camera orientation actually changed.
            if (justActivated || centerShiftSq > 1e-6f || hostTransform.rotation != camTransform.rotation)
                hostTransform.SetPositionAndRotation(volumeCenter, camTransform.rotation);

            // Shape is slightly larger than the visible area.
            Vector3 box = new Vector3(visibleWidth * 1.24f, visibleHeight * 1.34f, boxDepth);
            // Resizes on activation or when the box changes by more than 2% of its length, because
            // 4e-4 is 0.02 squared.
            if (justActivated || (box - _box).sqrMagnitude > 4e-4f * box.sqrMagnitude)
            {
                ParticleSystem.ShapeModule shape = _particles.shape;
                shape.scale = box;
                _box = box;
            }

            _camera = camera;
            // Activation and Play happen after the host is positioned and sized, so first
            // particles spawn in the right volume. A zero cull time forces a cull in this same
            // call.
            if (justActivated || needsRealign)
            {
                _host.SetActive(true);
                _particles.Play(false);
                _nextCullTime = 0f;
            }

            // Splashes only when the board is close to the camera.
            bool playSplashes = spawnSplashes && boardDistance < 38f;
            // Only rain emitters have a splash host. Its state changes only when playSplashes
            // differs, and clearing first removes rings left from before.
            if (_splashHost != null)
            {
                if (_splashHost.activeSelf != playSplashes)
                {
                    if (!playSplashes)
                        _splashes.Clear(false);
                    _splashHost.SetActive(playSplashes);
                }
            }

            // Unscaled time keeps culls on schedule when Time.timeScale is 0 or changed.
            float currentTime = Time.unscaledTime;
            if (currentTime >= _nextCullTime)
            {
                _nextCullTime = currentTime + _cullInterval;
                // Splashes also need the splash system to exist, which holds only for rain.
                CullParticles(slice, playSplashes && _splashes != null);
            }
        }

        /// <summary>
        /// Reads the live particles, removes the hidden ones and those that reached the board surface, and
        /// writes survivors back at consecutive indices. Particles outside the mask coverage are made
        /// transparent. Uses a preallocated array, so it is GC-free.
        /// </summary>
        private void CullParticles(in BoardSlice slice, bool spawnSplashes)
        {
            // count never exceeds the buffer length, because maxParticles equals that length.
            int count = _particles.GetParticles(_particleBuffer);
            int write = 0;
            int splashBudget = 0;
            bool dirty = false;
            // The stride cycles through 0, 3, 6, 1, 4, 7, 2, 5, and modulo 4 it goes 0, 3, 2, 1,
            // so each index residue gets a turn over four passes. Example: stride 3 lets indices
            // 1, 5, 9 and so on splash.
            _splashStride = (_splashStride + 3) & 7;
            for (int i = 0; i < count; i++)
            {
                ParticleSystem.Particle p = _particleBuffer[i];
                Vector3 position = p.position;
                // Hidden particles are dropped by never being copied to write.
                if (slice.Hides(position))
                    continue;
                // hasBoard wins over inMask: such particles are removed even inside coverage.
                bool inMask = _mask.TrySampleColumn(position, out bool hasBoard, out float boardY);
                if (hasBoard)
                {
                    // The particle is removed; a rotating subset of those close to the surface leaves a splash,
                    // at most MaxSplashesPerTick per tick.
                    if (spawnSplashes
                        && splashBudget < MaxSplashesPerTick
                        && p.startColor.a > 0
                        && ((i + _splashStride) & 3) == 0
                        && boardY - position.y <= 0.48f)
                    {
                        // Only visible particles (start alpha above 0) on the rotating index
                        // subset and at most 0.48 below boardY qualify. The ring is placed 0.025
                        // above the board.
                        ParticleSystem.EmitParams burst = new ParticleSystem.EmitParams();
                        Vector3 splashPosition = new Vector3(position.x, boardY + 0.025f, position.z);
                        // A hidden splash spot still drops the particle but spends no budget.
                        if (slice.Hides(splashPosition))
                            continue;
                        burst.position = splashPosition;
                        _splashes.Emit(burst, 1);
                        splashBudget++;
                    }
                    continue;
                }

                // Show only inside sampled mask coverage.
                byte alpha = inMask ? _particleColor.a : (byte)0;
                // Writes a new start colour only when visibility flips, and marks the buffer dirty
                // so it is written back.
                if (p.startColor.a != alpha)
                {
                    p.startColor = new Color32(_particleColor.r, _particleColor.g, _particleColor.b, alpha);
                    dirty = true;
                }
                // Survivors are packed in place. write never passes i, so entries not yet read are
                // never overwritten.
                _particleBuffer[write++] = p;
            }
            // Only writes back when the array actually changed.
            if (dirty || write != count)
                _particles.SetParticles(_particleBuffer, write);
        }

        private void ConfigureEmitter(bool rain)
        {
            ParticleSystem.MainModule main = _particles.main;
            // Keeps the system's cap equal to the buffer length so CullParticles can read every
            // particle.
            main.maxParticles = _particleBuffer.Length;
            main.startLifetime = rain
                ? new ParticleSystem.MinMaxCurve(1.05f, 1.55f)
                : new ParticleSystem.MinMaxCurve(3.4f, 5.2f);
            main.startSize = rain
                ? new ParticleSystem.MinMaxCurve(0.012f, 0.022f)
                : new ParticleSystem.MinMaxCurve(0.022f, 0.052f);
            main.startColor = (Color)_particleColor;

            if (!rain)
            {
                // Snow only: a random start angle, a spin of up to 1.1 rad/s either way, and
                // damped low-quality noise whose strength and frequency ApplyWind sets.
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                ParticleSystem.RotationOverLifetimeModule rotation = _particles.rotationOverLifetime;
                rotation.enabled = true;
                rotation.z = new ParticleSystem.MinMaxCurve(-1.1f, 1.1f);

                ParticleSystem.NoiseModule noise = _particles.noise;
                noise.enabled = true;
                noise.separateAxes = false;
                noise.damping = true;
                noise.quality = ParticleSystemNoiseQuality.Low;
                noise.scrollSpeed = 0.22f;
            }

            ParticleSystem.EmissionModule emission = _particles.emission;
            emission.enabled = true;
            // Rate stays 0 until Show sets it.
            emission.rateOverTime = 0f;

            // Rain drops are stretched along their motion; flakes are plain billboards.
            _renderer.renderMode = rain ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            _renderer.lengthScale = rain ? 3.8f : 1f;
            // Rain streaks lengthen with speed through velocityScale, while flakes ignore speed.
            _renderer.velocityScale = rain ? 0.011f : 0f;
        }

        private void ApplyWind(WindStrength wind)
        {
            // Records the applied strength so Show can skip repeats.
            _wind = wind;
            ParticleSystem.VelocityOverLifetimeModule velocity = _particles.velocityOverLifetime;

            // Rain sets only velocities. Snow also sets noise, which ConfigureEmitter enabled only
            // for snow.
            if (_kind == WeatherKind.Rain)
            {
                // Stronger wind gives a steeper, faster slant.
                switch (wind)
                {
                    case WindStrength.Calm:
                        velocity.x = new ParticleSystem.MinMaxCurve(-0.42f, -0.18f);
                        velocity.y = new ParticleSystem.MinMaxCurve(-13.4f, -10.4f);
                        velocity.z = new ParticleSystem.MinMaxCurve(0.06f, 0.18f);
                        break;
                    case WindStrength.Gale:
                        velocity.x = new ParticleSystem.MinMaxCurve(-4.35f, -3.25f);
                        velocity.y = new ParticleSystem.MinMaxCurve(-15.0f, -11.8f);
                        velocity.z = new ParticleSystem.MinMaxCurve(0.6f, 1.02f);
                        break;
                    // Breeze and any other value use the middle setting.
                    default:
                        velocity.x = new ParticleSystem.MinMaxCurve(-1.95f, -1.45f);
                        velocity.y = new ParticleSystem.MinMaxCurve(-13.8f, -10.6f);
                        velocity.z = new ParticleSystem.MinMaxCurve(0.24f, 0.42f);
                        break;
                }
                return;
            }

            // Snow falls at about 1 to 2 units/s with sideways drift. Gale pushes it mostly toward
            // −x, and stronger wind raises noise strength and frequency.
            ParticleSystem.NoiseModule noise = _particles.noise;
            switch (wind)
            {
                case WindStrength.Calm:
                    velocity.x = new ParticleSystem.MinMaxCurve(-0.22f, 0.22f);
                    velocity.y = new ParticleSystem.MinMaxCurve(-1.45f, -0.82f);
                    velocity.z = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
                    noise.strength = 0.22f;
                    noise.frequency = 0.34f;
                    break;
                case WindStrength.Gale:
                    velocity.x = new ParticleSystem.MinMaxCurve(-2.3f, -1.05f);
                    velocity.y = new ParticleSystem.MinMaxCurve(-2.15f, -1.25f);
                    velocity.z = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
                    noise.strength = 0.76f;
                    noise.frequency = 0.52f;
                    break;
                // Breeze and any other value use the middle setting.
                default:
                    velocity.x = new ParticleSystem.MinMaxCurve(-0.72f, 0.16f);
                    velocity.y = new ParticleSystem.MinMaxCurve(-1.7f, -0.95f);
                    velocity.z = new ParticleSystem.MinMaxCurve(-0.24f, 0.38f);
                    noise.strength = 0.42f;
                    noise.frequency = 0.42f;
                    break;
            }
        }

        public void Dispose()
        {
            // Destroy is deferred, so deactivate first to stop anything from rendering in the meantime.
            if (_host != null) { _host.SetActive(false); UnityEngine.Object.Destroy(_host); }
            if (_splashHost != null) { _splashHost.SetActive(false); UnityEngine.Object.Destroy(_splashHost); }
            // Materials and textures were created with new and are not components of the hosts, so
            // each one is destroyed separately.
            if (_material != null) UnityEngine.Object.Destroy(_material);
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            if (_splashMaterial != null) UnityEngine.Object.Destroy(_splashMaterial);
            if (_splashTexture != null) UnityEngine.Object.Destroy(_splashTexture);
        }
    }
}
