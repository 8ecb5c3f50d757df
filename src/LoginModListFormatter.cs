using System;

namespace TSDynamicWeatherEffects
{
    // Same shape the game uses on the login screen: an "Installed Mods:" header,
    // then one indented "Name - version" line per mod.
    internal static class LoginModListFormatter
    {
        public const string Header = "Installed Mods:";
        /// <summary>
        /// Two newlines keep the header apart from the text above it. Remove strips exactly this
        /// string.
        /// </summary>
        public const string HeaderSuffix = "\n\nInstalled Mods:";

        public static string FormatEntry(string modName, string modVersion)
        {
            // Both parts are trimmed. Remove rebuilds the line through this method, so it must
            // produce the same text Append did.
            return "\n<indent=5%>" + modName.Trim() + " - " + modVersion.Trim() + "</indent>";
        }

        /// <summary>Adds this mod's line unless it is already present.</summary>
        public static string Append(string existing, string modName, string modVersion, out bool addedHeader, out bool modified)
        {
            addedHeader = false;
            modified = false;
            var current = existing ?? string.Empty;
            var name = modName?.Trim() ?? string.Empty;
            if (name.Length == 0) return current;

            var prefix = "<indent=5%>" + name + " - ";
            // The match ignores case and version, so any existing line for this mod counts as
            // present and no second line is added.
            if (current.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0) return current;

            modified = true;
            // The header is added only when none exists anywhere in the text, in any case.
            addedHeader = current.IndexOf(Header, StringComparison.OrdinalIgnoreCase) < 0;
            return current + (addedHeader ? HeaderSuffix : string.Empty) + FormatEntry(name, modVersion ?? string.Empty);
        }

        /// <summary>
        /// Removes exactly the text Append added, keyed on the version this instance
        /// wrote.
        /// </summary>
        public static string Remove(string existing, string modName, string modVersion, bool addedHeader)
        {
            if (string.IsNullOrEmpty(existing) || string.IsNullOrWhiteSpace(modName)) return existing ?? string.Empty;

            var entry = FormatEntry(modName, modVersion ?? string.Empty);
            // This is an exact ordinal match. If the name or version differ from what Append
            // wrote, nothing is removed.
            var index = existing.IndexOf(entry, StringComparison.Ordinal);
            if (index < 0) return existing;

            var result = existing.Remove(index, entry.Length);
            // The header is dropped only if this instance added it and no other line now follows
            // it.
            if (addedHeader && result.EndsWith(HeaderSuffix, StringComparison.Ordinal))
            {
                result = result.Substring(0, result.Length - HeaderSuffix.Length);
            }

            return result;
        }
    }
}
