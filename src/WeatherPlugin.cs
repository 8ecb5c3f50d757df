/*
 * A BepInEx plugin that builds the config, the per-board weather store, the sync session, the
 * Photon sync and the weather window in Awake, then drives everything from LateUpdate. Each
 * LateUpdate works out the current board from the board and camera managers, ticks the Photon
 * sync, reads the session's active state and advances the transitions. The resulting frame is fed
 * to the emitters, lighting, rain audio and wet surfaces. Update calls the lighting's restore step
 * each frame, and LateUpdate applies lighting again. Failures are latched separately for the whole
 * effect, the audio and the surface, and each latch is lifted when the state or the board changes.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TSDynamicWeatherEffects;

/// <summary>
/// An execution order of -1000 makes Unity run this component's Update and LateUpdate before
/// components with the default order.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[DefaultExecutionOrder(-1000)]
public sealed class WeatherPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.velletra.talespire.dynamicweather";
    public const string PluginName = "TSDynamicWeatherEffects";
    public const string PluginVersion = "0.6.4";

    /// <summary>
    /// Assigned in Awake; the null-forgiving initialisers rely on Awake running before any other
    /// callback.
    /// </summary>
    private ConfigEntry<KeyboardShortcut> _shortcut = null!;
    private ConfigEntry<float> _rainVolume = null!;
    private LoginModBadge? _loginBadge;
    private BoardWeatherStore? _store;
    private WeatherSyncSession? _session;
    private WeatherPhotonSync? _photonSync;
    private WeatherWindow? _window;
    private WeatherEmitter? _rainEmitter;
    private WeatherEmitter? _snowEmitter;
    private TaleSpireShelter? _shelter;
    private PrecipitationMask? _precipitation;
    /// <summary>
    /// The shelter's sampling method is cached once, so the rain surface gets the same delegate
    /// every frame.
    /// </summary>
    private Func<float, float, Vector2>? _puddleSampler;
    private readonly WeatherTransitions _transitions = new();
    private readonly RainLighting _lighting = new();
    /// <summary>
    /// The last session state acted on; a difference from ActiveState clears the failure latches.
    /// </summary>
    private WeatherState _appliedState = WeatherState.Default;
    private RainAudio? _rainAudio;
    private RainSurface? _rainSurface;
    /// <summary>
    /// Unscaled time at which the next roof sample is due.
    /// </summary>
    private float _nextCoverCheck;
    private bool _indoors;
    private bool _audioFailed;
    private bool _surfaceFailed;
    private Guid _board;
    /// <summary>
    /// Set when the main effect block throws. It blocks further attempts until the state or board
    /// changes, or until Off finishes stopping.
    /// </summary>
    private bool _failed;

    private void Awake()
    {
        // The IMGUI layout pass is only enabled while the window is open; SetMenuOpen and
        // LateUpdate keep it in step.
        useGUILayout = false;
        try { AppStateManager.UsingCodeInjection = true; }
        catch (Exception ex) { Logger.LogWarning("Could not set UsingCodeInjection: " + ex.Message); }
        _loginBadge = new LoginModBadge(PluginName, PluginVersion, Logger);

        // The default shortcut is F10 with Left Control held.
        _shortcut = Config.Bind("Controls", "Menu", new KeyboardShortcut(KeyCode.F10, KeyCode.LeftControl),
            "Toggle the Dynamic Weather window while on a board.");
        // The config entry limits the multiplier to the range 0 to 1.5.
        _rainVolume = Config.Bind("Audio", "RainVolume", 1f, new ConfigDescription(
            "Local rain audio volume multiplier relative to board Ambient volume.", new AcceptableValueRange<float>(0f, 1.5f)));

        // Weather per board is saved in a subfolder named after the plugin inside the BepInEx
        // config folder.
        var configPath = Path.Combine(Paths.ConfigPath, PluginName, "boards.cfg");
        _store = new BoardWeatherStore(configPath, message => Logger.LogWarning(message));
        // The construction order follows the dependencies: the store goes into the session, and
        // the session goes into the Photon sync and the window.
        _session = new WeatherSyncSession(_store);
        _photonSync = new WeatherPhotonSync(_session, Logger);
        _window = new WeatherWindow(_session, _rainVolume);
    }

    private void SetMenuOpen(bool open)
    {
        _window!.SetOpen(open);
        useGUILayout = open;
    }

    private void Update()
    {
        _lighting.RestoreBeforeAtmosphere();
    }

    private void LateUpdate()
    {
        // The shortcut toggles the window, and Escape only closes it.
        if (_shortcut.Value.IsDown()) SetMenuOpen(!_window!.IsOpen);
        if (_window!.IsOpen && Input.GetKeyDown(KeyCode.Escape))
        {
            SetMenuOpen(false);
        }
        // Re-synced every frame in case the window closed itself during Draw.
        useGUILayout = _window.IsOpen;

        Camera? camera = null;
        var board = Guid.Empty;
        // A board ID is taken only when a camera was found, so camera is non-null whenever board
        // is non-empty; the code after the empty-board return relies on this.
        if (BoardSessionManager.HasInstance && BoardSessionManager.InBoard &&
            BoardSessionManager.BoardPresentation is not null &&
            BoardSessionManager.CurrentBoardInfo.IsValid && CameraController.HasInstance)
        {
            camera = CameraController.GetCamera();
            if (camera is not null)
            {
                board = BoardSessionManager.CurrentBoardInfo.Id.Value;
            }
        }
        // A board change, including leaving a board, stops all effects, clears the failure latch
        // and resets the applied state before anything else runs.
        if (board != _board)
        {
            StopWeather();
            _failed = false;
            _board = board;
            _appliedState = WeatherState.Default;
        }
        // Off a board, the sync is cleared, the transitions snap to Off so that re-entering starts
        // clear, and the menu closes.
        if (board == Guid.Empty)
        {
            _photonSync.Tick(Time.unscaledTime, Guid.Empty, false);
            _transitions.Snap(WeatherKind.Off, Intensity.Moderate);
            SetMenuOpen(false);
            return;
        }

        var localGm = WeatherPhotonSync.IsLocalUserGm();
        _photonSync.Tick(Time.unscaledTime, board, localGm);
        var activeState = _session.ActiveState;
        if (activeState != _appliedState)
        {
            // A relayed state change gives an existing fault one retry, just like a local edit.
            _failed = _audioFailed = _surfaceFailed = false;
            _rainAudio?.AllowRetry();
            _appliedState = activeState;
        }
        // The signal is consumed once, so the transition jumps straight to the target instead of
        // fading.
        if (_session.ConsumeSnapSignal())
        {
            _transitions.Snap(activeState.Mode, activeState.Tier);
        }

        var frame = _transitions.Update(activeState.Mode, activeState.Tier, Time.unscaledTimeAsDouble);
        _window.IsTransitioning = _transitions.IsTransitioning;
        _window.HasError = _failed;
        // After Off is chosen, effects keep fading until the transition frame has none left, then
        // everything stops. A failed effect in Off stops at once.
        if (activeState.Mode == WeatherKind.Off && (_failed || !frame.HasEffects))
        {
            StopWeather();
            _failed = false;
            _window.IsTransitioning = false;
            return;
        }
        // After a failure, nothing is retried until the state or the board changes.
        if (_failed) return;

        try
        {
            // The shelter, the surface sampler and the precipitation mask are created lazily on
            // the first weather frame and reused from then on.
            _shelter ??= new TaleSpireShelter();
            _puddleSampler ??= _shelter.SampleSurface;
            _precipitation ??= new PrecipitationMask(_shelter);
            // If the shelter cannot begin a frame, effects stop for this frame and are tried again
            // on the next.
            if (!_shelter.BeginFrame())
            {
                StopWeather();
                return;
            }
            _precipitation.BeginFrame(_shelter.MaxY);
            var slice = TaleSpireShelter.ReadSlice();

            // The audio focus is where the ray through the screen centre meets the camera plane
            // height. Example: origin y 20, plane 0, direction y -0.5 gives distance 40.
            // Near-horizontal rays (|y| ≤ 0.05) and hits behind the camera use a point 8 units
            // along the ray instead.
            var plane = CameraController.CameraPlaneHeight;
            var focus = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            var denominator = Mathf.Abs(focus.direction.y);
            var distance = denominator > 0.05f ? (plane - focus.origin.y) / focus.direction.y : -1f;
            var audioFocus = focus.GetPoint(distance > 0f ? distance : 8f);
            // The roof is sampled at most every 0.18 s. Indoors means a roof more than 0.65 above
            // the plane at the focus point.
            if (Time.unscaledTime >= _nextCoverCheck)
            {
                _indoors = _shelter.SampleRoof(audioFocus.x, audioFocus.z) > plane + 0.65f;
                _nextCoverCheck = Time.unscaledTime + 0.18f;
            }
            var rainRate = frame.RainRate;
            // Each emitter is created the first time its rate becomes positive and is kept
            // afterwards; Show then drives it at any rate, including zero.
            if (rainRate > 0f && _rainEmitter is null) _rainEmitter = new WeatherEmitter(transform, WeatherKind.Rain, _precipitation);
            if (frame.SnowRate > 0f && _snowEmitter is null) _snowEmitter = new WeatherEmitter(transform, WeatherKind.Snow, _precipitation);
            // Snow always passes false for splashes, whatever the toggle says.
            _rainEmitter?.Show(camera, plane, rainRate, activeState.Wind, activeState.SplashesAndRipples, slice);
            _snowEmitter?.Show(camera, plane, frame.SnowRate, activeState.Wind, false, slice);
            _lighting.Apply(frame.RainStrength, frame.SnowStrength, activeState.OvercastLighting);

            // The rain path also runs while rain fades out or puddles remain; for any mode other
            // than Rain the target tier is -1.
            if (activeState.Mode == WeatherKind.Rain || rainRate > 0f || frame.Puddles > 0f)
            {
                UpdateRain(camera, audioFocus, frame, activeState, activeState.Mode == WeatherKind.Rain ? (int)activeState.Tier : -1);
            }
            else StopRainOnly();
        }
        catch (Exception ex)
        {
            // The emitters are disposed and nulled so that a retry rebuilds them from scratch.
            StopWeather();
            _rainEmitter?.Dispose();
            _snowEmitter?.Dispose();
            _rainEmitter = _snowEmitter = null;
            _failed = true;
            _window.HasError = true;
            Logger.LogError(ex);
        }
    }

    /// <summary>
    /// Audio stops when no rain tier is targeted and strength is zero; otherwise it updates unless
    /// its latch is set. The surface is skipped when latched, or when there is no rain and no
    /// puddles. Separate latches let one part fail while the other keeps working.
    /// </summary>
    private void UpdateRain(Camera camera, Vector3 focus, WeatherFrame frame, WeatherState state, int targetTier)
    {
        var strength = frame.RainStrength;
        if (targetTier < 0 && strength <= 0f)
        {
            _rainAudio?.Stop();
        }
        else if (!_audioFailed)
        {
            try
            {
                // RainAudio is created lazily on the plugin's own GameObject.
                _rainAudio ??= new RainAudio(gameObject);
                _rainAudio.Update(frame, targetTier, _indoors, _rainVolume.Value);
            }
            catch (Exception ex)
            {
                _rainAudio?.Stop();
                _audioFailed = true;
                Logger.LogError(ex);
            }
        }
        if (_surfaceFailed || (strength <= 0f && frame.Puddles <= 0f)) return;
        try
        {
            _rainSurface ??= new RainSurface();
            _rainSurface.Update(camera, focus, _puddleSampler!, strength, frame.Puddles, _indoors,
                state.WetSurfaces, state.SplashesAndRipples, state.LensDroplets);
        }
        catch (Exception ex)
        {
            // On failure the surface is disposed and dropped; it is rebuilt only after its latch
            // is cleared.
            _rainSurface?.Dispose();
            _rainSurface = null;
            _surfaceFailed = true;
            Logger.LogError(ex);
        }
    }

    private void OnGUI()
    {
        if (_window is null || !_window.IsOpen) return;
        _window.Draw();
        // Draw can close the window, so the layout pass is switched off in the same frame.
        if (!_window.IsOpen) useGUILayout = false;
    }

    /// <summary>
    /// Stopping rain clears both per-part latches, so the next rain tries audio and surface again.
    /// </summary>
    private void StopRainOnly() { _rainAudio?.Stop(); _rainSurface?.Stop(); _audioFailed = _surfaceFailed = false; }
    /// <summary>
    /// Resetting the cover-check time makes the roof get sampled immediately when weather resumes.
    /// </summary>
    private void StopWeather()
    {
        _lighting.Restore();
        StopRainOnly();
        _nextCoverCheck = 0f;
        _shelter?.Invalidate();
        _rainEmitter?.Stop();
        _snowEmitter?.Stop();
        _precipitation?.Clear();
    }
    /// <summary>
    /// WeatherPhotonSync.Dispose only detaches the room channel and clears the session board, so
    /// Ticks after re-enabling can attach again.
    /// </summary>
    private void OnDisable()
    {
        StopWeather();
        _photonSync?.Dispose();
        _board = Guid.Empty;
        if (_window is not null) SetMenuOpen(false);
        _failed = false;
    }
    /// <summary>
    /// Releases the sync, badge, window, audio, surface and emitters; each is skipped if it was
    /// never created.
    /// </summary>
    private void OnDestroy()
    {
        _photonSync?.Dispose();
        _loginBadge?.Dispose();
        _window?.Dispose();
        _rainAudio?.Dispose(); _rainSurface?.Dispose();
        _rainEmitter?.Dispose(); _snowEmitter?.Dispose();
    }
}
