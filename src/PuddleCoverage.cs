using System;
using UnityEngine;

namespace TSDynamicWeatherEffects
{
    /// <summary>
    /// A camera-following 48x48 coverage texture: each texel stores the two
    /// surface heights sampled for its board column, and columns not yet
    /// sampled hold a value every height test fails. The grid snaps to 4m
    /// anchors. Sampling fills a few new columns a frame, nearest to the
    /// centre first; once nothing is left to fill it re-tests two columns a
    /// frame so edits heal over time. The texture is uploaded at most every
    /// 0.16 seconds unless the grid moved.
    /// </summary>
    internal sealed class PuddleCoverage : IDisposable
    {
        private struct Cell
        {
            public Vector2Int Position;
            public Vector2 Heights;
            public bool Sampled;
        }

        /// <summary>
        /// This lies far below any board surface, so every height test against it fails.
        /// </summary>
        public static readonly Vector2 NoSurface = new Vector2(-1e6f, -1e6f);

        private const int Side = 48;
        private const int FillSamplesPerFrame = 12;
        private const int TrickleVerifyPerFrame = 2;
        private const int AnchorStep = 4;
        private const float UploadInterval = 0.16f;
        private readonly Cell[] _cache = new Cell[Side * Side];
        private readonly Vector2[] _pixels = new Vector2[Side * Side];
        private readonly Vector2Int[] _scanOrder = MakeScanOrder();
        private Vector2Int _origin;
        private Vector2Int _anchor;
        private int _fillCursor;
        private int _verifyCursor;
        private float _nextUpload;
        private bool _placed;
        private bool _dirty;

        public Texture2D Texture { get; }
        /// <summary>
        /// The region is the grid origin in metres in xy, the side (48) in z and its reciprocal in
        /// w.
        /// </summary>
        public Vector4 Region => new Vector4(_origin.x, _origin.y, Side, 1f / Side);

        public PuddleCoverage()
        {
            // Without RGFloat support, Texture stays null and Update does nothing.
            if (!SystemInfo.SupportsTextureFormat(TextureFormat.RGFloat)) return;
            // Linear (the last argument) keeps heights free of colour conversion. Point filtering
            // keeps neighbouring columns from blending.
            Texture = new Texture2D(Side, Side, TextureFormat.RGFloat, false, true)
            {
                // Kept out of scene saving and unloading; Dispose() alone owns
                // its lifetime.
                name = "Rain exposed tiles",
                hideFlags = HideFlags.DontSave,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
        }

        private static Vector2Int[] MakeScanOrder()
        {
            var order = new Vector2Int[Side * Side];
            for (var i = 0; i < order.Length; i++) order[i] = new Vector2Int(i % Side, i / Side);
            // Sorting by squared distance from (24, 24) makes the fill grow outward from the
            // centre.
            Array.Sort(order, (a, b) =>
            {
                var da = a - new Vector2Int(Side / 2, Side / 2);
                return da.sqrMagnitude.CompareTo((b - new Vector2Int(Side / 2, Side / 2)).sqrMagnitude);
            });
            return order;
        }

        public void Update(Vector3 focus, Func<float, float, Vector2> sample)
        {
            if (Texture == null) return;
            var now = Time.unscaledTime;
            var anchor = new Vector2Int(
                Mathf.FloorToInt(focus.x / AnchorStep) * AnchorStep,
                Mathf.FloorToInt(focus.z / AnchorStep) * AnchorStep);
            var moved = !_placed || anchor != _anchor;
            if (moved)
            {
                _anchor = anchor;
                // The anchor sits at the centre of a 48m window of 1m columns.
                _origin = anchor - new Vector2Int(24, 24);
                // Filling restarts from the centre. The cache is indexed by world position modulo
                // 48, so columns still inside the window keep their data and mainly the newly
                // exposed strip needs samples.
                _fillCursor = 0;
                _placed = true;
                _dirty = true;
            }

            var filled = 0;
            // The seen counter limits the work to one pass per frame, so a fully filled grid costs
            // at most 2304 checks and no samples.
            for (var seen = 0; seen < _scanOrder.Length && filled < FillSamplesPerFrame; seen++)
            {
                var position = _origin + _scanOrder[_fillCursor];
                _fillCursor = (_fillCursor + 1) % _scanOrder.Length;
                ref var cell = ref At(position);
                // A slot can hold a column from an earlier window that wrapped onto it. The stored
                // position tells them apart.
                if (cell.Sampled && cell.Position == position) continue;

                var heights = sample(position.x + 0.5f, position.y + 0.5f);
                cell = new Cell { Position = position, Heights = heights, Sampled = true };
                _dirty = true;
                filled++;
            }

            // Once nothing is left to fill, re-test two columns a frame and
            // mark the grid dirty only where the heights changed.
            if (filled == 0)
            {
                for (var step = 0; step < TrickleVerifyPerFrame; step++)
                {
                    var position = _origin + _scanOrder[_verifyCursor];
                    _verifyCursor = (_verifyCursor + 1) % _scanOrder.Length;
                    ref var cell = ref At(position);
                    // A verify always samples, even when the heights turn out unchanged.
                    var heights = sample(position.x + 0.5f, position.y + 0.5f);
                    if (cell.Sampled && cell.Position == position && SameHeights(cell.Heights, heights)) continue;
                    cell = new Cell { Position = position, Heights = heights, Sampled = true };
                    _dirty = true;
                }
            }

            // Uploads are throttled to every 0.16s, but a move uploads at once so the texture
            // matches Region.
            if (!_dirty || (!moved && now < _nextUpload)) return;
            for (var i = 0; i < _pixels.Length; i++)
            {
                var position = _origin + new Vector2Int(i % Side, i / Side);
                ref var cell = ref At(position);
                _pixels[i] = cell.Sampled && cell.Position == position
                    ? cell.Heights
                    : NoSurface;
            }
            Texture.SetPixelData(_pixels, 0);
            // The texture keeps its CPU copy and gets no mipmaps, so SetPixelData can write it
            // again next time.
            Texture.Apply(false, false);
            _nextUpload = now + UploadInterval;
            _dirty = false;
        }

        public void Clear()
        {
            if (!_placed) return;
            Array.Clear(_cache, 0, _cache.Length);
            // Clearing _placed makes the next Update act as a move, which re-anchors and restarts
            // the fill.
            _placed = false;
            _dirty = false;
        }

        private static bool SameHeights(Vector2 a, Vector2 b)
        {
            // Judge the grid by visible change (two millimetres), not bit identity.
            return Mathf.Abs(a.x - b.x) <= 0.002f && Mathf.Abs(a.y - b.y) <= 0.002f;
        }

        private ref Cell At(Vector2Int position)
        {
            return ref _cache[Modulo(position.y) * Side + Modulo(position.x)];
        }

        private static int Modulo(int value)
        {
            // This keeps negative coordinates in range. For example, -1 % 48 = -1, then (-1 + 48)
            // % 48 = 47.
            return (value % Side + Side) % Side;
        }

        public void Dispose()
        {
            // Unity destroys the texture at the end of the frame.
            if (Texture != null) UnityEngine.Object.Destroy(Texture);
        }
    }
}
