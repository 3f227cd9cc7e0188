using System;
using UnityEngine;
using MiroRo.Data;

namespace MiroRo.UI
{
    /// <summary>
    /// The fallback way to make an element when no quiz handles its type: the panel is opened
    /// for a type, Enter confirms it and the element is made off the map, after which the
    /// ElementCreator arms click-to-place with it; Esc (through InputHandler) cancels.
    /// </summary>
    public class ElementPreviewPanel : MonoBehaviour
    {
        public static ElementPreviewPanel Instance { get; private set; }

        /// <summary>Where a confirmed element waits until it is placed (ElementCreator's staging spot).</summary>
        private static readonly Vector2 OffscreenPosition = new Vector2(-9999f, -9999f);

        private ElementType _type;
        private Action<string> _onConfirm;
        private Action _onCancel;

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Whether the panel is asking for a sheet name; typing then must not reach the creator
        /// hotkeys. This panel has no naming step.
        /// </summary>
        public bool IsSheetNaming => false;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            if (!IsOpen) return;
            if (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter))
                Confirm();
        }

        /// <summary>Opens the panel for a type; a panel already open is cancelled first.</summary>
        public void Open(ElementType type, Action<string> onConfirm, Action onCancel)
        {
            if (IsOpen) Cancel();
            _type = type;
            _onConfirm = onConfirm;
            _onCancel = onCancel;
            IsOpen = true;
            Debug.Log($"[ElementPreviewPanel] Open for {type} (Enter to make it, Esc to cancel)");
        }

        private void Confirm()
        {
            StoryRegistry registry = StoryRegistry.Instance;
            Element el = registry != null ? registry.CreateElementAt(_type, OffscreenPosition) : null;
            Action<string> done = _onConfirm;
            Close();
            if (el == null)
            {
                Debug.Log($"[ElementPreviewPanel] Could not make a {_type}");
                return;
            }
            done?.Invoke(el.id);
        }

        /// <summary>Closes without making anything.</summary>
        public void Cancel()
        {
            if (!IsOpen) return;
            Action cancelled = _onCancel;
            Close();
            cancelled?.Invoke();
        }

        private void Close()
        {
            IsOpen = false;
            _onConfirm = null;
            _onCancel = null;
        }
    }
}
