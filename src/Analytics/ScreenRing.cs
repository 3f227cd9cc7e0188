using System.Collections.Generic;
using UnityEngine;

namespace MiroRo.Analytics
{
    /// <summary>
    /// The last few screens, each taken at the end of the frame in which the user did something,
    /// as a JPEG tagged with that action. Feedback offers them so its readers see what the writer
    /// saw. PulseRunner takes the pictures; nothing is kept on disk or sent from here.
    /// </summary>
    public static class ScreenRing
    {
        public class Shot
        {
            public byte[] Jpeg;
            /// <summary>The action the screen followed.</summary>
            public string After;
            public float Realtime;
        }

        private const int CAPACITY = 12;
        private const int WIDTH = 960;
        private const int HEIGHT = 540;
        private const int JPEG_QUALITY = 60;

        private static readonly List<Shot> _ring = new List<Shot>();
        private static string _pendingAction;

        /// <summary>Asks for a picture at the end of this frame, tagged with <paramref name="action"/>.</summary>
        public static void After(string action)
        {
            _pendingAction = action;
        }

        /// <summary>The kept shots taken at or before <paramref name="realtime"/>, oldest first.</summary>
        public static List<Shot> Before(float realtime)
        {
            return _ring.FindAll(s => s.Realtime <= realtime);
        }

        /// <summary>Takes the picture asked for this frame, if any. Runs at the end of a frame.</summary>
        internal static void TakePending()
        {
            if (_pendingAction == null) return;
            string action = _pendingAction;
            _pendingAction = null;
            byte[] jpeg = Capture();
            if (jpeg == null) return;
            _ring.Add(new Shot { Jpeg = jpeg, After = action, Realtime = Time.realtimeSinceStartup });
            if (_ring.Count > CAPACITY) _ring.RemoveAt(0);
        }

        /// <summary>Every camera, lowest depth first, rendered into one half-size target.</summary>
        private static byte[] Capture()
        {
            Camera[] cams = Camera.allCameras;
            if (cams == null || cams.Length == 0) return null;
            System.Array.Sort(cams, (a, b) => a.depth.CompareTo(b.depth));
            var rt = new RenderTexture(WIDTH, HEIGHT, 24, RenderTextureFormat.ARGB32);
            rt.Create();
            var prev = new RenderTexture[cams.Length];
            RenderTexture active = RenderTexture.active;
            Texture2D tex = null;
            try
            {
                for (int i = 0; i < cams.Length; i++)
                {
                    prev[i] = cams[i].targetTexture;
                    cams[i].targetTexture = rt;
                    cams[i].Render();
                }
                RenderTexture.active = rt;
                tex = new Texture2D(WIDTH, HEIGHT, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, WIDTH, HEIGHT), 0, 0);
                tex.Apply();
                return tex.EncodeToJPG(JPEG_QUALITY);
            }
            finally
            {
                for (int i = 0; i < cams.Length; i++) cams[i].targetTexture = prev[i];
                RenderTexture.active = active;
                rt.Release();
                Object.Destroy(rt);
                if (tex != null) Object.Destroy(tex);
            }
        }
    }
}
