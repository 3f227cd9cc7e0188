/*
 * Shows a smoothed frame rate in the top-right corner: Update counts frames and unscaled time and
 * turns them into an average every half second, and OnGUI only draws the most recent average.
 */
using UnityEngine;

namespace MiroRo.Core
{
    /// <summary>
    /// Drop-in FPS overlay for performance checks. Attach anywhere in a scene.
    /// </summary>
    public class FpsCounter : MonoBehaviour
    {
        private float _fps;
        private float _accum;
        private int _frames;
        private float _nextUpdate;
        private GUIStyle _style;
        private const float UpdateInterval = 0.5f;

        private void Update()
        {
            _accum += Time.unscaledDeltaTime;
            _frames++;
            if (Time.unscaledTime >= _nextUpdate)
            {
                // Unscaled time keeps readings going when timeScale is zero. Example: 31 frames
                // over 0.51 s gives about 61 fps; _nextUpdate starts at zero, so the very first
                // frame produces a one-frame reading.
                _fps = _frames / _accum;
                _accum = 0f;
                _frames = 0;
                _nextUpdate = Time.unscaledTime + UpdateInterval;
            }
        }

        private void OnGUI()
        {
            // The style is built lazily here because GUI.skin can only be read inside OnGUI.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label);
                _style.fontSize = 14;
                _style.normal.textColor = new Color(
                    Palette.OffWhite.r, Palette.OffWhite.g, Palette.OffWhite.b, 0.35f);
                _style.alignment = TextAnchor.UpperRight;
            }
            // 72x24 label, 8px from the right/top edges.
            GUI.Label(new Rect(Screen.width - 80, 8, 72, 24), $"{_fps:F0} fps", _style);
        }
    }
}
