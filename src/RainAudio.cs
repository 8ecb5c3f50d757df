/*
 * Drives three looping, non-spatial AudioSources on the owner object, one for each rain tier,
 * using the game's ambient music entries that WeatherPresets.RainTrackTier maps to a tier. Update
 * looks up the tracks, retrying every four seconds until the moderate tier is found. It takes
 * per-tier weights from the weather frame, moves the share of any unusable light or heavy tier
 * onto moderate, and passes each tier a target volume to UpdateTrack. UpdateTrack starts an
 * asynchronous clip fetch through ContentManager, polls it on later calls and starts playback once
 * the clip arrives. Two failures idle a tier until AllowRetry resets the counters.
 */
using System;
using Bounce.Singletons;
using TaleSpire.Atmosphere;
using TaleSpire.ContentManagement;
using Unity.Collections;
using UnityEngine;

namespace TSDynamicWeatherEffects
{
    /// <summary>
    /// Plays rain audio in three tiers (light, moderate, heavy) using the game's
    /// own ambient tracks, found by name and fetched through the game's content
    /// manager. Each tier's volume follows the weather frame, scaled by the
    /// ambient volume and the user volume and lowered when sheltered. While the
    /// board's ambient track is already one of these rain tracks, every source
    /// stops.
    /// </summary>
    internal sealed class RainAudio : IDisposable
    {
        private readonly GameObject _owner;
        /// <summary>
        /// Time before which FindTracks will not run again.
        /// </summary>
        private float _retry;
        /// <summary>
        /// Index 0 is light, 1 moderate and 2 heavy, matching the x, y and z of the weights vector
        /// in Update.
        /// </summary>
        private readonly Track[] _tracks = new Track[3];

        private AudioSource CreateSource()
        {
            var source = _owner.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            // A spatialBlend of 0 makes the source fully 2D, so its loudness does not depend on
            // where the listener is.
            source.spatialBlend = 0f;
            // Starts silent; UpdateTrack raises the volume gradually.
            source.volume = 0f;
            // Route through the same mixer group as the atmosphere's own sources.
            if (SimpleSingletonBehaviour<AtmosphereManager>.HasInstance)
            {
                var atmosphereSources = SimpleSingletonBehaviour<AtmosphereManager>.Instance.GetComponents<AudioSource>();
                if (atmosphereSources.Length > 0) source.outputAudioMixerGroup = atmosphereSources[0].outputAudioMixerGroup;
            }
            return source;
        }

        public RainAudio(GameObject owner)
        {
            _owner = owner;
        }

        /// <param name="userVolume">User volume scale, clamped to at most 1.5.</param>
        public void Update(in WeatherFrame frame, int nextTier, bool sheltered, float userVolume)
        {
            // A muted user volume, or a missing asset database or atmosphere manager, stops every
            // tier, which also abandons any pending fetches.
            if (userVolume <= 0.001f
                || !SimpleSingletonBehaviour<TaleSpire.ContentManagement.AssetDb>.HasInstance
                || !SimpleSingletonBehaviour<AtmosphereManager>.HasInstance) { Stop(); return; }

            // The search repeats only until tier 1 is found; a light or heavy tier still missing
            // after that is never searched for again and folds onto moderate below.
            if (!_tracks[1].Found && Time.unscaledTime >= _retry)
            {
                _retry = Time.unscaledTime + 4f;
                FindTracks();
            }

            var data = AtmosphereManager.GetCurrentReferenceData();
            // Without reference data the sources keep their current state and volume for this
            // frame.
            if (data == null) return;

            foreach (var track in _tracks)
            {
                // The board already plays this rain track as its ambient music, so every tier
                // stops instead of playing alongside it.
                if (track.Found && data.AmbientMusic.Equals(track.Id))
                {
                    Stop();
                    return;
                }
            }

            var weights = new Vector3(
                frame.RainVolume(Intensity.Light),
                frame.RainVolume(Intensity.Moderate),
                frame.RainVolume(Intensity.Heavy));

            // A tier that is missing or keeps failing folds its share onto the
            // moderate tier.
            for (var tier = 0; tier < _tracks.Length; tier++)
            {
                // Moderate is the fallback tier and is never folded away.
                if (tier == 1) continue;
                if (_tracks[tier].Found && _tracks[tier].Failures < 2) continue;
                // Example: weights (0.4, 0.6, 0) with the light tier unusable become (0, 1.0, 0).
                weights.y += weights[tier];
                weights[tier] = 0f;
                // If the upcoming tier was folded, the moderate source is kept ready in its place.
                if (nextTier == tier) nextTier = 1;
            }

            // A negative ambient volume counts as 0.25. Example: ambient 0.8 and user volume 1.5
            // give 1.2, which is clamped to 1 and becomes 0.32 when sheltered.
            var baseVolume = Mathf.Clamp01((data.AmbientVolume < 0f ? 0.25f : Mathf.Clamp01(data.AmbientVolume)) * Mathf.Clamp(userVolume, 0f, 1.5f)) * (sheltered ? 0.32f : 1f);
            for (var tier = 0; tier < _tracks.Length; tier++)
            {
                if (!_tracks[tier].Found) continue;
                // A tier stays loaded while it has weight or is the next tier, so its clip is
                // ready before the weather reaches it.
                UpdateTrack(ref _tracks[tier], weights[tier] * baseVolume, tier == nextTier || weights[tier] > 0f);
            }
        }

