/*
 * Finds a collector executable and starts it unless a process with the same base name is already
 * running, returning a readable explanation through an out parameter. TryLaunch checks the
 * settings switch, resolves a path, checks running processes, and only then calls Process.Start.
 * ResolveExePath is public so startup code can locate the same folder without launching anything.
 * The search tries the configured path first, then each default name in up to three folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 自动尝试启动「弹幕采集.exe」。
    /// 解析顺序：settings.json 中 DanmakuExePath → 游戏数据目录/项目根目录下的默认文件名候选。
    /// 仅发起启动请求，不阻塞主线程（Process.Start 非阻塞）。
    /// </summary>
    public static class DanmakuExeLauncher
    {
        /// <summary>
        /// Tried in array order, and the first name found in any searched folder wins, so earlier
        /// names take precedence over later ones.
        /// </summary>
        private static readonly string[] DefaultExeNames =
        {
            "DanmakuCollector.exe",
            "弹幕采集.exe",
            "弹幕.exe"
        };

        /// <param name="message">日志或 HUD 可用的说明（成功/跳过/失败原因）。</param>
        public static bool TryLaunch(out string message)
        {
            // Every return path below assigns message again, so callers always receive a non-null
            // explanation.
            message = null;
            if (!GameSettings.AutoLaunchDanmakuExe)
            {
                message = "已关闭自动启动(可在 settings.json 设 AutoLaunchDanmakuExe=true)。";
                return false;
            }

            var exePath = ResolveExePath();
            if (string.IsNullOrEmpty(exePath))
            {
                message = "未找到弹幕采集.exe。请将程序放在游戏同目录或项目根目录,或在 settings.json 填写 DanmakuExePath。";
                return false;
            }

            // GetProcessesByName expects a name without extension, so a path ending in
            // DanmakuCollector.exe is matched against processes named DanmakuCollector.
            var baseName = Path.GetFileNameWithoutExtension(exePath);
            if (IsProcessRunning(baseName))
            {
                message = $"弹幕采集已在运行({exePath}),等待其连入 127.0.0.1:{GameSettings.ListenPort} …";
                // A running instance counts as success, so a second copy is not started.
                return true;
            }

            try
            {
                // The working directory is the executable's own folder, so the started program
                // resolves relative paths against it; the current directory is used only when the
                // path has no directory part.
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory,
                    UseShellExecute = true
                };
                // Process.Start returns without waiting for the program, so true here only means
                // the start request did not throw.
                Process.Start(psi);
                message = $"已启动弹幕采集: {exePath} → 请确认其 TCP 目标为 127.0.0.1:{GameSettings.ListenPort}";
                return true;
            }
            catch (Exception ex)
            {
                message = "启动弹幕采集失败: " + ex.Message;
                return false;
            }
        }

        public static string ResolveExePath()
        {
            var configured = GameSettings.DanmakuExePath;
            // A configured path is used only if the file exists; otherwise the defaults are
            // searched. A relative setting is resolved against the current directory by
            // GetFullPath.
            if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
                return Path.GetFullPath(configured);

            foreach (var name in DefaultExeNames)
            {
                // Application.dataPath is the Assets folder in the Editor, so ".." is the project
                // root; in a player build it is the data folder beside the executable.
                var beside = Path.Combine(Application.dataPath, "..", name);
                if (File.Exists(beside))
                    return Path.GetFullPath(beside);

                var gameDir = GetGameExecutableDirectory();
                var inGameDir = Path.Combine(gameDir, name);
                if (File.Exists(inGameDir))
                    return Path.GetFullPath(inGameDir);

                // The parent of the game folder is also searched, so the collector may sit one
                // level above the game.
                var parent = Path.GetDirectoryName(gameDir);
                if (!string.IsNullOrEmpty(parent))
                {
                    var inParent = Path.Combine(parent, name);
                    if (File.Exists(inParent))
                        return Path.GetFullPath(inParent);
                }
            }

            // Null means not found; TryLaunch and the bootstrap both treat an empty result as
            // missing.
            return null;
        }

        /// <summary>
        /// Returns the parent of the data folder. An exception or an empty value falls back to the
        /// process's current directory.
        /// </summary>
        private static string GetGameExecutableDirectory()
        {
            try
            {
                var dataDir = Application.dataPath;
                if (!string.IsNullOrEmpty(dataDir))
                {
                    var parent = Path.GetDirectoryName(dataDir);
                    if (!string.IsNullOrEmpty(parent))
                        return parent;
                }
            }
            catch
            {
            }

            return Environment.CurrentDirectory;
        }

        /// <summary>
        /// Returns true at the first match whose HasExited is false. Each Process object visited is
        /// disposed in the finally block, including the one that triggers the early return.
        /// </summary>
        private static bool IsProcessRunning(string processName)
        {
            try
            {
                foreach (var proc in Process.GetProcessesByName(processName))
                {
                    try
                    {
                        if (!proc.HasExited)
                            return true;
                    }
                    finally
                    {
                        proc.Dispose();
                    }
                }
            }
            catch
            {
                // 忽略枚举失败，仍尝试启动一次
            }

            return false;
        }
    }
}
