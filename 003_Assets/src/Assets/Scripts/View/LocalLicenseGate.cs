using System;
using System.IO;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 本地授权闸门:弹幕采集端发来 AUTH|douyin_id=… 记下直播间账号,
    /// 只有该账号获得本地授权时,直播消息才放行。
    /// 控制端口命令不经过这里。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LocalLicenseGate : MonoBehaviour
    {
        private string _liveDouyinId;
        private bool _loggedMissingLicense;

        private static string LicensePath => Path.Combine(Path.GetDirectoryName(GameSettings.FilePath), "license.txt");

        public bool IsAuthorized
        {
            get
            {
                var path = LicensePath;
                if (!File.Exists(path))
                {
                    if (!_loggedMissingLicense)
                    {
                        _loggedMissingLicense = true;
                        Debug.LogWarning("[Deciphering] 未找到授权文件 " + path + "，直播弹幕/点赞/礼物暂不生效。");
                    }

                    return false;
                }

                if (string.IsNullOrEmpty(_liveDouyinId))
                {
                    return false;
                }

                foreach (var line in File.ReadAllLines(path))
                {
                    if (string.Equals(line.Trim(), _liveDouyinId, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public void SetLiveDouyinId(string douyinId)
        {
            _liveDouyinId = douyinId?.Trim();
        }
    }
}
