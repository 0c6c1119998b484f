using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DecipheringMaster.View.Decryption
{
    /// <summary>
    /// 密码机器的一个槽位：字母滚轴、锁定字母、破译者头像，以及撞击 / 锁定 / 错误闪烁效果。
    /// 各效果都是协程，时长即传入的 duration。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DecryptionSlotUI : MonoBehaviour
    {
        private static readonly Color WrongRed = new Color(1f, 0.25f, 0.25f, 1f);

        private TextMeshProUGUI _letter;
        private RawImage _avatar;
        private float _cellHeight;
        private Coroutine _rollRoutine;

        /// <summary>搭建槽位:裁剪的滚轴字母与槽位下方的破译者头像。</summary>
        public void Build(float fontSize, float height)
        {
            _cellHeight = height;
            var root = GetComponent<RectTransform>();

            var reelGo = new GameObject("Reel", typeof(RectTransform));
            reelGo.transform.SetParent(root, false);
            var reel = reelGo.GetComponent<RectTransform>();
            DecryptionUIHelpers.Stretch(reel);
            reelGo.AddComponent<RectMask2D>(); // 滚出槽位的字母裁掉

            _letter = DecryptionUIHelpers.CreateTmp(reel, "Letter", fontSize, TextAlignmentOptions.Center);

            var avatarGo = new GameObject("SolverAvatar", typeof(RectTransform));
            avatarGo.transform.SetParent(root, false);
            var avatarRt = avatarGo.GetComponent<RectTransform>();
            avatarRt.anchorMin = new Vector2(0.5f, 0f);
            avatarRt.anchorMax = new Vector2(0.5f, 0f);
            avatarRt.pivot = new Vector2(0.5f, 1f);
            avatarRt.anchoredPosition = new Vector2(0f, -6f);
            avatarRt.sizeDelta = new Vector2(height * 0.36f, height * 0.36f);
            _avatar = avatarGo.AddComponent<RawImage>();
            _avatar.raycastTarget = false;
            avatarGo.SetActive(false);
        }

        public void SetEmpty()
        {
            ShowLetter("", Color.white);
        }

        /// <summary>滚轴直接停在该字母(未锁定的白字)。</summary>
        public void ShowReelLetter(char letter)
        {
            ShowLetter(letter.ToString(), Color.white);
        }

        /// <summary>锁定为破译出的字母(霓虹绿)。</summary>
        public void SetLocked(char letter)
        {
            ShowLetter(letter.ToString(), DecryptionUIHelpers.NeonGreen);
        }

        /// <summary>滚轴向上滚一格到该字母(旧字母滚出、新字母从下方滚入),在 duration 秒内滚完。</summary>
        public void RollReelTo(char letter, float duration)
        {
            StopRoll();
            _rollRoutine = StartCoroutine(RollRoutine(letter.ToString(), duration));
        }

        public void SetSolverAvatar(string userId, string userName)
        {
            _avatar.texture = AvatarTextureProvider.Get(userId, userName);
            _avatar.gameObject.SetActive(true);
        }

        public void ClearSolverAvatar()
        {
            _avatar.texture = null;
            _avatar.gameObject.SetActive(false);
        }

        /// <summary>字母被撞击:放大回弹并闪一下(正确绿 / 错误红)。</summary>
        public IEnumerator PlayImpactBurst(float duration, bool correct)
        {
            var tint = correct ? DecryptionUIHelpers.NeonGreen : WrongRed;
            for (float age = 0f; age < duration; age += Time.unscaledDeltaTime)
            {
                float p = age / duration;
                _letter.transform.localScale = Vector3.one * (1f + 0.25f * Mathf.Sin(p * Mathf.PI));
                _letter.color = Color.Lerp(tint, Color.white, p);
                yield return null;
            }

            _letter.transform.localScale = Vector3.one;
            _letter.color = Color.white;
        }

        /// <summary>锁定:字母先放大到 peakScale 再收回原大小。</summary>
        public IEnumerator PlayLockEffect(float duration, float peakScale)
        {
            for (float age = 0f; age < duration; age += Time.unscaledDeltaTime)
            {
                float p = age / duration;
                float scale = p < 0.3f
                    ? Mathf.Lerp(1f, peakScale, p / 0.3f)
                    : Mathf.Lerp(peakScale, 1f, (p - 0.3f) / 0.7f);
                _letter.transform.localScale = Vector3.one * scale;
                yield return null;
            }

            _letter.transform.localScale = Vector3.one;
        }

        /// <summary>猜错:字母红白交替闪烁三次。</summary>
        public IEnumerator PlayWrongFlash(float duration)
        {
            for (float age = 0f; age < duration; age += Time.unscaledDeltaTime)
            {
                _letter.color = (int)(age / duration * 6f) % 2 == 0 ? WrongRed : Color.white;
                yield return null;
            }

            _letter.color = Color.white;
        }

        private IEnumerator RollRoutine(string letter, float duration)
        {
            for (float age = 0f; age < duration; age += Time.unscaledDeltaTime)
            {
                float p = age / duration;
                float y;
                if (p < 0.5f)
                {
                    y = p * 2f * (p * 2f); // 旧字母加速滚出上方
                }
                else
                {
                    _letter.text = letter;
                    float q = 1f - (p - 0.5f) * 2f;
                    y = -q * q; // 新字母从下方减速滚入
                }

                _letter.rectTransform.anchoredPosition = new Vector2(0f, y * _cellHeight);
                yield return null;
            }

            _rollRoutine = null;
            ShowLetter(letter, Color.white);
        }

        private void StopRoll()
        {
            if (_rollRoutine != null)
            {
                StopCoroutine(_rollRoutine);
                _rollRoutine = null;
            }

            _letter.rectTransform.anchoredPosition = Vector2.zero;
        }

        private void ShowLetter(string text, Color color)
        {
            StopRoll();
            _letter.text = text;
            _letter.color = color;
            _letter.transform.localScale = Vector3.one;
        }
    }
}
