// Stand-in for the Unity engine and the uGUI, EventSystems and InputSystem packages: plain property holders, with
// RectTransform placing itself by its anchors so that points can be moved between screen and local space.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Scale(offset, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                var size = IsRootCanvas ? new Vector2(Screen.width, Screen.height) : Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>An overlay canvas covers the screen, centred on it, whatever its parent.</summary>
        private bool IsRootCanvas => GetComponent<Canvas>() != null;

        private Rect ParentRect => Parent is RectTransform rectParent ? rectParent.rect : new Rect(0f, 0f, 0f, 0f);

        internal override Transform SpaceParent => IsRootCanvas ? null : Parent;

        internal override Vector3 LocalPosition
        {
            get
            {
                if (IsRootCanvas)
                {
                    return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                }

                var parentRect = ParentRect;
                var anchor = anchorMin + Scale(anchorMax - anchorMin, pivot);
                return new Vector2(parentRect.x, parentRect.y) + Scale(parentRect.size, anchor) + anchoredPosition;
            }
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }

    public static class RectTransformUtility
    {
        /// <summary>Overlay canvases: world space is screen space.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize = 1
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public sealed class GraphicRaycaster : MonoBehaviour
    {
    }

    public sealed class RectMask2D : MonoBehaviour
    {
    }

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour
    {
    }
}

namespace UnityEngine.InputSystem.UI
{
    public sealed class InputSystemUIInputModule : MonoBehaviour
    {
    }
}
