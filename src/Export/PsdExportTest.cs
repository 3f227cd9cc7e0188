/*
 * Builds two sample layered PSD documents at 1920x1080 through PsdWriter and saves each to the
 * path it is given. RunBasicTest fills full-canvas ARGB buffers by hand: a translucent red
 * rectangle, an opaque blue disc, and an empty sound layer, nested three groups deep. RunTextTest
 * builds the same kind of group tree but gets its pixels from TextRasterizer, as a frame caption,
 * a dialogue bubble with its text, and two choice buttons with labels. Each test opens groups with
 * BeginGroup, fills them, closes every group with EndGroup, and only then calls Save.
 */
using MiroRo.Core;
using MiroRo.Data;
using TMPro;
using UnityEngine;

namespace MiroRo.Export
{
    /// <summary>
    /// Standalone test for PSD export to validate PsdWriter.
    /// </summary>
    public static class PsdExportTest
    {
        /// <summary>
        /// Writes a PSD from hand-built pixel buffers only, so PsdWriter's layer and group output
        /// can be checked without any text rendering.
        /// </summary>
        public static void RunBasicTest(string outputPath)
        {
            Debug.Log("[PsdExportTest] Starting basic PSD test...");

            // Every pixel buffer below covers this whole canvas at 4 bytes per pixel: 1920 * 1080
            // * 4 = 8,294,400 bytes, all zero (fully transparent) until painted.
            int width = 1920;
            int height = 1080;

            // Create writer
            PsdWriter writer = new PsdWriter(width, height);

            // Layer 1: Red rectangle at alpha 128 (50%)
            byte[] redRectPixels = new byte[width * height * 4];
            // Paints only rows 100..399 and columns 200..599, a 400x300 block; everything outside
            // it stays transparent.
            for (int y = 100; y < 400; y++)
            {
                for (int x = 200; x < 600; x++)
                {
                    // Pixels are row-major with the alpha byte first, then R, G, B. For x=200,
                    // y=100 the index is (100*1920 + 200)*4 = 768,800.
                    int idx = (y * width + x) * 4;
                    redRectPixels[idx + 0] = 128; // alpha byte
                    redRectPixels[idx + 1] = 255; // red
                    redRectPixels[idx + 2] = 0;   // green
                    redRectPixels[idx + 3] = 0;   // blue
                }
            }

            // Layer 2: Blue circle at full alpha
            byte[] blueCirclePixels = new byte[width * height * 4];
            // The disc is centred on the canvas (960, 540). The loop tests every pixel of the
            // canvas, not just the disc's bounding box.
            int centerX = 960;
            int centerY = 540;
            int radius = 200;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int dx = x - centerX;
                    int dy = y - centerY;
                    // Comparing squared distances avoids a square root. Pixel (1160, 540) has
                    // dx=200, so 40,000 <= 40,000 and it is inside; (1161, 540) is outside.
                    if (dx * dx + dy * dy <= radius * radius)
                    {
                        int idx = (y * width + x) * 4;
                        blueCirclePixels[idx + 0] = 255;   // alpha byte
                        blueCirclePixels[idx + 1] = 50;    // red
                        blueCirclePixels[idx + 2] = 100;   // green
                        blueCirclePixels[idx + 3] = 255;   // blue
                    }
                }
            }

            // Groups + empty layers
            writer.BeginGroup("Test Chapter", false, true);
            // Sheet 1 holds a Frames group and a Sound group, the same split PsdExporter writes
            // inside each sheet.
            writer.BeginGroup("Sheet 1", false, true);
            writer.BeginGroup("Frames", false, true);
            // Layers go into the open group in call order, red rectangle first and blue circle
            // second.
            writer.AddRasterLayer("Red Rectangle", redRectPixels);
            writer.AddRasterLayer("Blue Circle", blueCirclePixels);
            writer.EndGroup();
            writer.BeginGroup("Sound", false, true);
            writer.AddEmptyLayer("Sound_(s_1)");
            writer.EndGroup();
            // Closes "Sheet 1"; the next call closes "Test Chapter", leaving all four BeginGroup
            // calls matched.
            writer.EndGroup();
            writer.EndGroup();

