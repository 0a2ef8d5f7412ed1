// Stand-in for the Unity engine (UnityEngine.UI.Graphic, MaskableGraphic, UI package): plain data
// holders. Nothing is drawn; OnPopulateMesh is there to be overridden.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        protected static Texture2D s_WhiteTexture;

        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;

        public virtual Material material { get; set; }

        // No shared default UI material here.
        public virtual Material defaultMaterial => null;

        public virtual Texture mainTexture => s_WhiteTexture;

        public RectTransform rectTransform => transform as RectTransform;

        // The nearest Canvas at or above this object.
        public Canvas canvas => GetComponentInParent<Canvas>();

        // A graphic always has a CanvasRenderer beside it; one is added when missing.
        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer renderer = GetComponent<CanvasRenderer>();
                return renderer != null ? renderer : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        public virtual void SetVerticesDirty()
        {
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }
}
