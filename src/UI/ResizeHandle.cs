using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MiroRo.UI
{
    /// <summary>Which edge of its parent a resize handle sits on.</summary>
    public enum ResizeSide
    {
        Left,
        Right,
    }

    /// <summary>
    /// A grab strip along one side edge of a rect. It only reports the drag; the owner decides
    /// what the drag does to its size.
    /// </summary>
    public class ResizeHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public event Action<ResizeHandle, PointerEventData> Began;
        public event Action<ResizeHandle, PointerEventData> Dragged;
        public event Action<ResizeHandle, PointerEventData> Ended;

        public ResizeSide Side { get; private set; }

        /// <summary>
        /// Builds the handle on <paramref name="parent"/>'s edge, inset from its top and bottom.
        /// A hit thickness of 0 leaves the strip visible but unclickable.
        /// </summary>
        public static ResizeHandle Create(RectTransform parent, ResizeSide side, float thickness,
                                          float inset, Color color, Sprite sprite, float hitThickness)
        {
            var go = new GameObject("ResizeHandle_" + side);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            float edge = side == ResizeSide.Left ? 0f : 1f;
            rt.anchorMin = new Vector2(edge, 0f);
            rt.anchorMax = new Vector2(edge, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Centred on the edge, so half the grab area lies outside the bubble where the text
            // never covers it.
            rt.sizeDelta = new Vector2(Mathf.Max(thickness, hitThickness), -2f * inset);
            rt.anchoredPosition = Vector2.zero;

            var image = go.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = hitThickness > 0f;

            var handle = go.AddComponent<ResizeHandle>();
            handle.Side = side;
            return handle;
        }

        public void OnBeginDrag(PointerEventData eventData) => Began?.Invoke(this, eventData);

        public void OnDrag(PointerEventData eventData) => Dragged?.Invoke(this, eventData);

        public void OnEndDrag(PointerEventData eventData) => Ended?.Invoke(this, eventData);
    }
}
