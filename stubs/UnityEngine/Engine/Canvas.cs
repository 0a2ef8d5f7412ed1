// Stand-in for the Unity engine (Canvas, CanvasGroup, CanvasRenderer, TextAnchor, RectTransformUtility): plain data holders.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public float referencePixelsPerUnit = 100f;
        /// <summary>The outermost Canvas above this one (itself when none).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                    {
                        root = c;
                    }
                }
                return root;
            }
        }

        /// <summary>
        /// The body is empty here, whereas Unity rebuilds the pending layout and geometry of every
        /// canvas on this call.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool ignoreParentGroups;
    }

    public sealed class CanvasRenderer : Component
    {
        private float m_alpha = 1f;

        public void SetAlpha(float alpha)
        {
            m_alpha = alpha;
        }

    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null)
            {
                return new Vector2(worldPoint.x, worldPoint.y);
            }
            Vector3 p = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }

        /// <summary>Screen point to the rect's local plane: with no camera (overlay) the screen is the world plane.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 world;
            if (cam == null)
            {
                world = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            }
            else
            {
                Ray ray = cam.ViewportPointToRay(new Vector3((screenPoint.x - cam.pixelRect.x) / cam.pixelRect.width, (screenPoint.y - cam.pixelRect.y) / cam.pixelRect.height, 0f));
                Vector3 normal = rect.rotation * Vector3.forward;
                float denom = Vector3.Dot(normal, ray.direction);
                if (Mathf.Abs(denom) < 1E-06f)
                {
                    localPoint = Vector2.zero;
                    return false;
                }
                float distance = Vector3.Dot(normal, rect.position - ray.origin) / denom;
                world = ray.GetPoint(distance);
            }
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }
}
