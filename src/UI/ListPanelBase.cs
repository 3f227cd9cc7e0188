using System;
using MiroRo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.UI
{
    /// <summary>
    /// The shared body of the manager panels and pickers: a centred card on its own overlay
    /// canvas with a title, a close button and a scrolling list of rows. A subclass names the
    /// title and fills the rows; the list is rebuilt whenever the panel opens.
    /// </summary>
    public abstract class ListPanelBase : MonoBehaviour
    {
        protected const float ROW_HEIGHT = 40f;
        private const float WIDTH = 620f;
        private const float HEIGHT = 640f;
        private const float HEADER_HEIGHT = 52f;
        // Above the quiz (900): pickers are opened from quiz steps and must sit on top of them.
        private const int SORTING_ORDER = 950;

        private GameObject _root;
        private TextMeshProUGUI _title;
        private RectTransform _content;

        public bool IsOpen => _root != null && _root.activeSelf;

        /// <summary>The words at the top of the card.</summary>
        protected abstract string Title { get; }

        /// <summary>Adds the rows, through AddRow and AddNote.</summary>
        protected abstract void BuildRows();

        /// <summary>Called after the card is hidden by Close (pickers hand back "no pick" here).</summary>
        protected virtual void OnClosed() { }

        public void Toggle()
        {
            if (IsOpen) Close();
            else Show();
        }

        public void Close()
        {
            if (!IsOpen) return;
            _root.SetActive(false);
            OnClosed();
        }

        /// <summary>Opens the card (or keeps it open) with a freshly built list.</summary>
        protected void Show()
        {
            if (_root == null) Build();
            _root.SetActive(true);
            Refresh();
        }

        /// <summary>Rebuilds the rows from what the panel manages now.</summary>
        protected void Refresh()
        {
            if (_root == null) return;
            _title.text = Title;
            // Destroy runs at the end of the frame, so the old rows are detached first and the new
            // ones lay out alone.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                Transform child = _content.GetChild(i);
                child.SetParent(null, false);
                Destroy(child.gameObject);
            }
            BuildRows();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        }

        /// <summary>A clickable row: the main text on the left, the detail dimmed on the right.</summary>
        protected Button AddRow(string text, string detail, Action onClick, bool highlighted = false)
        {
            var row = new GameObject("Row_" + text, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            row.transform.SetParent(_content, false);
            row.GetComponent<LayoutElement>().preferredHeight = ROW_HEIGHT;
            row.GetComponent<Image>().color = highlighted ? Palette.Selection.Shadow : Palette.Surface.Standard;
            var button = row.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            if (onClick != null) button.onClick.AddListener(() => onClick());

            AddText(row.transform, text, 18f, Palette.OffWhite, TextAlignmentOptions.Left, 0f, 0.62f);
            if (!string.IsNullOrEmpty(detail))
                AddText(row.transform, detail, 14f, Palette.DimTextOnDark, TextAlignmentOptions.Right, 0.62f, 1f);
            return button;
        }

        /// <summary>A small button at the right end of a row (play, "where used"…).</summary>
        protected Button AddRowButton(Button row, string label, Action onClick)
        {
            var go = new GameObject("Button_" + label, typeof(RectTransform), typeof(Image), typeof(Button));
            var rt = (RectTransform)go.transform;
            rt.SetParent(row.transform, false);
            // Each extra button sits left of the ones already there.
            int existing = row.GetComponentsInChildren<Button>().Length - 2;
            rt.anchorMin = new Vector2(1f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(64f, ROW_HEIGHT - 10f);
            rt.anchoredPosition = new Vector2(-6f - existing * 70f, 0f);
            go.GetComponent<Image>().color = Palette.Surface.Highlight;
            var button = go.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => onClick());
            AddText(go.transform, label, 14f, Palette.OffWhite, TextAlignmentOptions.Center, 0f, 1f);
            return button;
        }

        /// <summary>A plain dimmed line, for an empty list or a hint.</summary>
        protected void AddNote(string text)
        {
            var row = new GameObject("Note", typeof(RectTransform), typeof(LayoutElement));
            row.transform.SetParent(_content, false);
            row.GetComponent<LayoutElement>().preferredHeight = ROW_HEIGHT;
            AddText(row.transform, text, 16f, Palette.DimTextOnDark, TextAlignmentOptions.Left, 0f, 1f).fontStyle = FontStyles.Italic;
        }

        private static TextMeshProUGUI AddText(Transform parent, string text, float size, Color color,
            TextAlignmentOptions align, float fromX, float toX)
        {
            var label = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            var rt = label.rectTransform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(fromX, 0f);
            rt.anchorMax = new Vector2(toX, 1f);
            rt.offsetMin = new Vector2(12f, 0f);
            rt.offsetMax = new Vector2(-12f, 0f);
            var font = FontConfig.GetTMPFontAsset();
            if (font != null) label.font = font;
            label.text = text ?? "";
            label.fontSize = size;
            label.color = color;
            label.alignment = align;
            label.overflowMode = TextOverflowModes.Ellipsis;
            // Clicks go to the row's button, not to its words.
            label.raycastTarget = false;
            return label;
        }

        private void Build()
        {
            _root = new GameObject(GetType().Name + "Canvas", typeof(RectTransform));
            _root.transform.SetParent(transform, false);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SORTING_ORDER;
            HUDLayout.ConfigureScaler(_root.AddComponent<CanvasScaler>());
            _root.AddComponent<GraphicRaycaster>();

            // A dim full-screen blocker: a click beside the card closes it.
            var blocker = new GameObject("Blocker", typeof(RectTransform), typeof(Image), typeof(Button));
            var brt = (RectTransform)blocker.transform;
            brt.SetParent(_root.transform, false);
            brt.anchorMin = Vector2.zero;
            brt.anchorMax = Vector2.one;
            brt.offsetMin = brt.offsetMax = Vector2.zero;
            blocker.GetComponent<Image>().color = Palette.WithAlpha(Palette.TrueBlack, 0.4f);
            blocker.GetComponent<Button>().onClick.AddListener(Close);

            var card = new GameObject("Card", typeof(RectTransform), typeof(Image));
            var crt = (RectTransform)card.transform;
            crt.SetParent(_root.transform, false);
            crt.anchorMin = crt.anchorMax = new Vector2(0.5f, 0.5f);
            crt.sizeDelta = new Vector2(WIDTH, HEIGHT);
            card.GetComponent<Image>().color = Palette.Surface.Shadow;

            _title = AddText(crt, "", 22f, Palette.ManagerSkin.HeaderText, TextAlignmentOptions.Left, 0f, 1f);
            var trt = _title.rectTransform;
            trt.anchorMin = new Vector2(0f, 1f);
            trt.pivot = new Vector2(0.5f, 1f);
            trt.sizeDelta = new Vector2(-24f, HEADER_HEIGHT);
            trt.anchoredPosition = Vector2.zero;
            _title.fontStyle = FontStyles.Bold;

            var close = new GameObject("Close", typeof(RectTransform), typeof(Image), typeof(Button));
            var xrt = (RectTransform)close.transform;
            xrt.SetParent(crt, false);
            xrt.anchorMin = xrt.anchorMax = xrt.pivot = Vector2.one;
            xrt.sizeDelta = new Vector2(HEADER_HEIGHT, HEADER_HEIGHT);
            close.GetComponent<Image>().color = Palette.Transparent;
            close.GetComponent<Button>().onClick.AddListener(Close);
            AddText(xrt, "×", 26f, Palette.OffWhite, TextAlignmentOptions.Center, 0f, 1f);

            var scroll = new GameObject("Scroll", typeof(RectTransform), typeof(ScrollRect), typeof(RectMask2D));
            var srt = (RectTransform)scroll.transform;
            srt.SetParent(crt, false);
            srt.anchorMin = Vector2.zero;
            srt.anchorMax = Vector2.one;
            srt.offsetMin = new Vector2(12f, 12f);
            srt.offsetMax = new Vector2(-12f, -HEADER_HEIGHT);

            _content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
            _content.SetParent(srt, false);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = Vector2.one;
            _content.pivot = new Vector2(0.5f, 1f);
            _content.sizeDelta = Vector2.zero;
            var layout = _content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            _content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scrollRect = scroll.GetComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 20f;
            scrollRect.viewport = srt;
            scrollRect.content = _content;

            _root.SetActive(false);
        }
    }
}
