/*
 * Keeps a TextMeshPro label on the same GameObject rolled to match the camera's applied view roll,
 * and re-applies only when that roll changes. Init records the label's own alignment and overflow
 * mode. Apply then either stacks the base text one character per line with centered, overflowing
 * layout, or restores the base text and the recorded settings.
 */
using System.Text;
using UnityEngine;
using TMPro;
using MiroRo.Core;
using MiroRo.Flow;

namespace MiroRo.Grid
{
    /// <summary>
    /// Rolls a TextMeshPro card label with the current view roll. Near quarter turns
    /// the text can be stacked one character per line so it stays readable; otherwise
    /// the label's original alignment and overflow mode are restored.
    /// </summary>
    public class ViewRotatableLabel : MonoBehaviour
    {
        private TMP_Text _tmp;
        private TextAlignmentOptions _baseAlign;
        private TextOverflowModes _baseOverflow;
        /// <summary>
        /// Alignment and overflow are captured once only, so the Center and Overflow values written
        /// while stacked are never recorded as the defaults to restore.
        /// </summary>
        private bool _captured;

        private string _baseText = "";
        /// <summary>
        /// NaN fails the Approximately check in LateUpdate, which forces Apply on the next frame;
        /// SetBaseText resets it for the same reason.
        /// </summary>
        private float _lastRoll = float.NaN;
        private bool _allowStack = true;

        public void Init(string baseText, bool stackAtQuarterTurns = true)
        {
            _tmp = GetComponent<TMP_Text>();
            CaptureDefaults();
            _baseText = baseText ?? "";
            _allowStack = stackAtQuarterTurns;
            Apply(CurrentRoll());
        }

        public void SetBaseText(string baseText)
        {
            _baseText = baseText ?? "";
            _lastRoll = float.NaN;
        }

        private void CaptureDefaults()
        {
            if (_captured || _tmp == null) return;
            _baseAlign = _tmp.alignment;
            _baseOverflow = _tmp.overflowMode;
            _captured = true;
        }

        private void LateUpdate()
        {
            // While story walk mode is active, the label keeps its last applied rotation and text.
            if (StoryWalkMode.Instance != null && StoryWalkMode.Instance.IsActive) return;
            float roll = CurrentRoll();
            if (!Mathf.Approximately(roll, _lastRoll)) Apply(roll);
        }

        private static float CurrentRoll() =>
            CameraController.Instance != null ? CameraController.Instance.AppliedViewRoll : 0f;

        private void Apply(float rollDegrees)
        {
            _lastRoll = rollDegrees;
            if (_tmp == null)
            {
                _tmp = GetComponent<TMP_Text>();
                if (_tmp == null) return;
            }
            CaptureDefaults();

            // This sets the world rotation, so any rotation on the parent does not affect the
            // label's roll.
            transform.rotation = Quaternion.Euler(0f, 0f, rollDegrees);

            // Stacking happens when the roll is strictly between 30° and 150° from level in either
            // direction. For example, 90° gives a sine of 1 and stacks, while 20° gives about 0.34
            // and does not.
            bool stack = _allowStack && Mathf.Abs(Mathf.Sin(rollDegrees * Mathf.Deg2Rad)) > 0.5f;
            if (stack)
            {
                _tmp.text = Stack(_baseText);
                _tmp.alignment = TextAlignmentOptions.Center;
                _tmp.overflowMode = TextOverflowModes.Overflow;
                return;
            }

            _tmp.text = _baseText;
            _tmp.alignment = _baseAlign;
            _tmp.overflowMode = _baseOverflow;
        }

        /// <summary>
        /// A line break goes between each pair of characters, so "Ab" becomes "A\nb"; an empty
        /// string returns empty.
        /// </summary>
        private static string Stack(string s)
        {
            var sb = new StringBuilder(s.Length * 2);
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0) sb.Append('\n');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
