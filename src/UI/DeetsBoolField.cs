using System;
using MiroRo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.UI
{
    /// <summary>
    /// A yes/no field for the Deets panel: the label and a box that shows a tick when on. A click
    /// anywhere on the row flips it.
    /// </summary>
    public class DeetsBoolField : DeetsFieldBase
    {
        private bool currentValue;
        private Action<bool> onValueChanged;
        private Image box;
        private TextMeshProUGUI tick;

        public static DeetsBoolField Create(Transform parent, string label, bool value, Action<bool> onChanged, DeetsPanel panel)
        {
            var go = new GameObject("BoolField_" + label, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var field = go.AddComponent<DeetsBoolField>();
            // Initialize must come first, because the container and label read panel and fieldLabel.
            field.Initialize(panel, label);
            field.Setup(value, onChanged);
            return field;
        }

        private void Setup(bool value, Action<bool> onChanged)
        {
            currentValue = value;
            onValueChanged = onChanged;
            // The panel's layout keeps each row's own height, so the row sizes itself as the other fields do.
            var rootRect = (RectTransform)transform;
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = new Vector2(1f, 0f);
            rootRect.pivot = new Vector2(0.5f, 0f);
            rootRect.sizeDelta = new Vector2(0f, panel.FieldHeight);

            GameObject row = CreateFieldContainer(transform, panel.FieldHeight);
            // The row is a child, so this object takes the row's height in the panel's layout.
            var le = gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = panel.FieldHeight;
            le.flexibleWidth = 1f;
            var rowRect = (RectTransform)row.transform;
            rowRect.anchorMin = Vector2.zero;
            rowRect.anchorMax = Vector2.one;
            rowRect.offsetMin = rowRect.offsetMax = Vector2.zero;
            row.GetComponent<Button>().onClick.AddListener(Flip);

            CreateLabel(row.transform, fieldLabel, panel.FieldHeight * 3f);

            var boxObj = new GameObject("Box", typeof(RectTransform), typeof(Image));
            var brt = (RectTransform)boxObj.transform;
            brt.SetParent(row.transform, false);
            brt.anchorMin = brt.anchorMax = new Vector2(0f, 0.5f);
            brt.pivot = new Vector2(0f, 0.5f);
            float side = panel.FieldHeight * 0.6f;
            brt.sizeDelta = new Vector2(side, side);
            brt.anchoredPosition = new Vector2(panel.FieldHeight * 3f + 20f, 0f);
            box = boxObj.GetComponent<Image>();
            box.raycastTarget = false;

            tick = new GameObject("Tick", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            var trt = tick.rectTransform;
            trt.SetParent(brt, false);
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = trt.offsetMax = Vector2.zero;
            tick.text = "✓";
            tick.fontSize = panel.ValueFontSize;
            tick.alignment = TextAlignmentOptions.Center;
            tick.color = Palette.OffBlack;
            tick.raycastTarget = false;

            Refresh();
        }

        private void Flip()
        {
            currentValue = !currentValue;
            Refresh();
            onValueChanged?.Invoke(currentValue);
        }

        public override void Refresh()
        {
            if (box == null) return;
            // On takes the element's colour (or the selection blue when there is none).
            Color on = panel.CurrentElementColor.a > 0.01f ? panel.CurrentElementColor : Palette.Selection.Standard;
            box.color = currentValue ? on : Palette.OffBlack;
            tick.enabled = currentValue;
        }
    }
}
