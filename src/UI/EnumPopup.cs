/*
 * Shows a one-off list of string choices on its own overlay canvas. The canvas is built on the
 * first Show and reused afterwards, and each Show rebuilds the rows from the options it is handed.
 * A row's button hides the list and passes that row's option to the caller's callback. A
 * full-screen clear blocker under the list, or Escape, closes it without a pick.
 */
using System;
using MiroRo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.UI
{
    /// <summary>
    /// A list of choices opened beside a Deets field. Picking one hands it to the caller and
    /// closes the list; a click anywhere else closes it with no choice.
    /// </summary>
    public class EnumPopup : MonoBehaviour
    {
        private const float ROW_HEIGHT = 32f;
        private const float WIDTH = 240f;
        private const int SORTING_ORDER = 800;

        public static EnumPopup Instance { get; private set; }

        public bool IsShowing => _root != null && _root.activeSelf;

        private GameObject _root;
        private RectTransform _list;

        private void Awake()
        {
            // There is no duplicate check: whichever instance wakes last becomes Instance.
            Instance = this;
        }

        /// <summary>Opens the list with its top-left corner at <paramref name="screenPos"/>.</summary>
        public void Show(Vector2 screenPos, string[] options, string current, Action<string> onSelected)
        {
            // Later calls reuse the canvas and only clear the previous rows.
            if (_root == null) Build();
            foreach (Transform child in _list) Destroy(child.gameObject);

            for (int i = 0; i < options.Length; i++)
            {
                // Copied per pass so each click handler captures its own option; the loop variable
                // i is shared by every pass.
                string option = options[i];
                var row = new GameObject("Option_" + option, typeof(RectTransform), typeof(Image), typeof(Button));
                var rt = (RectTransform)row.transform;
                rt.SetParent(_list, false);
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                // Rows stack downward from the list's top: with 32-unit rows, the third row (i =
                // 2) sits at -64.
                rt.anchoredPosition = new Vector2(0f, -i * ROW_HEIGHT);
                rt.sizeDelta = new Vector2(0f, ROW_HEIGHT);
                // The current value is marked so the writer sees what a pick would replace.
                row.GetComponent<Image>().color = option == current ? Palette.Selection.Standard : Palette.Surface.Standard;
                row.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // Hidden before the callback runs, so a callback that opens another list is
                    // not closed straight after.
                    Hide();
                    onSelected?.Invoke(option);
                });

                var label = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                var lrt = label.rectTransform;
                lrt.SetParent(rt, false);
                lrt.anchorMin = Vector2.zero;
                lrt.anchorMax = Vector2.one;
                lrt.offsetMin = new Vector2(10f, 0f);
                lrt.offsetMax = Vector2.zero;
                label.text = option;
                label.fontSize = 18f;
                label.color = Palette.OffWhite;
                label.alignment = TextAlignmentOptions.Left;
                label.raycastTarget = false;
            }

            // The list is anchored at the canvas's bottom-left corner with a top-left pivot, so it
            // hangs down from screenPos; three options make it 96 units tall, and no options leave
            // only the blocker.
            _list.anchoredPosition = screenPos;
            _list.sizeDelta = new Vector2(WIDTH, options.Length * ROW_HEIGHT);
            _root.SetActive(true);
        }

        public void Hide()
        {
            if (_root != null) _root.SetActive(false);
        }

        private void Build()
        {
            _root = new GameObject("EnumPopupCanvas", typeof(RectTransform));
            _root.transform.SetParent(transform, false);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 800 draws this canvas above overlay canvases with a lower sorting order.
            canvas.sortingOrder = SORTING_ORDER;
            _root.AddComponent<GraphicRaycaster>();

            // A clear full-screen blocker: a click outside the list closes it.
            var blocker = new GameObject("Blocker", typeof(RectTransform), typeof(Image), typeof(Button));
            var brt = (RectTransform)blocker.transform;
            brt.SetParent(_root.transform, false);
            brt.anchorMin = Vector2.zero;
            brt.anchorMax = Vector2.one;
            brt.offsetMin = brt.offsetMax = Vector2.zero;
            blocker.GetComponent<Image>().color = Palette.Transparent;
            blocker.GetComponent<Button>().onClick.AddListener(Hide);

            // Made after the blocker, so it is drawn above it and takes clicks over its own area.
            _list = new GameObject("List", typeof(RectTransform)).GetComponent<RectTransform>();
            _list.SetParent(_root.transform, false);
            _list.anchorMin = _list.anchorMax = Vector2.zero;
            _list.pivot = new Vector2(0f, 1f);
        }

        private void Update()
        {
            // Escape closes the list like an outside click, with no pick.
            if (IsShowing && UnityEngine.Input.GetKeyDown(KeyCode.Escape)) Hide();
        }
    }
}
