// Stand-in for the Unity engine: textures that keep their pixels, Resources, Screen, Application, Camera and Debug.
using System;
using System.IO;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
    }

    /// <summary>RGBA32 pixels, row 0 at the bottom as in Unity.</summary>
    public sealed class Texture2D : Texture
    {
        private int _width;
        private int _height;
        private Color32[] _pixels;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _height = height;
            _pixels = new Color32[width * height];
        }

        public override int width => _width;
        public override int height => _height;

        public void SetPixel(int x, int y, Color color)
        {
            _pixels[y * _width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }

            for (var i = 0; i < colors.Length; i++)
            {
                _pixels[i] = colors[i];
            }
        }

        public Color GetPixel(int x, int y) => _pixels[Wrap(y, _height) * _width + Wrap(x, _width)];

        /// <summary>Bilinear sample at normalized coordinates, wrapping at the edges (Unity's default repeat mode).</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            var fx = u * _width - 0.5f;
            var fy = v * _height - 0.5f;
            var x0 = (int)Math.Floor(fx);
            var y0 = (int)Math.Floor(fy);
            var tx = fx - x0;
            var ty = fy - y0;
            var bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            var top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(bottom, top, ty);
        }

        private static int Wrap(int value, int size)
        {
            var wrapped = value % size;
            return wrapped < 0 ? wrapped + size : wrapped;
        }

        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        /// <summary>Decodes a PNG or JPEG image into this texture, resizing it; false when the data is not an image.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }

            _width = image.Width;
            _height = image.Height;
            _pixels = new Color32[_width * _height];
            for (var y = 0; y < _height; y++)
            {
                var row = (_height - 1 - y) * _width * 4;
                for (var x = 0; x < _width; x++)
                {
                    var i = row + x * 4;
                    _pixels[y * _width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }

            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, name = texture.name };
    }

    public static class Resources
    {
        /// <summary>A Texture2D or Sprite from &lt;dataPath&gt;/Resources/&lt;path&gt;.png|.jpg when such a file exists, else null.</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Texture2D) && typeof(T) != typeof(Sprite))
            {
                return null;
            }

            foreach (var extension in new[] { ".png", ".jpg" })
            {
                var file = Path.Combine(Application.dataPath, "Resources", path + extension);
                if (!File.Exists(file))
                {
                    continue;
                }

                var texture = new Texture2D(2, 2) { name = Path.GetFileName(path) };
                if (!texture.LoadImage(File.ReadAllBytes(file), false))
                {
                    return null;
                }

                return typeof(T) == typeof(Sprite) ? Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f)) as T : texture as T;
            }

            return null;
        }
    }

    public static class Screen
    {
        public static int width => 1080;
        public static int height => 1920;
    }

    public static class Application
    {
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "DecipheringMaster_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static bool isPlaying => true;
    }

    public sealed class Camera : Behaviour
    {
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);

        public static void LogWarning(object message, Object context) => LogWarning(message);

        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }
}
