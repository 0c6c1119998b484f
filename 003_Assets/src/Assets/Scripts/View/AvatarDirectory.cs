/*
 * Locates avatar image files by searching an ordered list of "avatars" folders. Host-registered
 * directories come first, most recently registered first, followed by folders beside the game data
 * and the working directory. The list is built once, normalized to full paths without duplicates,
 * and cached until RegisterClientRoot or InvalidateCache clears it. FindAvatarFile tries the user
 * id and then the user name as bare file names against every directory and four extensions,
 * returning the first path that exists.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DecipheringMaster.View
{
    internal static class AvatarDirectory
    {
        /// <summary>
        /// Host-registered avatar folders; each new one is inserted at index 0, so it is searched
        /// before earlier registrations.
        /// </summary>
        private static readonly List<string> ExtraSearchDirectories = new List<string>();

        /// <summary>
        /// Null means the list must be rebuilt on the next GetSearchDirectories call.
        /// </summary>
        private static string[] _cachedCandidates;

        /// <summary>宿主注入客户端根目录（其下 avatars/）。</summary>
        public static void RegisterClientRoot(string clientRoot)
        {
            if (string.IsNullOrWhiteSpace(clientRoot))
                return;
            // Path errors from a malformed root are swallowed, leaving both the list and the cache
            // unchanged.
            try
            {
                string dir = Path.Combine(Path.GetFullPath(clientRoot), "avatars");
                if (!ExtraSearchDirectories.Contains(dir))
                    ExtraSearchDirectories.Insert(0, dir);
                _cachedCandidates = null;
            }
            catch
            {
            }
        }

        public static void InvalidateCache()
        {
            _cachedCandidates = null;
        }

        public static string[] GetSearchDirectories()
        {
            if (_cachedCandidates != null)
                return _cachedCandidates;

            string cwd = Directory.GetCurrentDirectory();
            // Application.dataPath is the data folder, so its parent and grandparent are the two
            // levels above it; the grandparent is null when there is no parent.
            string dataParent = Path.GetDirectoryName(Application.dataPath);
            string dataGrandparent = string.IsNullOrEmpty(dataParent) ? null : Path.GetDirectoryName(dataParent);

            var list = new List<string>();
            foreach (string extra in ExtraSearchDirectories)
                AddUnique(list, extra);

            // After host entries, the order is grandparent/avatars, cwd/../avatars,
            // dataParent/avatars, cwd/avatars. AddUnique resolves full paths, so cwd/.. and the
            // grandparent collapse into one entry when they coincide.
            AddUnique(list, dataGrandparent != null ? Path.Combine(dataGrandparent, "avatars") : null);
            AddUnique(list, Path.Combine(cwd, "..", "avatars"));
            AddUnique(list, dataParent != null ? Path.Combine(dataParent, "avatars") : null);
            AddUnique(list, Path.Combine(cwd, "avatars"));

            _cachedCandidates = list.ToArray();
            return _cachedCandidates;
        }

        public static string FindAvatarFile(string userId, string userName = null)
        {
            // Tokens form the outer loop, so an id match in any directory wins over a name match
            // even in the first directory.
            foreach (string token in BuildLookupTokens(userId, userName))
            {
                string safe = SanitizeFileToken(token);
                if (string.IsNullOrEmpty(safe))
                    continue;

                foreach (string dir in GetSearchDirectories())
                {
                    if (!Directory.Exists(dir))
                        continue;
                    // When one token has several formats on disk, this order decides which wins,
                    // with .jpg checked first.
                    foreach (string ext in new[] { ".jpg", ".jpeg", ".png", ".webp" })
                    {
                        string path = Path.Combine(dir, safe + ext);
                        if (File.Exists(path))
                            return path;
                    }
                }
            }
            return null;
        }

        private static IEnumerable<string> BuildLookupTokens(string userId, string userName)
        {
            if (!string.IsNullOrWhiteSpace(userId))
                yield return userId.Trim();
            if (!string.IsNullOrWhiteSpace(userName))
            {
                string name = userName.Trim();
                // The name is skipped when it equals the trimmed id, so the same token is not
                // searched twice.
                if (!string.Equals(name, userId?.Trim(), System.StringComparison.Ordinal))
                    yield return name;
            }
        }

        private static string SanitizeFileToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return null;
            string t = token.Trim();
            // Any token that GetFileName alters, such as "a/b" or "../x", is rejected, so only
            // plain file names reach Path.Combine.
            string name = Path.GetFileName(t);
            return string.IsNullOrEmpty(name) || name != t ? null : name;
        }

        private static void AddUnique(List<string> list, string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            // Candidates that GetFullPath cannot resolve are silently dropped from the list.
            try
            {
                path = Path.GetFullPath(path);
                if (!list.Contains(path))
                    list.Add(path);
            }
            catch
            {
            }
        }
    }
}
