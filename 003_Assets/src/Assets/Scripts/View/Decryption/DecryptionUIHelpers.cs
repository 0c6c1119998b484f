using TMPro;
using UnityEngine;

namespace DecipheringMaster.View.Decryption
{
    /// <summary>
    /// 破译界面共用的小工具：霓虹绿主色、纯白精灵、铺满父节点、创建 TMP 文字。
    /// </summary>
    public static class DecryptionUIHelpers
    {
        public static readonly Color NeonGreen = new Color(0.22f, 1f, 0.42f, 1f);

        private static Sprite _whiteSprite;

        /// <summary>4×4 纯白精灵，用于拖尾等纯色块。</summary>
        public static Sprite WhiteSprite
        {
            get
            {
                if (_whiteSprite != null) return _whiteSprite;

                const int size = 4;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                var pixels = new Color[size * size];
                for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.white;
                tex.SetPixels(pixels);
                tex.Apply(false, true);
                _whiteSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
                return _whiteSprite;
            }
        }

        /// <summary>让 RectTransform 铺满父节点。</summary>
        public static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
        }

        /// <summary>在 parent 下创建铺满的 TMP 文字(不接收射线)。</summary>
        public static TextMeshProUGUI CreateTmp(RectTransform parent, string name, float fontSize, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Stretch(go.GetComponent<RectTransform>());

            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.fontSize = fontSize;
            tmp.alignment = alignment;
            tmp.color = Color.white;
            tmp.raycastTarget = false;
            return tmp;
        }
    }
}
