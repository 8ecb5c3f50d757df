using System;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TSDynamicWeatherEffects
{
    // Adds this mod to the white text in the bottom-right corner of the login
    // screen, never replacing what the game or another mod wrote there.
    internal sealed class LoginModBadge : IDisposable
    {
        private const string LoginScene = "Login";
        private const string TargetObjectName = "Copyright Text";

        private readonly string _name;
        private readonly string _version;
        private readonly ManualLogSource _log;
        private TMP_Text _target;
        private bool _addedHeader;

        public LoginModBadge(string modName, string modVersion, ManualLogSource log)
        {
            _name = modName;
            _version = modVersion;
            _log = log;
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            // The already active scene raises no sceneLoaded event for this instance, so it is
            // checked once here.
            Apply(SceneManager.GetActiveScene());
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode) { Apply(scene); }

        private void OnSceneUnloaded(Scene scene)
        {
            if (scene.name != LoginScene) return;
            // After this, Dispose does nothing for a scene that is gone, and a fresh load of the
            // login scene applies the badge again.
            _target = null;
            _addedHeader = false;
        }

        private void Apply(Scene scene)
        {
            if (!scene.IsValid() || scene.name != LoginScene) return;
            try
            {
                // The true argument includes inactive objects, so the text is found even while its
                // GameObject is disabled.
                foreach (var candidate in UnityEngine.Object.FindObjectsOfType<TMP_Text>(true))
                {
                    // Match the exact object only. A loose substring match would let
                    // any other mod's text caption in the scene absorb the badge.
                    if (candidate == null || candidate.name != TargetObjectName || candidate.gameObject.scene != scene) continue;
                    // modified is false when a line for this mod name is already present; the
                    // instance then records nothing and Dispose leaves the text alone.
                    var updated = LoginModListFormatter.Append(candidate.text, _name, _version, out var addedHeader, out var modified);
                    if (modified)
                    {
                        _target = candidate;
                        _addedHeader = addedHeader;
                        candidate.text = updated;
                    }
                    // Stops at the first matching object, whether or not its text was changed.
                    break;
                }
            }
            catch (Exception e)
            {
                _log?.LogWarning("Could not register login screen mod badge: " + e.Message);
            }
        }

        // Only ever remove the exact line we added.
        public void Dispose()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            // There is nothing to undo if Apply never changed a text, or if the login scene has
            // since unloaded.
            if (_target == null) return;
            try
            {
                var updated = LoginModListFormatter.Remove(_target.text, _name, _version, _addedHeader);
                // The assignment is skipped when Remove found nothing, so the text component is
                // left untouched.
                if (!string.Equals(_target.text, updated, StringComparison.Ordinal)) _target.text = updated;
            }
            catch (Exception e)
            {
                _log?.LogWarning("Could not remove login screen mod badge: " + e.Message);
            }
            _target = null;
            _addedHeader = false;
        }
    }
}
