/*
 * Host lazily creates a single toast object, and Present reuses its one panel for every message.
 * Present builds the canvas on first use, then rewrites the text, background, text colour and
 * button row, and sets a hide deadline. Update hides the panel once unscaled time reaches that
 * deadline. Show is the plain path: no buttons, three seconds, standard surface colour.
 */
using System;
using MiroRo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.UI
{
    /// <summary>
    /// A transient message near the bottom of the screen. One toast is up at a time; a new one
    /// replaces it. ZipShareToast shows its richer toasts, with buttons, through the same host.
    /// </summary>
    public class MessageToast : MonoBehaviour
    {
        private const float SHOW_SECONDS = 3f;
        private const float WIDTH = 720f;
        /// <summary>
        /// Below the list panels' 950, so an open manager or picker covers a toast.
        /// </summary>
        private const int SORTING_ORDER = 900;

        private static MessageToast _instance;

        private GameObject _panel;
        private Image _background;
        private TextMeshProUGUI _text;
        private RectTransform _buttonRow;
        /// <summary>
        /// Deadline in Time.unscaledTime. Each Present resets it, so a replacing toast gets its
        /// full duration from the moment it appears.
        /// </summary>
        private float _hideAt;

        public static void Show(string message)
        {
            Host().Present(message, SHOW_SECONDS, Palette.Surface.Standard);
        }

        /// <summary>
        /// DontDestroyOnLoad keeps the host and its toast alive across scene loads. The static
        /// field lets later calls find and reuse the host.
        /// </summary>
        internal static MessageToast Host()
        {
            if (_instance == null)
            {
                var go = new GameObject("MessageToast");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<MessageToast>();
            }
            return _instance;
        }

        /// <summary>Shows <paramref name="message"/> for <paramref name="seconds"/>, with a button per action.</summary>
        internal void Present(string message, float seconds, Color background, params (string label, Action onClick)[] buttons)
        {
            // The canvas and panel are built once, on the first Present; later calls only refill
            // them.
            if (_panel == null) Build();
            Debug.Log($"[MessageToast] {message}");
            _text.text = message;
            _background.color = background;
            // The text colour is picked from the background, so any background colour passed in
            // keeps readable text.
            _text.color = Palette.WcagTextColor(background);

            // Buttons from the previous toast are removed, so only this call's actions remain.
            foreach (Transform child in _buttonRow) Destroy(child.gameObject);
            foreach (var (label, onClick) in buttons)
            {
                var btnObj = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
                btnObj.transform.SetParent(_buttonRow, false);
                btnObj.GetComponent<Image>().color = Palette.Surface.Highlight;
                btnObj.GetComponent<LayoutElement>().preferredWidth = 180f;
                var act = onClick;
                btnObj.GetComponent<Button>().onClick.AddListener(() => act());
                var txt = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                txt.transform.SetParent(btnObj.transform, false);
                var trt = txt.rectTransform;
                trt.anchorMin = Vector2.zero;
                trt.anchorMax = Vector2.one;
                trt.offsetMin = trt.offsetMax = Vector2.zero;
                txt.text = label;
                txt.fontSize = 20f;
                txt.alignment = TextAlignmentOptions.Center;
                txt.color = Palette.OffWhite;
            }
            // With no buttons the row is hidden, but the message keeps only the upper part of the
            // panel (from 0.4 up) either way.
            _buttonRow.gameObject.SetActive(buttons.Length > 0);
            _panel.SetActive(true);
            // Unscaled time keeps the countdown running when the time scale is zero. For example,
            // a Show at unscaled time 10 hides at 13.
            _hideAt = Time.unscaledTime + seconds;
        }

        private void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SORTING_ORDER;
            gameObject.AddComponent<GraphicRaycaster>();

            _panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            _panel.transform.SetParent(transform, false);
            var prt = (RectTransform)_panel.transform;
            // The bottom-centre anchor and pivot, lifted by 48, place the 720×120 panel 48 units
            // above the screen's bottom edge.
            prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 0f);
            prt.pivot = new Vector2(0.5f, 0f);
            prt.anchoredPosition = new Vector2(0f, 48f);
            prt.sizeDelta = new Vector2(WIDTH, 120f);
            _background = _panel.GetComponent<Image>();

            _text = new GameObject("Message", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            _text.transform.SetParent(prt, false);
            var trt = _text.rectTransform;
            // The message fills the panel above 0.4 of its height, and the button row fills the
            // part below (see 798).
            trt.anchorMin = new Vector2(0f, 0.4f);
            trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(16f, 0f);
            trt.offsetMax = new Vector2(-16f, -8f);
            _text.fontSize = 22f;
            _text.alignment = TextAlignmentOptions.Center;

            var row = new GameObject("Buttons", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            row.transform.SetParent(prt, false);
            _buttonRow = (RectTransform)row.transform;
            _buttonRow.anchorMin = Vector2.zero;
            _buttonRow.anchorMax = new Vector2(1f, 0.4f);
            _buttonRow.offsetMin = new Vector2(16f, 8f);
            _buttonRow.offsetMax = new Vector2(-16f, 0f);
            var layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 12f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childForceExpandWidth = false;
        }

        private void Update()
        {
            // Checked every frame. Only the panel is hidden; the host and canvas stay for the next
            // toast.
            if (_panel != null && _panel.activeSelf && Time.unscaledTime >= _hideAt) _panel.SetActive(false);
        }
    }
}
