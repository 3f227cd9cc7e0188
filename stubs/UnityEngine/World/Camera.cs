// Stand-in for Unity's Camera: view settings and screen/viewport/world mapping; Render draws nothing. Part of the engine stand-in (see README).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Color = 2,
        Depth = 3,
        Nothing = 4,
    }

    /// <summary>
    /// The view is the camera's transform position and rotation (scale ignored, as Unity's view
    /// matrix does), looking along its local +z. Orthographic views span orthographicSize up and
    /// down and orthographicSize * aspect left and right; perspective views use Unity's default
    /// 60 degree vertical field of view. Screen points are pixels of the target (the
    /// targetTexture, else the 1920x1080 Screen) with z the distance in front of the camera.
    /// </summary>
    public class Camera : Behaviour
    {
        private const float FIELD_OF_VIEW = 60f;

        // Every camera made, so main and allCameras need no scene search; destroyed ones drop out.
        private static readonly List<Camera> _made = new List<Camera>();

        private float _aspect = -1f;   // negative: follow the target's width / height

        public Camera()
        {
            _made.Add(this);
        }

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }

        public float aspect
        {
            get => _aspect > 0f ? _aspect : (float)PixelWidth / PixelHeight;
            set => _aspect = value;
        }

        /// <summary>The first enabled camera tagged "MainCamera", or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera cam in allCameras)
                {
                    if (cam.gameObject.tag == "MainCamera") return cam;
                }
                return null;
            }
        }

        /// <summary>Enabled cameras on active objects, in the order they were made.</summary>
        public static Camera[] allCameras
        {
            get
            {
                _made.RemoveAll(c => c == null);
                return _made.FindAll(c => c.isActiveAndEnabled).ToArray();
            }
        }

        /// <summary>Nothing is drawn; the call exists so capture code runs.</summary>
        public void Render()
        {
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            return new Vector3(position.x / PixelWidth, position.y / PixelHeight, position.z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            return new Vector3(position.x * PixelWidth, position.y * PixelHeight, position.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            // Half extents of the view at distance z, in camera space.
            float halfH = orthographic ? orthographicSize : position.z * HalfTan;
            float halfW = halfH * aspect;
            Vector3 local = new Vector3((position.x * 2f - 1f) * halfW, (position.y * 2f - 1f) * halfH, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = orthographic ? orthographicSize : local.z * HalfTan;
            float halfW = halfH * aspect;
            if (halfH == 0f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(local.x / halfW * 0.5f + 0.5f, local.y / halfH * 0.5f + 0.5f, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(ScreenToViewportPoint(position));
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return ViewportToScreenPoint(WorldToViewportPoint(position));
        }

        /// <summary>A ray from the near plane through the screen point, as Unity gives it.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 direction = orthographic ? transform.rotation * Vector3.forward : near - transform.position;
            return new Ray(near, direction);
        }

        private static float HalfTan => Mathf.Tan(FIELD_OF_VIEW * 0.5f * Mathf.Deg2Rad);
        private int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
    }
}
