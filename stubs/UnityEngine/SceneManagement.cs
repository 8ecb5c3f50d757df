// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode) and
// UnityEngine.Events.UnityAction. A scene is a name and a handle; loading one destroys the old
// scene's objects (not those kept with DontDestroyOnLoad), builds the new ones, then fires
// sceneLoaded.
using System;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public readonly struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }
        internal int handle { get; }
        public string name { get; }
        public bool IsValid() => handle != 0;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene other && Equals(other);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        internal static readonly Scene DontDestroyOnLoadScene = new Scene(-1, "DontDestroyOnLoad");
        private static Scene _active;
        private static int _handles;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => _active;

        internal static void Reset()
        {
            sceneLoaded = null;
            sceneUnloaded = null;
            _active = new Scene(++_handles, "Startup");
        }

        /// <summary>
        /// Load swaps scenes at once, inside the call, and always reports LoadSceneMode.Single,
        /// whereas Unity's SceneManager.LoadScene finishes on a later frame and can also load
        /// additively.
        /// </summary>
        internal static Scene Load(string name, Action build)
        {
            var old = _active;
            foreach (var go in GameObject.All.Where(g => g.scene == old && g.transform.parent is null).ToList()) Object.Destroy(go);
            sceneUnloaded?.Invoke(old);
            _active = new Scene(++_handles, name);
            build?.Invoke();
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
            return _active;
        }
    }
}
