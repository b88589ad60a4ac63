/*
 * Two checks are applied before names or paths from the synchronization source reach the local
 * disk. One accepts only a single plain name; the other resolves a relative path under a root and
 * accepts it only if the result stays inside that root.
 */
using System;
using System.IO;

namespace quamebex.Sync
{
    internal static class GTSyncPathGuard
    {
        public static bool IsSafePathSegment(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || Path.IsPathFullyQualified(value) ||
                value.Equals(".", StringComparison.Ordinal) || value.Equals("..", StringComparison.Ordinal))
            {
                return false;
            }

            if (value.IndexOf(Path.DirectorySeparatorChar) >= 0 ||
                value.IndexOf(Path.AltDirectorySeparatorChar) >= 0)
            {
                return false;
            }

            // The invalid character set comes from the running platform, so the same name can pass
            // on one OS and fail on another.
            return value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        public static bool TryGetContainedPath(string root, string relativePath, out string path)
        {
            path = string.Empty;

            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(relativePath) ||
                Path.IsPathFullyQualified(relativePath))
            {
                return false;
            }

            var fullRoot = Path.GetFullPath(root);
            var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
            // A separator is appended so that a sibling such as /data/env2 does not pass as inside
            // root /data/env, and the root itself fails. Example: root /data with relative
            // a/../../etc resolves to /etc and is rejected.
            var rootWithSeparator = fullRoot.EndsWith(Path.DirectorySeparatorChar) ||
                                    fullRoot.EndsWith(Path.AltDirectorySeparatorChar)
                ? fullRoot
                : fullRoot + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            path = fullPath;
            return true;
        }
    }
}
