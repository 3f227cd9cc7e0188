using System;
using UnityEngine;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Frame data - display-only comic page.
    /// Entry motion reads as Entry angle / Entry offset / Entry speed.
    /// ID prefix: "f"
    /// </summary>
    [Serializable]
    public class FrameData : ElementData
    {
        public const string IdPrefix = "f";

        /// <summary>
        /// Column order for the per-chapter CSV file.
        /// </summary>
        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight", "timing_override", "text_id", "fade",
            "animation", "slide_speed", "z_index", "quad", "variation_ids",
            "entry_angle", "entry_offset", "entry_speed", "personality", "entry_notch"
        };

        // Dial value for each speed notch 1..6.
        private static readonly float[] NOTCH_DIAL = { 0f, 1f, 2f, 3f, 4f, 6f };

        // Slide speed (px/s) at the anchor speed notch.
        private const float SPEED_ANCHOR_PX_S = 312.5f;
        /// <summary>
        /// Anchor: notch 3 maps to 312.5 px/s, and SpeedExponent is measured from this point.
        /// </summary>
        private const float SPEED_ANCHOR_NOTCH = 3f;

        public string text_id = "";
        public float fade;
        public bool timing_override;
        public int z_index;

        public string animation = "rtl";
        public float slide_speed = SPEED_ANCHOR_PX_S;

        public string quad = "";
        public string variation_ids = "";   // comma-sep, empty = no variation

        // -1 = not authored; derived from animation when read.
        public float entry_angle = -1f;
        public float entry_offset = 1f;

        // 0 = not authored; derived from slide_speed when read.
        public float entry_speed;

        // 0 = not authored; entry_speed is used instead.
        public int entry_notch;

        public string personality = "";

        public FrameData()
        {
            spotlight = 0f;
        }

        /// <summary>
        /// Entry angle in degrees for a legacy animation name.
        /// </summary>
        public static float AngleFor(string animation)
        {
            switch (animation)
            {
                case "ltr": return 0f;
                case "btt": return 90f;
                case "ttb": return 270f;
                default: return 180f;
            }
        }

        /// <summary>
        /// Nearest legacy animation name for an entry angle.
        /// </summary>
        public static string AnimationFor(float angle)
        {
            // Rounds to the nearest quarter turn, e.g. 100° gives 1 ("btt") and 350° gives 4 & 3 =
            // 0 ("ltr").
            switch (Mathf.RoundToInt(Mathf.Repeat(angle, 360f) / 90f) & 3)
            {
                case 1: return "btt";
                case 2: return "rtl";
                case 3: return "ttb";
                default: return "ltr";
            }
        }

        // Power-of-two exponent over the anchor speed for a speed value 1..6.
        private static float SpeedExponent(float notch)
        {
            // Uneven curve: half a doubling per step up to 3, 1.5 per step up to 5, then 2 per
            // step, e.g. 1 gives 78.125, 5 gives 2500 and 6 gives 10000 px/s.
            if (notch <= SPEED_ANCHOR_NOTCH) return (notch - SPEED_ANCHOR_NOTCH) * 0.5f;
            if (notch <= 5f) return (notch - SPEED_ANCHOR_NOTCH) * 1.5f;
            return 3f + (notch - 5f) * 2f;
        }

        public static float SlideSpeedFor(float speed)
        {
            return SPEED_ANCHOR_PX_S * Mathf.Pow(2f, SpeedExponent(Mathf.Clamp(speed, 1f, 6f)));
        }

        public static float DialForNotch(int notch)
        {
            // Notches outside 1..6 are clamped; notch 6 jumps to dial 6, skipping 5.
            return NOTCH_DIAL[Mathf.Clamp(notch, 1, 6) - 1];
        }

        public static int NotchFor(float dial)
        {
            // Dial values 5 and above all count as notch 6, matching the gap in NOTCH_DIAL.
            if (dial >= 5f) return 6;
            return Mathf.Clamp(Mathf.RoundToInt(dial), 0, 4) + 1;
        }

        public static float PxPerSecondFor(float dial)
        {
            // Another scale: dial 3 gives 1250 px/s, four times the 312.5 anchor of SlideSpeedFor,
            // with one doubling per dial step.
            return 1250f * Mathf.Pow(2f, Mathf.Clamp(dial, 0f, 6f) - 3f);
        }

        // Inverse of SlideSpeedFor: the speed value 1..6 matching a slide_speed.
        public static float SpeedFor(float slideSpeed)
        {
            // Zero or negative speed falls back to the anchor notch and avoids the log of a
            // non-positive number.
            if (slideSpeed <= 0f) return SPEED_ANCHOR_NOTCH;
            float exponent = Mathf.Log(slideSpeed / SPEED_ANCHOR_PX_S, 2f);
            float speed;
            // Each branch undoes the matching branch of SpeedExponent, e.g. 625 px/s gives
            // exponent 1, so speed 3 + 1/1.5 ≈ 3.67.
            if (exponent <= 0f) speed = SPEED_ANCHOR_NOTCH + exponent / 0.5f;
            else if (exponent <= 3f) speed = SPEED_ANCHOR_NOTCH + exponent / 1.5f;
            else speed = 5f + (exponent - 3f) / 2f;
            return Mathf.Clamp(speed, 1f, 6f);
        }

        public bool EntryAuthored() => entry_angle >= 0f;

        public float EntryAngle()
        {
            if (!EntryAuthored()) return AngleFor(animation);
            return entry_angle;
        }

        public float EntrySpeed()
        {
            // Precedence: a set notch wins, then an authored entry_speed, then a value derived
            // from slide_speed.
            if (entry_notch < 1) return entry_speed > 0f ? entry_speed : SpeedFor(slide_speed);
            return DialForNotch(entry_notch);
        }

        public int EntryNotch()
        {
            if (entry_notch < 1) return NotchFor(entry_speed > 0f ? entry_speed : SpeedFor(slide_speed));
            return Mathf.Clamp(entry_notch, 1, 6);
        }

        public float EntryOffset()
        {
            // A legacy "center" record without entry motion sits at offset 0.
            if (!EntryAuthored()) return animation == "center" ? 0f : 1f;
            return entry_offset;
        }

        // animation mirrors the entry angle for legacy readers.
        private void SyncLegacyMove()
        {
            // An offset of 0.001 or less counts as centered; otherwise the angle is rounded to a
            // direction name.
            animation = entry_offset <= 0.001f ? "center" : AnimationFor(entry_angle);
        }

        // Writing one Entry param pins the others to their effective values.
        public void SetEntryAngle(float degrees)
        {
            // The offset is set from the current state before the angle is written, since writing
            // the angle makes EntryAuthored true and EntryOffset would then return the raw field.
            if (!EntryAuthored()) entry_offset = EntryOffset();
            entry_angle = Mathf.Repeat(degrees, 360f);
            SyncLegacyMove();
        }

        public void SetEntryOffset(float fraction)
        {
            // The angle is pinned from animation before the offset changes, so a legacy record
            // keeps its direction.
            if (!EntryAuthored()) entry_angle = AngleFor(animation);
            entry_offset = Mathf.Clamp01(fraction);
            SyncLegacyMove();
        }

        public void SetEntrySpeed(float speed)
        {
            // The notch is cleared so that the new entry_speed takes effect in EntrySpeed and
            // EntryNotch.
            entry_notch = 0;
            entry_speed = Mathf.Clamp(speed, 1f, 6f);
            slide_speed = SlideSpeedFor(entry_speed);
        }

        public void SetEntryNotch(int notch)
        {
            entry_notch = Mathf.Clamp(notch, 1, 6);
            entry_speed = DialForNotch(entry_notch);
            // slide_speed is computed with PxPerSecondFor here and with SlideSpeedFor in
            // SetEntrySpeed, so the same number gives different px/s on each path.
            slide_speed = PxPerSecondFor(entry_speed);
        }
    }
}
