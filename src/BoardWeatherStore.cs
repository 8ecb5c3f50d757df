/*
 * Keeps each board's weather state in a map keyed by board id, loaded lazily from a line-based
 * text file and rewritten in full after every change. GetOrDefault and Save both call EnsureLoaded
 * first, so the map is filled from disk before it is read or overwritten. The empty Guid is never
 * stored and always reads as the default state. Each record is one line of five pipe-separated
 * fields: id, mode, tier, wind and a packed flag byte, with numbers written and parsed in
 * invariant culture. Read and write errors go to the optional warn callback instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TSDynamicWeatherEffects
{
    /// <summary>
    /// Remembers each board's weather in a small file so revisiting a board
    /// starts where it was left.
    /// </summary>
    internal sealed class BoardWeatherStore
    {
        /// <summary>
        /// Written as the first line of every save; on load, a line equal to it is skipped like a
        /// blank line or a "#" comment.
        /// </summary>
        private const string Header = "TSDynamicWeatherBoardsV1";

        public BoardWeatherStore(string filePath, Action<string> warn = null)
        {
            _filePath = filePath;
            _warn = warn;
        }

        private readonly string _filePath;
        private readonly Action<string> _warn;
        /// <summary>
        /// In-memory copy of every known board; each save writes all of them, not just the board
        /// that changed.
        /// </summary>
        private readonly Dictionary<Guid, WeatherState> _boards = new Dictionary<Guid, WeatherState>();
        /// <summary>
        /// Set before the read is attempted, so a missing or unreadable file is tried only once per
        /// instance and later calls work from whatever was loaded.
        /// </summary>
        private bool _loaded;

        public WeatherState GetOrDefault(Guid board)
        {
            if (board == Guid.Empty) return WeatherState.Default;
            EnsureLoaded();
            return _boards.TryGetValue(board, out var state) ? state : WeatherState.Default;
        }

        public void Save(Guid board, WeatherState state)
        {
            if (board == Guid.Empty) return;
            EnsureLoaded();
            // An unchanged state returns early and skips the full rewrite of the file.
            if (_boards.TryGetValue(board, out var prior) && prior == state) return;

            _boards[board] = state;
            FlushToDisk();
        }

        // A partial record fails to parse and that one line is dropped while
        // the rest survive.
        private void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            if (string.IsNullOrEmpty(_filePath) || !File.Exists(_filePath)) return;

            try
            {
                var lines = File.ReadAllLines(_filePath, Encoding.UTF8);
                foreach (var raw in lines)
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line == Header || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    var parts = line.Split('|');
                    // A record needs exactly five fields: a line with five pipe-separated values
                    // parses, while a line cut off after the wind field has four and is skipped.
                    if (parts.Length != 5) continue;
                    if (!Guid.TryParse(parts[0], out var id) || id == Guid.Empty) continue;
                    // Invariant culture matches the way FlushToDisk writes the numbers.
                    if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var mode)) continue;
                    if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var tier)) continue;
                    if (!int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var wind)) continue;
                    if (!byte.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var flags)) continue;
                    // A later line for the same id overwrites an earlier one.
                    _boards[id] = WeatherState.FromFlags((WeatherKind)mode, (Intensity)tier, (WindStrength)wind, flags);
                }
            }
            catch (Exception e)
            {
                // Boards parsed before the exception stay in the map.
                _warn?.Invoke("Could not read saved board weather: " + e.Message);
            }
        }

        private void FlushToDisk()
        {
            if (string.IsNullOrEmpty(_filePath)) return;
            try
            {
                var directory = Path.GetDirectoryName(_filePath);
                // Creates the parent folder on the first save; a bare file name has no directory
                // part and skips this step.
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                var builder = new StringBuilder();
                builder.AppendLine(Header);
                foreach (var entry in _boards)
                {
                    var s = entry.Value;
                    builder.Append(entry.Key.ToString("D")).Append('|')
                        .Append((int)s.Mode).Append('|')
                        .Append((int)s.Tier).Append('|')
                        .Append((int)s.Wind).Append('|')
                        .Append(s.PackFlags().ToString(CultureInfo.InvariantCulture)).AppendLine();
                }

                // The full text goes to a sibling ".tmp" file first and only then replaces the
                // target, so the target is not touched until all of the text has been written.
                var temp = _filePath + ".tmp";
                File.WriteAllText(temp, builder.ToString(), Encoding.UTF8);
                if (File.Exists(_filePath)) File.Delete(_filePath);
                File.Move(temp, _filePath);
            }
            catch (Exception e)
            {
                _warn?.Invoke("Could not save board weather: " + e.Message);
            }
        }
    }
}
