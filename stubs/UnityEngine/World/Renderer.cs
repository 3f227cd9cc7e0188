// Stand-in for Unity's Renderer and MeshRenderer: material holders that draw nothing. Part of the engine stand-in (see README).
namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material _material;
        private bool _owned;

        public Material sharedMaterial
        {
            get => _material;
            set
            {
                _material = value;
                _owned = false;
            }
        }

        /// <summary>
        /// As in Unity, reading material gives this renderer its own copy of a shared material the
        /// first time, so tinting one renderer leaves the others alone.
        /// </summary>
        public Material material
        {
            get
            {
                if (!_owned && _material != null)
                {
                    _material = new Material(_material) { name = _material.name + " (Instance)" };
                    _owned = true;
                }
                return _material;
            }
            set
            {
                _material = value;
                _owned = true;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }
}
