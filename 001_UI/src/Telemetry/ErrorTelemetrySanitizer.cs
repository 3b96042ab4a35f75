using System;
using System.Collections.Generic;
using System.Linq;

namespace Telemetry
{
    /// <summary>
    /// Scrubs this machine's local paths (user profile, data folders) out of captured text before
    /// it is stored, so messages and stack traces carry no user names or install locations.
    /// </summary>
    internal sealed class ErrorTelemetrySanitizer
    {
        private const string Placeholder = "<local-path>";
        /// <summary>
        /// Shorter roots such as "/" or "C:" would erase ordinary text, so they are ignored.
        /// </summary>
        private const int MinimumPathLength = 4;

        private readonly string[] _paths;

        internal ErrorTelemetrySanitizer(string[] localPaths)
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in localPaths ?? Array.Empty<string>())
            {
                string trimmed = path?.Trim().TrimEnd('/', '\\');
                if (string.IsNullOrEmpty(trimmed) || trimmed.Length < MinimumPathLength)
                    continue;
                // Both separator styles are matched, since Unity reports paths with forward
                // slashes while the OS and exceptions may use backslashes.
                paths.Add(trimmed);
                paths.Add(trimmed.Replace('\\', '/'));
                paths.Add(trimmed.Replace('/', '\\'));
            }
            // Longest first, so a data folder inside the user profile is replaced whole.
            _paths = paths.OrderByDescending(value => value.Length).ToArray();
        }

        internal string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;
            foreach (string path in _paths)
                text = text.Replace(path, Placeholder, StringComparison.OrdinalIgnoreCase);
            return text;
        }
    }
}
