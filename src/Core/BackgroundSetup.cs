using UnityEngine;

namespace MiroRo.Core
{
    /// <summary>
    /// The backdrop behind the map: the main camera clears to the surface colour, so whatever
    /// lies outside the sheets reads as the desk the sheets rest on.
    /// </summary>
    public class BackgroundSetup : MonoBehaviour
    {
        public static BackgroundSetup Instance { get; private set; }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // The camera may be made after this object, so the look is applied in Start.
            Camera cam = Camera.main;
            if (cam == null)
            {
                Debug.Log("[BackgroundSetup] No main camera; background left as it is");
                return;
            }
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Palette.Surface.Standard;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
