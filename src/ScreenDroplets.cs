/*
 * Simulates up to 22 raindrops running down the lens and writes them into one dynamic mesh, four
 * vertices per drop. Update ages, spawns and moves the drops, packs each visible one into the next
 * free quad, and narrows the submesh to that many quads, so stale quads past it are never drawn. A
 * shared presence level fades all drops in and out with the rain strength.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace TSDynamicWeatherEffects
{
    /// <summary>
    /// Gameplay-driven screen droplets. Its two per-vertex attributes carry
    /// full-screen NDC and lens-local quad coordinates.
    /// </summary>
    internal sealed class ScreenDroplets : IDisposable
    {
        private const int Capacity = 22;
        private const float SpawnThreshold = 0.005f;

        private readonly System.Random _random;
        private readonly Vector3[] _vertices = new Vector3[Capacity * 4];
        private readonly Vector4[] _shape = new Vector4[Capacity * 4];
        private readonly Drop[] _drops = new Drop[Capacity];
        private int _count;
        private int _meshCount;
        private float _presence;
        /// <summary>
        /// Seconds until the next spawn; a fresh start uses 0.22 so the first drop appears shortly
        /// after rain begins.
        /// </summary>
        private float _untilSpawn = 0.22f;

        public Mesh Mesh { get; private set; }
        public int ActiveCount => _count;

        public ScreenDroplets(System.Random random = null, bool createMesh = true)
        {
            _random = random ?? new System.Random();
            if (createMesh) InitMesh();
        }

        // Nothing in Mesh is evaluated until initialization actually runs. A headless
        // editor test therefore does not need a Unity player/native mesh subsystem.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InitMesh()
        {
            Mesh = new Mesh { name = "TaleSpire screen droplets", hideFlags = HideFlags.DontSave };
            Mesh.MarkDynamic();
            // Fixed bounds cover the -1..1 square the vertices are written in, so bounds are never
            // recalculated.
            Mesh.bounds = new Bounds(Vector3.zero, new Vector3(2f, 2f, 1f));
            var indices = new int[Capacity * 6];
            for (int i = 0; i < Capacity; i++)
            {
                int vertex = i * 4, index = i * 6;
                // Each quad is two triangles, (0,2,1) and (1,2,3), over the bottom-left,
                // bottom-right, top-left and top-right corners as WriteQuad writes them.
                indices[index] = vertex;
                indices[index + 1] = vertex + 2;
                indices[index + 2] = vertex + 1;
                indices[index + 3] = vertex + 1;
                indices[index + 4] = vertex + 2;
                indices[index + 5] = vertex + 3;
            }
            Mesh.SetVertices(_vertices, 0, _vertices.Length, MeshUpdateFlags.DontRecalculateBounds);
            Mesh.SetUVs(0, _shape, 0, _shape.Length, MeshUpdateFlags.DontRecalculateBounds);
            Mesh.SetTriangles(indices, 0, false);
            // Set to Capacity so the call below is not skipped and shrinks the full-size submesh
            // to zero quads.
            _meshCount = Capacity;
            SetVisibleCount(0);
        }

        /// <summary>Advances active drops and returns whether the render path should record.</summary>
        public bool Update(float seconds, float spawnRain, float aspect)
        {
            bool spawning = spawnRain > SpawnThreshold;
            // Presence moves toward the square root of the rain, rising at 1.8 per second and
            // falling at 0.42 per second; spawnRain 0.25 aims at 0.5.
            float target = spawning ? Mathf.Clamp01(Mathf.Sqrt(spawnRain)) : 0f;
            float approach = target > _presence ? 1.8f : 0.42f;
            _presence = Mathf.MoveTowards(_presence, target, seconds * approach);
            // With no spawning and either no drops or presence near zero, all drops are cleared at
            // once and false is returned.
            if (!spawning && (_count == 0 || _presence <= 0.001f))
            {
                ClearImmediate();
                return false;
            }

            if (spawning)
            {
                // Heavier rain drains the timer faster, from 0.45× to 1.15× real time. One long
                // frame can spawn several drops, and when the pool is full the spawn is dropped
                // but the timer still advances.
                _untilSpawn -= seconds * Mathf.Lerp(0.45f, 1.15f, Mathf.Clamp01(spawnRain));
                while (_untilSpawn <= 0f)
                {
                    if (_count < Capacity) _drops[_count++] = NewDrop();
                    _untilSpawn += Range(0.28f, 0.62f);
                }
            }

            int visible = 0;
            float lifeSpeed = spawning ? 1f : 1.55f;
            for (int i = 0; i < _count;)
            {
                ref Drop drop = ref _drops[i];
                drop.Age += seconds * lifeSpeed;
                if (drop.Age >= drop.Life)
                {
                    // Swap-remove: the last drop moves into slot i and i is not advanced, so that
                    // drop is still aged exactly once this frame.
                    _drops[i] = _drops[--_count];
                    continue;
                }
                // A drop holds still for Hold seconds and then slides; at a slide of 1.1 s, fall
                // is 1.1 × (0.38 + 0.62 × 0.5) ≈ 0.76, scaled by Speed for the drop in UV.
                float slide = Mathf.Max(0f, drop.Age - drop.Hold);
                // Slow start, then gravity builds.
                float fall = slide * (0.38f + 0.62f * Mathf.Clamp01(slide / 2.2f));
                float wobble = slide > 0f ? Mathf.Sin(slide * 5f + drop.WobblePhase) * 0.0011f : 0f;
                Vector2 uv = drop.Origin + new Vector2(slide * drop.Drift + wobble, -fall * drop.Speed);
                // Fades in over the first 0.25 s and out over the last 1.1 s of life.
                float enter = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(drop.Age / 0.25f));
                float leave = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((drop.Life - drop.Age) / 1.1f));
                float opacity = _presence * enter * leave;
                // Faint drops and drops that slid below the screen edge are not drawn but stay
                // alive until their Life runs out.
                if (opacity > 0.002f && uv.y > -0.04f)
                {
                    float stretch = drop.Stretch + 0.16f * Mathf.Clamp01(slide / 2f);
                    WriteQuad(visible++, uv, drop.Radius * Mathf.Lerp(0.78f, 1f, enter), stretch, opacity, aspect);
                }
                i++;
            }
            // Vertex data is uploaded only when something is visible, but the submesh is resized
            // even when nothing is.
            if (visible > 0 && Mesh is not null) UploadMeshChannels();
            SetVisibleCount(visible);
            return visible > 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void UploadMeshChannels()
        {
            const MeshUpdateFlags flags = MeshUpdateFlags.DontRecalculateBounds;
            Mesh.SetVertices(_vertices, 0, _vertices.Length, flags);
            Mesh.SetUVs(0, _shape, 0, _shape.Length, flags);
        }

        // Native mesh touch only when the live count changes, not on every spawn.
        private void SetVisibleCount(int count)
        {
            if (_meshCount == count || Mesh is null) return;
            ApplySubMesh(count);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ApplySubMesh(int count)
        {
            // Visible quads are packed at the front, so the submesh covers the first count×6
            // indices and count×4 vertices.
            var descriptor = new SubMeshDescriptor(0, count * 6)
            {
                bounds = Mesh.bounds,
                vertexCount = count * 4,
            };
            Mesh.SetSubMesh(0, descriptor, MeshUpdateFlags.DontRecalculateBounds);
            _meshCount = count;
        }

        private Drop NewDrop()
        {
            // About one drop in four is a bead: larger, longer-lived, held for a shorter time and
            // sliding faster.
            bool bead = _random.NextDouble() < 0.24;
            return new Drop
            {
                Origin = new Vector2(Range(0.04f, 0.96f), Range(0.14f, 0.95f)),
                Life = bead ? Range(3.8f, 5.6f) : Range(2.8f, 4.6f),
                Radius = bead ? Range(0.0072f, 0.0104f) : Range(0.0038f, 0.0068f),
                Stretch = bead ? Range(1.04f, 1.24f) : Range(0.96f, 1.14f),
                Hold = bead ? Range(0.35f, 0.95f) : Range(0.55f, 1.45f),
                Speed = bead ? Range(0.016f, 0.034f) : Range(0.006f, 0.016f),
                Drift = Range(-0.0018f, 0.0018f),
                WobblePhase = Range(0f, Mathf.PI * 2f),
            };
        }

        private float Range(float from, float to) => from + (to - from) * (float)_random.NextDouble();

        private void WriteQuad(int index, Vector2 center, float radius, float stretch, float opacity, float aspect)
        {
            // Width is divided by aspect so the drop is round on screen; at aspect 1.78, a radius
            // of 0.005 gives a half width of about 0.0028 of the screen.
            Vector2 size = new(radius / aspect, radius * stretch);
            int vertex = index * 4;
            SetCorner(vertex, center, size, -1f, -1f, opacity);
            SetCorner(vertex + 1, center, size, 1f, -1f, opacity);
            SetCorner(vertex + 2, center, size, -1f, 1f, opacity);
            SetCorner(vertex + 3, center, size, 1f, 1f, opacity);
        }

        private void SetCorner(int index, Vector2 center, Vector2 size, float x, float y, float opacity)
        {
            // Screen UV 0..1 maps to -1..1; the second channel carries the corner signs, the half
            // height and the opacity.
            _vertices[index] = new Vector3(2f * (center.x + x * size.x) - 1f, 2f * (center.y + y * size.y) - 1f, 0f);
            _shape[index] = new Vector4(x, y, size.y, opacity);
        }

        public void ClearImmediate()
        {
            _count = 0;
            _presence = 0f;
            // The vertex arrays are left as they are, and the zero-quad submesh hides them.
            _untilSpawn = 0.22f;
            SetVisibleCount(0);
        }

        public void Dispose()
        {
            if (Mesh != null) UnityEngine.Object.Destroy(Mesh);
        }

        private struct Drop
        {
            public Vector2 Origin;
            public float Age;
            public float Life;
            public float Radius;
            public float Stretch;
            public float Hold;
            // UV lens-local units per second.
            public float Speed;
            public float Drift;
            public float WobblePhase;
        }
    }
}
