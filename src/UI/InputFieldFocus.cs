using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MiroRo.UI
{
    public static class InputFieldFocus
    {
        /// <summary>
        /// Focus a TMP input and move the caret to the end of text.
        /// TMP's default focus helpers use SelectWholeTextAndShowCaret (select-all on focus).
        /// </summary>
        public static void FocusAtEnd(MonoBehaviour host, TMP_InputField field)
        {
            if (field == null) return;

            // Must be cleared before activation, or focusing selects all text.
            field.onFocusSelectAll = false;
            field.ActivateInputField();
            field.Select();
            EventSystem.current?.SetSelectedGameObject(field.gameObject);

            if (host != null && host.isActiveAndEnabled)
            {
                // Caret moves a frame later because activation resets it; without an active host
                // the caret stays where activation put it.
                host.StartCoroutine(MoveToEndNextFrame(field));
            }
        }

        static IEnumerator MoveToEndNextFrame(TMP_InputField field)
        {
            yield return null;
            // The field may be destroyed during the wait.
            if (field == null) yield break;
            field.MoveTextEnd(false);
        }
    }
}
