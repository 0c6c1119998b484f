/*
 * Prepares the collector's folder at startup. It uses the folder of the resolved executable, or
 * DanmakuClientPaths' fallback root when no executable is found, and registers that folder. It
 * then creates an avatars subfolder, writes a default protocol.txt if none exists, and passes the
 * folder and gift table to GiftAliasConfig. Creating the folder and writing the protocol file log
 * a warning on failure and carry on, so later steps still run.
 */
using System;
using System.IO;
using System.Text;
using DecipheringMaster.Game;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 启动时准备采集端 Client 目录（gifts.json / protocol.txt / avatars），并打印 TCP 端口。
    /// </summary>
    internal static class DanmakuIntegrationBootstrap
    {
        /// <summary>
        /// The key=value lines at the end choose the unity format, the lf terminator and a
        /// persistent connection; the # lines list the alternatives for each key.
        /// </summary>
        private const string ProtocolTemplate =
            "# 主程序 TCP 协议\n" +
            "# format: unity | pipe | json\n" +
            "# terminator: lf（Unity ReadLine，每行一条）| null | crlf\n" +
            "# connection: persistent（推荐，长连接）| per_message\n" +
            "\nformat=unity\nterminator=lf\nconnection=persistent\n";

        public static void Prepare(GiftDecryptionTable giftTable)
        {
            // The executable's own folder is preferred, so the prepared files land beside the
            // program that reads them.
            var exePath = DanmakuExeLauncher.ResolveExePath();
            var clientRoot = string.IsNullOrEmpty(exePath)
                ? DanmakuClientPaths.ResolveClientRoot()
                : Path.GetDirectoryName(exePath);

            if (string.IsNullOrEmpty(clientRoot))
            {
                Debug.LogWarning("[Deciphering] 未找到弹幕采集目录，跳过 Client 环境准备。");
                return;
            }

            DanmakuClientPaths.RegisterClientRoot(clientRoot);

            try
            {
                Directory.CreateDirectory(Path.Combine(clientRoot, "avatars"));
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Deciphering] 创建 avatars 目录失败: {ex.Message}");
            }

            EnsureProtocolFile(clientRoot);
            GiftAliasConfig.SyncGiftsJson(clientRoot, giftTable);
            GiftAliasConfig.ApplyTo(giftTable, clientRoot);
            Debug.Log($"[Deciphering] 弹幕 Client 根目录: {clientRoot}  |  TCP 端口: {GameSettings.ListenPort}");
            Debug.Log($"[Deciphering] 头像目录: {DanmakuClientPaths.ResolveAvatarsDirectory()}");
        }

        private static void EnsureProtocolFile(string clientRoot)
        {
            var protocolPath = Path.Combine(clientRoot, "protocol.txt");
            // An existing file is never overwritten, so edits made to protocol.txt survive
            // restarts.
            if (File.Exists(protocolPath))
                return;

            try
            {
                // UTF8Encoding(false) writes no byte-order mark, so the file begins directly with
                // the first '#'.
                File.WriteAllText(protocolPath, ProtocolTemplate, new UTF8Encoding(false));
                Debug.Log($"[Deciphering] 已写入 protocol.txt → {protocolPath}");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Deciphering] 写入 protocol.txt 失败: {ex.Message}");
            }
        }
    }
}
