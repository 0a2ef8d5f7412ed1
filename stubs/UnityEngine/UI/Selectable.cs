// Stand-in for the Unity engine (UnityEngine.UI.Selectable, UI package): plain data holder.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint,
            Animation
        }

        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }

        public Transition transition { get; set; } = Transition.ColorTint;

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public SpriteState spriteState { get; set; }

        public AnimationTriggers animationTriggers { get; set; } = new AnimationTriggers();

        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        /// <summary>
        /// Unity also checks parent CanvasGroups for interaction; this stub returns interactable
        /// alone.
        /// </summary>
        public virtual bool IsInteractable()
        {
            return interactable;
        }
    }
}
