// Stand-in for UnityEngine's player loop and its small services: Time, Input, KeyCode, Screen,
// Debug, LayerMask and SystemInfo. Engine is the stand-in's own driver (not a Unity API): the
// example and the tests reset the engine, step frames and read the log through it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<string> LogLines = new List<string>();

        /// <summary>Forgets every object, subscriber and setting, as a fresh start of the game.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.All)
            {
                go.destroyed = true;
                foreach (var component in go.Components) component.destroyed = true;
            }
            GameObject.All.Clear();
            LogLines.Clear();
            Time.Now = 0;
            Time.Delta = 0f;
            Input.Release();
            GUI.Reset();
            Camera.onPreRender = null;
            Shader.ResetGlobals();
            RenderSettings.Reset();
            ParticleSystem.Reset();
            SceneManager.Reset();
            GameStandIns.Reset();
        }

        /// <summary>One frame, in Unity's order.</summary>
        public static void Step(double seconds)
        {
            Time.Now += seconds;
            Time.Delta = (float)seconds;
            Run("Update");
            ParticleSystem.SimulateAll((float)seconds);
            Run("LateUpdate");
            foreach (var camera in Object.FindObjectsOfType<Camera>(false).Where(c => c.isActiveAndEnabled))
            {
                Camera.onPreRender?.Invoke(camera);
            }
            GUI.RunFrame(() => Run("OnGUI"));
            Input.Release();
        }

        private static void Run(string message)
        {
            var behaviours = GameObject.All.SelectMany(g => g.Components.OfType<MonoBehaviour>())
                .Where(b => b.HasMessage(message))
                .OrderBy(b => b.ExecutionOrder).ThenBy(b => b.CreationIndex).ToList();
            foreach (var behaviour in behaviours)
            {
                if (behaviour.isActiveAndEnabled && behaviour.Awoken) behaviour.Send(message);
            }
        }

        /// <summary>Loads a scene: the old scene's objects go, <paramref name="build"/> makes the new ones.</summary>
        public static Scene LoadScene(string name, Action build = null) => SceneManager.Load(name, build);

        /// <summary>Holds the modifiers and presses the key for the next frame.</summary>
        public static void PressKeys(KeyCode key, params KeyCode[] modifiers) => Input.Press(key, modifiers);

        /// <summary>Aims a click at the control with this label during the next frame.</summary>
        public static void Click(string label) => GUI.PendingClick = label;

        /// <summary>Moves the slider to this value during the next frame.</summary>
        public static void Slide(float value) => GUI.PendingSlide = value;

        /// <summary>Whether the last frame's click or slide reached a control.</summary>
        public static bool InputReachedControl => GUI.InputUsed;

        /// <summary>The window as drawn in the last frame, one line a control.</summary>
        public static IReadOnlyList<string> DrawnWindow => GUI.Drawn;

        public static void Log(string level, string source, object message) => LogLines.Add($"[{level}:{source}] {message}");

        public static string[] TakeLog()
        {
            var lines = LogLines.ToArray();
            LogLines.Clear();
            return lines;
        }
    }

    public static class Time
    {
        internal static double Now;
        internal static float Delta;
        public static float unscaledTime => (float)Now;
        public static double unscaledTimeAsDouble => Now;
        public static float unscaledDeltaTime => Delta;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static KeyCode _down;

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && key == _down;

        internal static void Press(KeyCode key, KeyCode[] modifiers)
        {
            Held.Clear();
            Held.UnionWith(modifiers);
            Held.Add(key);
            _down = key;
        }

        internal static void Release()
        {
            Held.Clear();
            _down = KeyCode.None;
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Engine.Log("Warning", "Unity Log", message);
        public static void LogException(Exception exception) => Engine.Log("Error", "Unity Log", exception);
    }

    public struct LayerMask
    {
        private static readonly string[] BuiltIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        public static int NameToLayer(string layerName) => layerName is null ? -1 : Array.IndexOf(BuiltIn, layerName);
    }

    public static class SystemInfo
    {
        public static bool SupportsTextureFormat(TextureFormat format) => true;

        public static Experimental.Rendering.GraphicsFormat GetGraphicsFormat(Experimental.Rendering.DefaultFormat format) =>
            format == Experimental.Rendering.DefaultFormat.HDR
                ? Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat
                : Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB;
    }
}
