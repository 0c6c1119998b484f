/*
 * Turns avatar files into 128x128 circular textures, cached by user id or by user name when the id
 * is blank. Get finds the file through AvatarDirectory and returns the cached texture when its
 * recorded last-write time still matches. Otherwise it decodes the file, centre-crops it to a
 * circle and replaces the old entry, destroying the texture that entry held. TickRescan acts once
 * its 2.5-second cooldown runs out, evicting entries whose file vanished or changed so the next
 * Get reloads them. Missing or undecodable files yield a shared grey circle that eviction and
 * replacement never destroy.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 玩家工程里的真实头像：avatars/{open_id}.{jpg|jpeg|png|webp}
    /// 无文件时返回圆形占位图。
    /// </summary>
    public static class AvatarTextureProvider
    {
        private static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".webp" };
        private const int TextureSize = 128;

        /// <summary>
        /// These three dictionaries share keys: the circular texture, the file's write ticks at
        /// load time, and the user name passed to Get, which TickRescan reuses to repeat the
        /// lookup.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, long> CacheWriteTimeUtc = new Dictionary<string, long>();
        private static readonly Dictionary<string, string> CacheUserName = new Dictionary<string, string>();
        private static Texture2D _fallback;
        private static bool _loggedPaths;
        private static float _rescanCooldown;

        public static void LogSearchPathsOnce()
        {
            if (_loggedPaths)
                return;
            _loggedPaths = true;
            Debug.Log("[Deciphering] 头像搜索目录: " + string.Join(" | ", AvatarDirectory.GetSearchDirectories()));
        }

        public static Texture2D Get(string userId, string userName = null)
        {
            // The key is the id, or the user name when the id is blank; when both are blank, the
            // placeholder is returned without touching the disk.
            string cacheKey = string.IsNullOrWhiteSpace(userId) ? userName : userId;
            if (string.IsNullOrWhiteSpace(cacheKey))
                return GetFallback();

            string path = AvatarDirectory.FindAvatarFile(userId, userName);
            if (string.IsNullOrEmpty(path))
                return GetFallback();

            // Comparing ticks means a replaced file with a new timestamp forces a reload; 0 is
            // used when the time cannot be read.
            long fileTicks = ReadWriteTicks(path);

            if (Cache.TryGetValue(cacheKey, out Texture2D cached)
                && cached != null
                && CacheWriteTimeUtc.TryGetValue(cacheKey, out long cachedTicks)
                && cachedTicks == fileTicks)
                return cached;

            Texture2D source = null;
            try
            {
                // The 2x2 size is only a starting point, because LoadImage resizes the texture to
                // the decoded image.
                source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!source.LoadImage(File.ReadAllBytes(path), false))
                {
                    Object.Destroy(source);
                    return GetFallback();
                }

                // The old texture is destroyed only after a successful decode, so a failed reload
                // leaves the earlier cached texture in place.
                if (Cache.TryGetValue(cacheKey, out Texture2D old) && old != null && old != _fallback)
                    Object.Destroy(old);

                Texture2D circular = CreateCircular(source);
                Object.Destroy(source);
                Cache[cacheKey] = circular;
                CacheWriteTimeUtc[cacheKey] = fileTicks;
                CacheUserName[cacheKey] = userName;
                return circular;
            }
            catch (System.Exception e)
            {
                if (source != null)
                    Object.Destroy(source);
                Debug.LogWarning($"[Deciphering] 读取头像失败: {path}\n{e.Message}");
                return GetFallback();
            }
        }

        /// <summary>刷新已变更的头像文件（宿主上传/替换 JPG 后无需重启）。</summary>
        public static void TickRescan(float deltaTime)
        {
            // The cooldown starts at 0, so the first call scans immediately.
            _rescanCooldown -= deltaTime;
            if (_rescanCooldown > 0f)
                return;
            _rescanCooldown = 2.5f;

            var stale = new List<string>();
            // Stale keys are collected first and removed afterwards, because a dictionary cannot
            // be modified while it is being enumerated.
            foreach (KeyValuePair<string, long> pair in CacheWriteTimeUtc)
            {
                CacheUserName.TryGetValue(pair.Key, out string userName);
                // The cache key is passed as the id, with the stored name (or the key itself) as
                // the second lookup token.
                string path = AvatarDirectory.FindAvatarFile(pair.Key, userName ?? pair.Key);
                if (string.IsNullOrEmpty(path) || ReadWriteTicks(path) != pair.Value)
                    stale.Add(pair.Key);
            }

            foreach (string key in stale)
            {
                if (Cache.TryGetValue(key, out Texture2D tex)
                    && tex != null
                    && tex != _fallback)
                    Object.Destroy(tex);
                Cache.Remove(key);
                CacheWriteTimeUtc.Remove(key);
                CacheUserName.Remove(key);
            }
        }

        private static long ReadWriteTicks(string path)
        {
            try
            {
                return File.GetLastWriteTimeUtc(path).Ticks;
            }
            catch
            {
                return 0L;
            }
        }

        public static Texture2D GetFallback()
        {
            if (_fallback == null)
                _fallback = CreateSolidCircle(new Color(0.35f, 0.38f, 0.44f, 1f));
            return _fallback;
        }

        private static Texture2D CreateCircular(Texture2D source)
        {
            int size = TextureSize;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var pixels = new Color[size * size];

            float srcW = source.width;
            float srcH = source.height;

            for (int y = 0; y < size; y++)
            {
                // Samples at pixel centres in 0–1 space; for example, pixel 0 maps to 0.5/128.
                float v = (y + 0.5f) / size;
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size;
                    float du = u - 0.5f;
                    float dv = v - 0.5f;
                    float r = Mathf.Sqrt(du * du + dv * dv);
                    // Alpha ramps across one pixel at the rim: r = 0.5 gives 0 and r = 0.5 − 1/128
                    // gives 1, which antialiases the edge. Pixels outside the circle keep the
                    // default fully transparent colour.
                    float alpha = Mathf.Clamp01((0.5f - r) * size);
                    if (alpha <= 0f)
                        continue;

                    float su = u;
                    float sv = v;
                    // Centre-crops to a square. For a 200x100 source, su = (50 + u·100)/200, which
                    // maps u from 0..1 onto 0.25..0.75, so only the middle 100 columns are
                    // sampled.
                    if (srcW > srcH)
                        su = ((srcW - srcH) * 0.5f + u * srcH) / srcW;
                    else if (srcH > srcW)
                        sv = ((srcH - srcW) * 0.5f + v * srcW) / srcH;

                    Color c = source.GetPixelBilinear(su, sv);
                    c.a *= alpha;
                    pixels[y * size + x] = c;
                }
            }

            tex.SetPixels(pixels);
            // Uploads the pixels without mipmaps and releases the CPU copy, so the result can no
            // longer be read back with GetPixel.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Uses the same antialiased circle mask as CreateCircular, filled with one flat colour.
        /// </summary>
        private static Texture2D CreateSolidCircle(Color color)
        {
            int size = TextureSize;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float du = (x + 0.5f) / size - 0.5f;
                    float dv = (y + 0.5f) / size - 0.5f;
                    float r = Mathf.Sqrt(du * du + dv * dv);
                    float alpha = Mathf.Clamp01((0.5f - r) * size);
                    pixels[y * size + x] = new Color(color.r, color.g, color.b, color.a * alpha);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply(false, true);
            return tex;
        }
    }
}
