// Stand-in for Unity's UIBehaviour: the base of every uGUI component, with overridable lifecycle hooks. Part of the engine stand-in (see README).
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        /// <summary>
        /// Any live UI component brings the canvases up to date once per frame (root rects, layout,
        /// dirty meshes), standing in for Unity's canvas update before rendering.
        /// </summary>
        protected virtual void LateUpdate()
        {
            CanvasUpdate.PerformIfNewFrame();
        }

        public virtual bool IsActive() => isActiveAndEnabled;
    }
}
