/*
 * Builds a full-width "+ Add" row for the foot of a Deets list that runs a given action when
 * clicked. Create makes the object, hands it the panel and label through Initialize, then Setup
 * sizes the row like the other fields, stretches a clickable container over it and writes the
 * label prefixed with a plus.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.UI
{
    /// <summary>
    /// The "+ Add …" row at the foot of a Deets list (cases, gate conditions).
    /// </summary>
    public class DeetsCaseAddButton : DeetsFieldBase
    {
        public static DeetsCaseAddButton Create(Transform parent, string label, Action onClick, DeetsPanel panel)
        {
            var go = new GameObject("AddButton_" + label, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var button = go.AddComponent<DeetsCaseAddButton>();
            // Initialize must come before Setup, which reads panel and fieldLabel.
            button.Initialize(panel, label);
            button.Setup(onClick);
            return button;
        }

        private void Setup(Action onClick)
        {
            // The panel's layout keeps each row's own height, so the row sizes itself as the other fields do.
            var rootRect = (RectTransform)transform;
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = new Vector2(1f, 0f);
            rootRect.pivot = new Vector2(0.5f, 0f);
            rootRect.sizeDelta = new Vector2(0f, panel.FieldHeight);
            var le = gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = panel.FieldHeight;
            le.flexibleWidth = 1f;

            GameObject row = CreateFieldContainer(transform, panel.FieldHeight);
            var rowRect = (RectTransform)row.transform;
            rowRect.anchorMin = Vector2.zero;
            rowRect.anchorMax = Vector2.one;
            rowRect.offsetMin = rowRect.offsetMax = Vector2.zero;
            // The lambda reads onClick at click time, so a null action makes the click do nothing.
            row.GetComponent<Button>().onClick.AddListener(() => onClick?.Invoke());

            TextMeshProUGUI text = CreateValueText(row.transform, "+  " + fieldLabel, 15f);
            text.color = panel.LabelColor;
            // With raycasting off, clicks on the words fall through to the container's button.
            text.raycastTarget = false;
        }
    }
}