        private void UpdateTrack(ref Track track, float volume, bool needed)
        {
            // An unneeded tier drops its clip and any pending fetch, so it fetches again the next
            // time it is needed.
            if (!needed) { StopTrack(ref track); return; }
            // After two failures the tier stays idle until AllowRetry; between failures it waits
            // until RetryAt.
            if (track.Failures >= 2 || Time.unscaledTime < track.RetryAt) return;
            if (track.Source == null) track.Source = CreateSource();

            if (track.Source.clip == null && !track.Fetch.IsCreated)
            {
                var address = track.ClipAddress;
                // A retry, with Failures above zero, passes true as the second argument; if no
                // fetch is created, the attempt counts as a failure.
                track.Fetch = ContentManager.FetchAudioClip(ref address, track.Failures > 0);
                if (!track.Fetch.IsCreated) { MarkFailure(ref track); return; }
            }

            if (track.Fetch.IsCreated && track.Source.clip == null)
            {
                var state = ContentManager.TryGetAudioClip(track.Fetch, out _, out _, out var clip, out _);
                if (state == FetchState.Success)
                {
                    // Clearing the key marks the fetch as consumed, so later calls neither fetch
                    // again nor poll.
                    track.Fetch = default;
                    track.Source.clip = clip;
                    if (clip != null)
                    {
                        track.Source.Play();
                        track.Failures = 0;
                    }
                    else
                    {
                        MarkFailure(ref track);
                    }
                }
                else if (state == FetchState.None || state == FetchState.Failed)
                {
                    // A None or Failed state abandons the fetch and counts a failure; any other
                    // state is polled again on a later call.
                    ContentManager.AbandonFetch(ref track.Fetch);
                    MarkFailure(ref track);
                }
            }

            // The volume moves at most one unit per second of unscaled time, so tier changes fade
            // instead of jumping; for example, going from 0 to 0.5 takes half a second.
            track.Source.volume = Mathf.MoveTowards(track.Source.volume, volume, Time.unscaledDeltaTime);
        }

        private static void MarkFailure(ref Track track)
        {
            track.Failures++;
            track.RetryAt = Time.unscaledTime + 4f;
            // The warning is logged only when the count first reaches two, not on every later
            // failure.
            if (track.Failures == 2) Debug.LogWarning("TSDynamicWeatherEffects: the game could not load the rain audio after retrying.");
        }

        private void FindTracks()
        {
            var registry = InternalPackManager.Music;
            if (!registry.IsCreated) return;
            // The using block releases the temporary key and value arrays.
            using (var views = registry.GetKeyValueArrays(Allocator.Temp))
            {
                for (var i = 0; i < views.Keys.Length; i++)
                {
                    var view = views.Values[i];
                    ref var data = ref view.Value;
                    if (data.Kind != Bounce.TaleSpire.AssetManagement.MusicDataV0.MusicKind.Ambient) continue;
                    var tier = WeatherPresets.RainTrackTier(data.Name.GetString());
                    // Names that map to no tier give a negative value and are skipped; the first
                    // matching entry for each tier wins.
                    if (tier < 0 || _tracks[tier].Found) continue;
                    _tracks[tier].Found = true;
                    _tracks[tier].Id = views.Keys[i];
                    _tracks[tier].ClipAddress = data.Address;
                }
            }
        }

        public void AllowRetry()
        {
            for (var tier = 0; tier < _tracks.Length; tier++)
            {
                // Zeroing RetryAt lets the next Update try at once.
                _tracks[tier].Failures = 0;
                _tracks[tier].RetryAt = 0f;
            }
        }

        public void Stop()
        {
            for (var tier = 0; tier < _tracks.Length; tier++) StopTrack(ref _tracks[tier]);
        }

        private static void StopTrack(ref Track track)
        {
            // A source that is already stopped and silent is left as it is.
            if (track.Source != null && (track.Source.clip != null || track.Source.volume != 0f))
            {
                if (track.Source.isPlaying) track.Source.Stop();
                track.Source.clip = null;
                track.Source.volume = 0f;
            }
            // A pending fetch is abandoned so its slot is released.
            if (track.Fetch.IsCreated) ContentManager.AbandonFetch(ref track.Fetch);
            track.Fetch = default;
        }

        public void Dispose()
        {
            Stop();
            for (var tier = 0; tier < _tracks.Length; tier++)
            {
                if (_tracks[tier].Source != null)
                {
                    // Destroys only the AudioSource component, not the owner object.
                    UnityEngine.Object.Destroy(_tracks[tier].Source);
                    _tracks[tier].Source = null;
                }
            }
        }

        private struct Track
        {
            /// <summary>
            /// Set by FindTracks: Id is compared with the board's ambient music, and ClipAddress is
            /// what gets fetched.
            /// </summary>
            public bool Found;
            public InternedContentAddress Id;
            public ContentAddress.Packed ClipAddress;
            public AudioSource Source;
            public ContentManager.FetchKey Fetch;
            public int Failures;
            public float RetryAt;
        }
    }
}
