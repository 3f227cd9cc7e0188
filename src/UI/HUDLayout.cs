/*
 * Computes HUD panel widths in canvas units from the live screen size against a 1920x1080
 * reference. ScaleFactor takes the smaller screen-to-reference ratio, so the derived canvas is at
 * least reference size on both axes, matching the Expand mode ConfigureScaler sets.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.UI
{
    public static class HUDLayout
    {
        public const float ReferenceWidth = 1920f;
        public const float ReferenceHeight = 1080f;

        // SidePanel total width as a fraction of canvas width.
        public const float SidePanelWidthPercent = 0.2f;
        public const float LeftPanelWidthMultiplier = 0.6f;
        public const float RightPanelWidthMultiplier = 0.7f;
        public const float PanelPadding = 4f;

        /// <summary>
        /// Example: a 2560x1080 screen gives min(1.333, 1) = 1, so the canvas is 2560x1080.
        /// </summary>
        public static float ScaleFactor => Mathf.Min(
            Screen.width / ReferenceWidth,
            Screen.height / ReferenceHeight);

        public static float CanvasWidth => Screen.width / ScaleFactor;
        public static float CanvasHeight => Screen.height / ScaleFactor;

        public static float SidePanelWidth => CanvasWidth * SidePanelWidthPercent;
        public static float LeftPanelWidth => SidePanelWidth * LeftPanelWidthMultiplier;
        public static float RightPanelWidth => SidePanelWidth * RightPanelWidthMultiplier;

        /// <summary>
        /// The graph view gets what the side panels leave: a 1920 canvas gives 1920 - 230.4 - 268.8
        /// = 1420.8.
        /// </summary>
        public static float GraphViewWidth => CanvasWidth - LeftPanelWidth - RightPanelWidth;

        public static void ConfigureScaler(CanvasScaler scaler)
        {
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(ReferenceWidth, ReferenceHeight);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
        }
    }
}