            // Save comes after every group is closed.
            writer.Save(outputPath);
            Debug.Log("[PsdExportTest] Basic PSD saved to: " + outputPath);
        }

        /// <summary>
        /// Writes a PSD whose layers come from TextRasterizer, laid out like the exporter's sheets:
        /// a frame with a caption, a dialogue with bubble and text, and choices with button and
        /// label pairs.
        /// </summary>
        public static void RunTextTest(string outputPath)
        {
            Debug.Log("[PsdExportTest] Starting text rasterization test...");

            // Both fonts start null, so font is still null after the next line, the warning below
            // always logs, and null is what reaches every TextRasterizer call.
            TMP_FontAsset font = null;
            TMP_FontAsset fallbackFont = null;
            if (font == null) font = fallbackFont;

            if (font == null) Debug.LogWarning("[PsdExportTest] No TMP font found, using TMP default.");

            PsdWriter writer = new PsdWriter(1920, 1080);

            // Test frame caption
            writer.BeginGroup("Text Test", false, true);
            writer.BeginGroup("Sheet 1", false, true);
            writer.BeginGroup("Frames", false, true);

            // The frame group holds an empty layer with the frame's own name, followed by its
            // caption layer.
            writer.BeginGroup("Forest Scene_(f_1)", false, true);
            writer.AddEmptyLayer("Forest Scene_(f_1)");

            // Frame caption at typical game position
            byte[] frameCaption = TextRasterizer.RenderFrameCaption(
                "The hero enters a dark forest. Mist rolls between the ancient trees as moonlight filters through the canopy.",
                font, 400, 540, 700, "center");
            // The caption was rendered with width 400 at x 540, y 700, the same argument order
            // PsdExporter uses (width, x, y, align).
            writer.AddRasterLayer("The hero enters a da..._(f_1)", frameCaption);

            writer.EndGroup(); // Forest Scene_(f_1)
            writer.EndGroup(); // Frames

            // Test dialogue bubble
            writer.BeginGroup("Dialogue", false, true);

            writer.BeginGroup("Narrator: The path ah..._(d_2)", false, true);

            // The bubble mask and the dialogue text below get the same width 600 and position
            // (500, 300). The bubble call passes false here, while the buttons pass true.
            byte[] bubbleMask = TextRasterizer.RenderBubble(
                "The path ahead splits in two. One leads deeper into darkness, the other toward a faint light.",
                font, 500, 300, 600, "center", false);
            writer.AddRasterLayer("bubble_(d_2)", bubbleMask);

            byte[] dialogueText = TextRasterizer.RenderText(
                "The path ahead splits in two. One leads deeper into darkness, the other toward a faint light.",
                font, 500, 300, 600, "center", Palette.OffBlack);
            writer.AddRasterLayer("The path ahead spli..._(d_2)_(english)", dialogueText);

            writer.EndGroup(); // Narrator: The path ah..._(d_2)
            writer.EndGroup(); // Dialogue

            // Test choices
            writer.BeginGroup("Choices", false, true);

            writer.BeginGroup("Choice_(c_3)", false, true);
            writer.BeginGroup("Take the dark path_(co_4)", false, true);

            // Both buttons are 384 wide at x 660. The second one sits at y 800, 100 px below this
            // one, and each label reuses its button's geometry.
            byte[] btnMask1 = TextRasterizer.RenderBubble("Take the dark path", font, 660, 700, 384, "center", true);
            writer.AddRasterLayer("button_(co_4)", btnMask1);

            byte[] choiceText1 = TextRasterizer.RenderText("Take the dark path", font, 660, 700, 384, "center", Palette.OffWhite);
            writer.AddRasterLayer("Take the dark path_(co_4)_(english)", choiceText1);

            // This closes "Take the dark path_(co_4)", so "Follow the light_(co_5)" opens as its
            // sibling inside "Choice_(c_3)".
            writer.EndGroup(); // button

            writer.BeginGroup("Follow the light_(co_5)", false, true);

            byte[] btnMask2 = TextRasterizer.RenderBubble("Follow the light", font, 660, 800, 384, "center", true);
            writer.AddRasterLayer("button_(co_5)", btnMask2);

            byte[] choiceText2 = TextRasterizer.RenderText("Follow the light", font, 660, 800, 384, "center", Palette.OffWhite);
            writer.AddRasterLayer("Follow the light_(co_5)_(english)", choiceText2);

            // This closes "Follow the light", and the next line closes "Choice_(c_3)". The three
            // EndGroup calls after those close "Choices", "Sheet 1" and "Text Test", so the begin
            // and end counts match.
            writer.EndGroup();
            writer.EndGroup(); // Choice_(c_3)
            writer.EndGroup(); // Choices
            writer.EndGroup(); // Sheet 1
            writer.EndGroup(); // Text Test

            // Every BeginGroup has been matched by an EndGroup at this point.
            writer.Save(outputPath);
            Debug.Log("[PsdExportTest] Text PSD saved to: " + outputPath);
            // Lists what to check by eye when the saved file is opened.
            Debug.Log("[PsdExportTest] Verify: clouds around frame caption, rounded bubbles, text at correct positions.");
        }
    }
}
