/*
 * Draws the weather IMGUI window each time Draw is called while it is open. A user who can edit
 * (the GM layout) gets mode, intensity, wind and visual-effect controls, and each change is passed
 * to WeatherSyncSession.TrySetGmState. Other users get a read-only summary with the sync status.
 * Everyone gets a local rain-volume slider that writes straight to a BepInEx config entry. Fonts,
 * textures and styles are built on the first Draw and released in Dispose. The owner sets
 * IsTransitioning and HasError from outside; these show the apply-immediately button and the error
 * line.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace TSDynamicWeatherEffects
{
    internal sealed class WeatherWindow : IDisposable
    {
        /// <summary>
        /// Each array is indexed by the int value of its enum, so its order must match the enum
        /// declaration.
        /// </summary>
        private static readonly string[] ModeLabels = { "Off", "Rain", "Snow" };
        private static readonly string[] IntensityLabels = { "Light", "Moderate", "Heavy" };
        private static readonly string[] WindLabels = { "Calm", "Breeze", "Gale" };
        /// <summary>
        /// The 151 strings for 0% to 150% are built once, so the slider label reuses a cached
        /// string on every GUI pass.
        /// </summary>
        private static readonly string[] PercentLabels = BuildPercentLabels();

        /// <summary>
        /// The window is identified to GUILayout.Window by this id, which is computed once per
        /// instance from a string hash.
        /// </summary>
        private readonly int _windowId = "TSDynamicWeatherEffects.Window".GetHashCode();
        private readonly WeatherSyncSession _session;
        private readonly ConfigEntry<float> _rainVolume;
        private Rect _rect = new Rect(28, 84, 348, 220);
        /// <summary>
        /// This starts as false, so the first Draw in the GM layout also goes through the height
        /// reset below.
        /// </summary>
        private bool _lastGmLayout;
        private Font _font;
        private Texture2D _panelTex, _cardTex, _accentTex, _hoverTex;
        private GUIStyle _windowStyle, _cardStyle, _titleStyle, _versionStyle;
        private GUIStyle _sectionStyle, _bodyStyle, _mutedStyle, _statusStyle, _errorStyle;
        private GUIStyle _buttonStyle, _selectedButtonStyle, _closeButtonStyle;

        public WeatherWindow(WeatherSyncSession session, ConfigEntry<float> rainVolume)
        {
            _session = session;
            _rainVolume = rainVolume;
        }

        public bool IsOpen { get; private set; }
        /// <summary>
        /// Set from outside; together with CanEdit it decides whether the apply-immediately button
        /// is drawn.
        /// </summary>
        public bool IsTransitioning { get; set; }
        public bool HasError { get; set; }

        public void SetOpen(bool open) => IsOpen = open;

        private static string[] BuildPercentLabels()
        {
            var labels = new string[151];
            for (int i = 0; i < labels.Length; i++) labels[i] = i + "%";
            return labels;
        }

        public void Draw()
        {
            if (!IsOpen) return;
            EnsureStyles();
            bool gmLayout = _session.CanEdit;
            // The height is reset only on the pass where CanEdit changes between the GM and player
            // layouts.
            if (gmLayout != _lastGmLayout)
            {
                _lastGmLayout = gmLayout;
                _rect.height = 100f; // let the window resize to the new content
            }
            // The width is fixed at 348. The returned rect carries any drag by the user, and is
            // then clamped so the window stays on screen. Mathf.Max(0, …) pins it at 0 when the
            // window is larger than the screen; on a 1920-wide screen, x stays within 0..1572.
            _rect = GUILayout.Window(_windowId, _rect, DrawContents, GUIContent.none, _windowStyle, GUILayout.Width(348));
            _rect.x = Mathf.Clamp(_rect.x, 0, Mathf.Max(0, Screen.width - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0, Mathf.Max(0, Screen.height - _rect.height));
        }

        /// <summary>
        /// GUILayout.Window calls this back to lay out the window body; the id is not used.
        /// </summary>
        private void DrawContents(int id)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Dynamic Weather", _titleStyle);
            GUILayout.Label("v" + WeatherPlugin.PluginVersion, _versionStyle);
            GUILayout.FlexibleSpace();
            // Clearing IsOpen makes the next Draw return at once.
            if (GUILayout.Button("×", _closeButtonStyle, GUILayout.Width(26), GUILayout.Height(24))) IsOpen = false;
            GUILayout.EndHorizontal();

            GUILayout.Space(8);
            // Captured once per pass. The GM controls read ActiveState again for their later rows.
            var state = _session.ActiveState;
            if (_session.CanEdit)
            {
                DrawGmControls(state);
            }
            else
            {
                DrawPlayerReadOnlyStatus(state);
            }

            GUILayout.Space(6);
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.Label("Local Audio", _sectionStyle);
            DrawVolumeSlider();
            GUILayout.EndVertical();

            if (_session.CanEdit && IsTransitioning)
            {
                GUILayout.Space(6);
                if (GUILayout.Button("Apply Weather Immediately", _buttonStyle)) _session.TryApplyImmediately();
            }
            if (HasError)
            {
                GUILayout.Space(6);
                GUILayout.Label("Could not activate weather effect. Check BepInEx LogOutput.log.", _errorStyle);
            }
            // The drag area is the 34-pixel title strip, leaving out the right 34 pixels where the
            // close button sits so the button can still be clicked.
            GUI.DragWindow(new Rect(0, 0, _rect.width - 34, 34));
        }

        /// <summary>
        /// Every change is sent through TrySetGmState with false as its second argument. Change
        /// detection compares against the state that was passed in.
        /// </summary>
        private void DrawGmControls(WeatherState state)
        {
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Board Weather (GM)", _sectionStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(_session.IsInRoom ? "Synced to Players" : "Local Board", _statusStyle);
            GUILayout.EndHorizontal();

            int mode = SegmentedRow((int)state.Mode, ModeLabels);
            if (mode != (int)state.Mode) _session.TrySetGmState(state.WithMode((WeatherKind)mode), false);

            GUILayout.Space(6);
            GUILayout.Label("Intensity", _sectionStyle);
            int intensity = SegmentedRow((int)state.Tier, IntensityLabels);
            // ActiveState is read again here, and on each later row, so that if an earlier change
            // in the same pass has already updated it, this change builds on that result and not
            // on the older copy.
            if (intensity != (int)state.Tier)
                _session.TrySetGmState(_session.ActiveState.WithTier((Intensity)intensity), false);

            GUILayout.Space(6);
            GUILayout.Label("Wind", _sectionStyle);
            int wind = SegmentedRow((int)state.Wind, WindLabels);
            if (wind != (int)state.Wind) _session.TrySetGmState(_session.ActiveState.WithWind((WindStrength)wind), false);
            GUILayout.EndVertical();

            GUILayout.Space(6);
            var latest = _session.ActiveState;
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.Label("Board Visual Effects", _sectionStyle);
            // Each toggle reads and writes the most recent ActiveState, for the same reason as the
            // rows above.
            if (DrawToggle(latest.OvercastLighting, "Overcast Sky & Shadows", out bool overcast))
                _session.TrySetGmState(latest.WithOvercast(overcast), false);
            latest = _session.ActiveState;
            if (DrawToggle(latest.WetSurfaces, "Wet Surfaces & Puddles", out bool wet))
                _session.TrySetGmState(latest.WithWetSurfaces(wet), false);
            latest = _session.ActiveState;
            if (DrawToggle(latest.SplashesAndRipples, "Ground Splashes & Ripples", out bool splashes))
                _session.TrySetGmState(latest.WithSplashesAndRipples(splashes), false);
            latest = _session.ActiveState;
            if (DrawToggle(latest.LensDroplets, "Camera Lens Droplets", out bool droplets))
                _session.TrySetGmState(latest.WithLensDroplets(droplets), false);
            GUILayout.EndVertical();
        }

        private void DrawPlayerReadOnlyStatus(WeatherState state)
        {
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.Label("Controlled by Game Master", _sectionStyle);
            GUILayout.Space(2);
            GUILayout.Label("Active Board Weather:  " + state.FormatSummary(), _bodyStyle);
            // Shows the synced message first; if there is no sync yet, it shows the waiting
            // message when a remote GM exists, and otherwise the default notice.
            GUILayout.Label(_session.HasReceivedSync ? "Synchronized with the Game Master."
                : _session.HasRemoteGm ? "Waiting for Game Master weather..."
                : "Only the Game Master can change weather.", _statusStyle);
            GUILayout.EndVertical();
        }

        private void DrawVolumeSlider()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Rain Volume", _bodyStyle, GUILayout.Width(104));
            // A config value outside the slider's 0..1.5 range is clamped for display only; the
            // stored value is left alone.
            float current = Mathf.Clamp(_rainVolume.Value, 0f, 1.5f);
            float next = GUILayout.HorizontalSlider(current, 0f, 1.5f);
            // The clamp to 0..150 keeps PercentLabels[percent] in range.
            int percent = Mathf.Clamp(Mathf.RoundToInt(next * 100f), 0, 150);
            // The config is written only when the slider has moved more than 0.004, and the value
            // is stored rounded to a whole percent. Dragging to 0.8737 stores 0.87 and shows 87%;
            // later passes then see no difference and do not write again.
            if (Mathf.Abs(next - current) > 0.004f) _rainVolume.Value = percent * 0.01f;
            GUILayout.Label(PercentLabels[percent], _mutedStyle, GUILayout.Width(42));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Returns the index of the button clicked in this pass, or current if none was clicked.
        /// The button at current is drawn with the selected style.
        /// </summary>
        private int SegmentedRow(int current, string[] labels)
        {
            int result = current;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < labels.Length; i++)
            {
                var style = i == current ? _selectedButtonStyle : _buttonStyle;
                if (GUILayout.Button(labels[i], style)) result = i;
                if (i + 1 < labels.Length) GUILayout.Space(4);
            }
            GUILayout.EndHorizontal();
            return result;
        }

        /// <summary>
        /// Returns true only when the toggle changed, with the new value in updated.
        /// </summary>
        private static bool DrawToggle(bool current, string label, out bool updated)
        {
            updated = GUILayout.Toggle(current, " " + label);
            return updated != current;
        }

        private void EnsureStyles()
        {
            // _windowStyle also serves as the built flag, because every style and texture is
            // created together the first time this runs.
            if (_windowStyle != null) return;
            // Creates a 13-point dynamic font, trying the listed OS font names.
            _font = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial" }, 13);
            _panelTex = SolidTexture(new Color32(19, 25, 35, 248));
            _cardTex = SolidTexture(new Color32(29, 38, 51, 255));
            _accentTex = SolidTexture(new Color32(47, 99, 146, 255));
            _hoverTex = SolidTexture(new Color32(43, 56, 74, 255));
            // onNormal is the style IMGUI uses for the focused window, so both states share the
            // same panel look.
            _windowStyle = new GUIStyle(GUI.skin.window)
            {
                normal = { background = _panelTex, textColor = Color.white },
                onNormal = { background = _panelTex, textColor = Color.white },
                padding = new RectOffset(12, 12, 10, 12)
            };
            _cardStyle = new GUIStyle { normal = { background = _cardTex }, padding = new RectOffset(10, 10, 8, 9) };
            _titleStyle = new GUIStyle(GUI.skin.label)
            { font = _font, fontSize = 16, fontStyle = FontStyle.Bold, normal = { textColor = new Color32(238, 244, 252, 255) } };
            _versionStyle = new GUIStyle(GUI.skin.label)
            { font = _font, fontSize = 11, alignment = TextAnchor.LowerLeft, padding = new RectOffset(4, 0, 5, 0), normal = { textColor = new Color32(132, 156, 184, 255) } };
            _sectionStyle = new GUIStyle(GUI.skin.label)
            { font = _font, fontSize = 12, fontStyle = FontStyle.Bold, normal = { textColor = new Color32(158, 184, 212, 255) } };
            _bodyStyle = new GUIStyle(GUI.skin.label)
            { font = _font, fontSize = 12, wordWrap = true, normal = { textColor = new Color32(226, 234, 244, 255) } };
            // The status, muted and error styles copy _bodyStyle's font and wrapping, so
            // _bodyStyle must be built before them.
            _statusStyle = new GUIStyle(_bodyStyle)
            { fontSize = 11, normal = { textColor = new Color32(142, 174, 204, 255) } };
            _mutedStyle = new GUIStyle(_bodyStyle)
            { alignment = TextAnchor.MiddleRight, normal = { textColor = new Color32(168, 188, 210, 255) } };
            _errorStyle = new GUIStyle(_bodyStyle)
            { wordWrap = true, normal = { textColor = new Color32(242, 132, 132, 255) } };
            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                font = _font, fontSize = 12, fixedHeight = 26,
                normal = { background = _panelTex, textColor = new Color32(216, 228, 242, 255) },
                hover = { background = _hoverTex, textColor = Color.white },
                active = { background = _accentTex, textColor = Color.white }
            };
            // The selected and close styles derive from _buttonStyle, so _buttonStyle must be
            // built first.
            _selectedButtonStyle = new GUIStyle(_buttonStyle)
            { fontStyle = FontStyle.Bold, normal = { background = _accentTex, textColor = Color.white } };
            _closeButtonStyle = new GUIStyle(_buttonStyle)
            { fontSize = 14, fontStyle = FontStyle.Bold, fixedHeight = 24 };
        }

        private static Texture2D SolidTexture(Color32 color)
        {
            // HideAndDontSave keeps the 1x1 texture from being saved or unloaded with scenes,
            // which is why Dispose destroys it explicitly.
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixel(0, 0, color);
            // No mipmaps are updated, and the texture is marked no longer readable, which frees
            // its CPU-side pixel copy.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Unity objects test false when null or destroyed, so fields never created by EnsureStyles
        /// are skipped. GUIStyles are not Unity objects and are not destroyed here.
        /// </summary>
        public void Dispose()
        {
            IsOpen = false;
            if (_font) UnityEngine.Object.Destroy(_font);
            if (_panelTex) UnityEngine.Object.Destroy(_panelTex);
            if (_cardTex) UnityEngine.Object.Destroy(_cardTex);
            if (_accentTex) UnityEngine.Object.Destroy(_accentTex);
            if (_hoverTex) UnityEngine.Object.Destroy(_hoverTex);
        }
    }
}
