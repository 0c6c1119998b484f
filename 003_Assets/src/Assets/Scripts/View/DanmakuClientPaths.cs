/*
 * Works out the folder the client files live in, and the avatars folder beneath it.
 * ResolveClientRoot tries each source in order and returns the first non-empty result.
 */
using System.IO;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 解析游戏根目录（与 弹幕整合.exe 同级）。
    /// 优先使用已登记的根目录，其次为 DanmakuExeLauncher 解析出的 exe 所在目录，
    /// 最后回退到 Application.dataPath 的上级目录或当前工作目录。
    /// </summary>
    internal static class DanmakuClientPaths
    {
        private static string _registeredClientRoot;

        public static void RegisterClientRoot(string clientRoot)
        {
            // Blank input is ignored, and any root registered earlier is kept.
            if (string.IsNullOrWhiteSpace(clientRoot))
            {
                return;
            }

            try
            {
                // The root is normalised to a full path and also passed on to AvatarDirectory. If
                // GetFullPath throws, the raw string is stored and AvatarDirectory is not
                // informed.
                _registeredClientRoot = Path.GetFullPath(clientRoot);
                AvatarDirectory.RegisterClientRoot(_registeredClientRoot);
            }
            catch
            {
                _registeredClientRoot = clientRoot;
            }
        }

        public static string ResolveClientRoot()
        {
            if (!string.IsNullOrEmpty(_registeredClientRoot))
            {
                return _registeredClientRoot;
            }

            var exePath = DanmakuExeLauncher.ResolveExePath();
            if (!string.IsNullOrEmpty(exePath))
            {
                var fromExe = Path.GetDirectoryName(exePath);
                if (!string.IsNullOrEmpty(fromExe))
                {
                    return fromExe;
                }
            }

            // The last fallbacks are the parent of Application.dataPath and then the current
            // working directory.
            var dataParent = Path.GetDirectoryName(Application.dataPath);
            if (!string.IsNullOrEmpty(dataParent))
            {
                return dataParent;
            }

            return Directory.GetCurrentDirectory();
        }

        public static string ResolveAvatarsDirectory()
        {
            var root = ResolveClientRoot();
            // Appends "avatars" to the resolved root, or returns null if no root could be found.
            return string.IsNullOrEmpty(root) ? null : Path.Combine(root, "avatars");
        }
    }
}
