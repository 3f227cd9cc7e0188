/*
 * A singleton popup that builds its own overlay canvas with a multi-line TextMeshPro input field
 * and reports the typed text through callbacks. Awake builds the hidden UI once. A Show variant
 * stores the callbacks, places the panel, fills in the text and selects all of it. While it is
 * open, Update completes on Return and cancels on a click outside the panel, and OnValidateInput
 * drops a plain Return so it never becomes a newline. Complete and Cancel hide the panel and clear
 * the callbacks before invoking the saved one.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MiroRo.Core;

namespace MiroRo.UI
{
    using Input = UnityEngine.Input;

    /// <summary>
    /// Simple multi-line text input popup shown at a world, screen or centered position.
    /// </summary>
    public class SimpleTextInput : MonoBehaviour
    {
        private Canvas canvas;
        private GameObject inputPanel;
        private TMP_InputField inputField;

        /// <summary>
        /// Callbacks for the edit that is currently open. Each Show variant sets them, and Complete
        /// and Cancel clear onComplete and onCancel. onValueChanged is only replaced by the next
        /// Show call.
        /// </summary>
        private Action<string> onComplete;
        private Action<string> onValueChanged;
        private Action onCancel;
        /// <summary>
        /// Gates Update, Complete and Cancel, so none of them acts unless a popup is open.
        /// </summary>
        private bool isActive;

        /// <summary>
        /// Set in Awake. Any later component whose Instance check fails destroys its whole
        /// GameObject.
        /// </summary>
        public static SimpleTextInput Instance { get; private set; }
        public bool IsEditing => isActive;

        /// <summary>
        /// Width and height are read when the UI is built and again when Show and ShowAtScreenPos
        /// clamp the position. The height is only the starting size before the fit component
        /// resizes the box.
        /// </summary>
        [Header("Styling")]
        [SerializeField] private float inputWidth = 400f;
        [SerializeField] private float inputHeight = 100f;
        [SerializeField] private float fontSize = 18f;

        private void Awake()
        {
            // A duplicate returns before CreateUI, so only the first instance ever builds a
            // canvas.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            CreateUI();
        }

        private void CreateUI()
        {
            var canvasObj = new GameObject("SimpleTextInputCanvas");
            canvasObj.transform.SetParent(transform);
            canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 1000 draws this overlay above overlay canvases with a lower
            // order.
            canvas.sortingOrder = 1000;

            var scaler = canvasObj.AddComponent<CanvasScaler>();
            HUDLayout.ConfigureScaler(scaler);

            canvasObj.AddComponent<GraphicRaycaster>();

            // EventSystem
            if (UnityEngine.EventSystems.EventSystem.current == null)
            {
                // The input field needs an EventSystem to take focus and keystrokes, so one is
                // created only if the scene has none.
                var eventSystemObj = new GameObject("EventSystem");
                eventSystemObj.AddComponent<UnityEngine.EventSystems.EventSystem>();
                eventSystemObj.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
            }

            // Input panel
            inputPanel = new GameObject("InputPanel");
            inputPanel.transform.SetParent(canvasObj.transform, false);
            var panelRect = inputPanel.AddComponent<RectTransform>();
            // The panel is 20 units wider and taller than the field, which leaves a 10-unit frame
            // on each side. The resize callback and the halfW/halfH clamps use the same margin.
            panelRect.sizeDelta = new Vector2(inputWidth + 20, inputHeight + 20);

            var panelImage = inputPanel.AddComponent<Image>();
            panelImage.color = new Color(Palette.Surface.Shadow.r, Palette.Surface.Shadow.g, Palette.Surface.Shadow.b, 0.95f);

            // Input field background
            var inputBgObj = new GameObject("InputField");
            inputBgObj.transform.SetParent(inputPanel.transform, false);
            var inputRect = inputBgObj.AddComponent<RectTransform>();
            inputRect.sizeDelta = new Vector2(inputWidth, inputHeight);
            inputRect.anchoredPosition = Vector2.zero;

            var inputBgImage = inputBgObj.AddComponent<Image>();
            inputBgImage.color = Palette.InputFieldBg;

            // Text area
            var textAreaObj = new GameObject("TextArea");
            textAreaObj.transform.SetParent(inputBgObj.transform, false);
            var textArea = textAreaObj.AddComponent<RectTransform>();
            textArea.anchorMin = Vector2.zero;
            textArea.anchorMax = Vector2.one;
            // Insets the text area 10 units inside the field. The RectMask2D added next clips any
            // text that spills past it.
            textArea.offsetMin = new Vector2(10, 10);
            textArea.offsetMax = new Vector2(-10, -10);
            textAreaObj.AddComponent<RectMask2D>();

            // Text component
            var textObj = new GameObject("Text");
            textObj.transform.SetParent(textAreaObj.transform, false);
            var text = textObj.AddComponent<TextMeshProUGUI>();
            text.fontSize = fontSize;
            text.color = Palette.OffBlack;
            text.alignment = TextAlignmentOptions.TopLeft;

            var textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            // Input field
            inputField = inputBgObj.AddComponent<TMP_InputField>();
            inputField.textViewport = textArea;
            inputField.textComponent = text;
            // MultiLineNewline lets the field accept newlines, and OnValidateInput then decides
            // which Return presses are kept.
            inputField.lineType = TMP_InputField.LineType.MultiLineNewline;
            inputField.caretColor = Palette.OffBlack;
            inputField.selectionColor = new Color(Palette.Selection.Standard.r, Palette.Selection.Standard.g, Palette.Selection.Standard.b, 0.5f);
            inputField.caretWidth = 2;

            inputField.onEndEdit.AddListener(OnEndEdit);
            // This handler sees each character before it is inserted, so it can veto the
            // character.
            inputField.onValidateInput += OnValidateInput;
            inputField.onValueChanged.AddListener(OnValueChanged);

            // Auto-size the frame as text grows.
            var fit = inputBgObj.AddComponent<TextEntryFit>();
            // The fit component reports a new box height. The width stays fixed, and the panel
            // stays 20 units larger than the field.
            fit.OnHeightChanged = (boxHeight) =>
            {
                inputRect.sizeDelta = new Vector2(inputWidth, boxHeight);
                panelRect.sizeDelta = new Vector2(inputWidth + 20, boxHeight + 20);
            };
            fit.Configure(inputField, text, textArea, minLines: 3, maxLines: 6, verticalPad: 20f);

            // Stays hidden until a Show variant activates it.
            inputPanel.SetActive(false);
        }

        private void OnValueChanged(string text)
        {
            onValueChanged?.Invoke(text);
        }

        /// <summary>
        /// Returning '\0' keeps the character out of the text, so a plain Return leaves no newline
        /// behind. Shift+Return passes through as a real line break.
        /// </summary>
        private char OnValidateInput(string text, int charIndex, char addedChar)
        {
            // Intercept Return key - complete instead of adding newline
            if (addedChar == '\n' || addedChar == '\r')
            {
                if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))
                {
                    return '\0'; // Consume the character
                }
            }
            return addedChar;
        }

        /// <summary>
        /// Return is handled here as well as in OnValidateInput. Validation only stops the newline,
        /// and this check is what ends the edit.
        /// </summary>
        private void Update()
        {
            if (!isActive)
                return;

            // Check for Return key press (for complete)
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // Shift+Return allows newline insertion, regular Return completes the edit
                if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))
                {
                    // Runs in the same frame as the key press. The newline was already dropped, so
                    // the callback gets the text without a trailing line break.
                    Complete();
                }
            }

            // Check for click outside
            if (Input.GetMouseButtonDown(0))
            {
                Vector2 mousePos = Input.mousePosition;
                // A left click anywhere outside the panel's rectangle cancels, and clicks inside
                // keep editing. No camera is passed, which fits a screen-space overlay canvas.
                if (!RectTransformUtility.RectangleContainsScreenPoint(inputPanel.GetComponent<RectTransform>(), mousePos))
                {
                    Cancel();
                }
            }
        }

        /// <summary>
        /// Shows the input at a world position.
        /// </summary>
        public void Show(string initialText, Vector3 worldPosition, Action<string> onCompleteCallback, Action onCancelCallback = null, Action<string> onValueChangedCallback = null)
        {
            // Opening while another edit is open first completes the old one. Its text goes to the
            // old callback before the new callbacks replace it.
            if (isActive)
                Complete();

            onComplete = onCompleteCallback;
            onCancel = onCancelCallback;
            onValueChanged = onValueChangedCallback;

            // Convert world to screen position
            Vector3 screenPos = Camera.main.WorldToScreenPoint(worldPosition);

            // Example: with inputWidth 400 and scale 1, halfW = (200 + 10) * 1 = 210, so x is
            // clamped into [210, Screen.width - 210]. At scale 2 the margin is 420.
            float scale = HUDLayout.ScaleFactor;
            float halfW = (inputWidth / 2 + 10) * scale;
            float halfH = (inputHeight / 2 + 10) * scale;

            // Clamp to screen
            screenPos.x = Mathf.Clamp(screenPos.x, halfW, Screen.width - halfW);
            // With inputHeight 100 and scale 1, halfH = 60, so y stays between 60 and
            // Screen.height - 60 at the panel's starting height.
            screenPos.y = Mathf.Clamp(screenPos.y, halfH, Screen.height - halfH);

            // On an overlay canvas, world position equals screen pixels, so the clamped screen
            // point is used directly.
            inputPanel.GetComponent<RectTransform>().position = screenPos;

            // A null initialText becomes an empty field.
            inputField.text = initialText ?? "";
            inputPanel.SetActive(true);
            isActive = true;

            // The field is focused first and the selection is set afterwards. Everything ends up
            // selected, so typing replaces the initial text.
            inputField.Select();
            inputField.ActivateInputField();
            inputField.selectionAnchorPosition = 0;
            inputField.selectionFocusPosition = inputField.text.Length;
            inputField.selectionStringAnchorPosition = 0;
            inputField.selectionStringFocusPosition = inputField.text.Length;
        }

        /// <summary>
        /// Standard popup screen position at the lower center, in scale-correct HUD units.
        /// </summary>
        public static Vector3 StandardPopupPosition
        {
            get
            {
                float scale = HUDLayout.ScaleFactor;
                // Example: on a 1920-wide screen at scale 1 this returns (960, 120, 0). The Show
                // call then clamps it like any other screen point.
                return new Vector3(Screen.width / 2f, 120f * scale, 0f); // lower center
            }
        }

        /// <summary>
        /// Shows the entry at the standard popup position.
        /// </summary>
        public void ShowAtStandardPosition(string initialText, Action<string> onCompleteCallback, Action onCancelCallback = null, Action<string> onValueChangedCallback = null)
        {
            // Delegates to ShowAtScreenPos, so this point goes through the same on-screen
            // clamping.
            ShowAtScreenPos(initialText, StandardPopupPosition, onCompleteCallback, onCancelCallback, onValueChangedCallback);
        }

        /// <summary>
        /// Shows the input at a specific screen position.
        /// </summary>
        public void ShowAtScreenPos(string initialText, Vector3 screenPos, Action<string> onCompleteCallback, Action onCancelCallback = null, Action<string> onValueChangedCallback = null)
        {
            // Same steps as Show, except the position is already in screen pixels, so there is no
            // camera conversion.
            if (isActive)
                Complete();

            onComplete = onCompleteCallback;
            onCancel = onCancelCallback;
            onValueChanged = onValueChangedCallback;

            float scale = HUDLayout.ScaleFactor;
            float halfW = (inputWidth / 2 + 10) * scale;
            float halfH = (inputHeight / 2 + 10) * scale;

            screenPos.x = Mathf.Clamp(screenPos.x, halfW, Screen.width - halfW);
            screenPos.y = Mathf.Clamp(screenPos.y, halfH, Screen.height - halfH);

            inputPanel.GetComponent<RectTransform>().position = screenPos;

            inputField.text = initialText ?? "";
            inputPanel.SetActive(true);
            isActive = true;

            inputField.Select();
            inputField.ActivateInputField();
            inputField.selectionAnchorPosition = 0;
            inputField.selectionFocusPosition = inputField.text.Length;
            inputField.selectionStringAnchorPosition = 0;
            inputField.selectionStringFocusPosition = inputField.text.Length;
        }

        /// <summary>
        /// Shows the input centered on screen.
        /// </summary>
        public void ShowCentered(string initialText, Action<string> onCompleteCallback, Action onCancelCallback = null)
        {
            if (isActive)
                Complete();

            onComplete = onCompleteCallback;
            onCancel = onCancelCallback;
            // This variant takes no value-changed callback and clears any callback left by an
            // earlier Show.
            onValueChanged = null;

            var panelRect = inputPanel.GetComponent<RectTransform>();
            // Anchors are moved to the canvas center with zero offset, and no clamping is done.
            // The anchors stay centered after this call, while the other variants set position
            // directly.
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.anchoredPosition = Vector2.zero;

            inputField.text = initialText ?? "";
            inputPanel.SetActive(true);
            isActive = true;

            inputField.Select();
            inputField.ActivateInputField();
            inputField.selectionAnchorPosition = 0;
            inputField.selectionFocusPosition = inputField.text.Length;
            inputField.selectionStringAnchorPosition = 0;
            inputField.selectionStringFocusPosition = inputField.text.Length;
        }

        private void OnEndEdit(string text)
        {
        }

        /// <summary>
        /// Does nothing when no popup is open, so repeated calls from Update and a new Show cannot
        /// fire a callback twice.
        /// </summary>
        private void Complete()
        {
            if (!isActive)
                return;

            // The text is read before the panel is hidden and callbacks cleared, so the completion
            // callback receives exactly what was typed; onComplete is cleared before invoking, so a
            // callback that opens a new popup keeps its own callbacks.
            string text = inputField.text;
            isActive = false;
            inputPanel.SetActive(false);
            var completeCallback = onComplete;
            onComplete = null;
            onCancel = null;
            completeCallback?.Invoke(text);
        }

        /// <summary>
        /// Mirrors Complete but passes no text. onCancel is saved before it is cleared, so a cancel
        /// callback that opens a new popup keeps the new callbacks.
        /// </summary>
        private void Cancel()
        {
            if (!isActive)
                return;

            isActive = false;
            inputPanel.SetActive(false);
            var cancelCallback = onCancel;
            onComplete = null;
            onCancel = null;
            cancelCallback?.Invoke();
        }

        /// <summary>
        /// Closing from outside takes the cancel path, so onCancel fires and onComplete never does.
        /// </summary>
        public void Hide()
        {
            if (isActive)
                Cancel();
        }
    }
}
