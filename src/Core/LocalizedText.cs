using UnityEngine;
using MiroRo.Data;
using MiroRo.Grid;
using MiroRo.UI;
using MiroRo.Input;

namespace MiroRo.Core
{
    /// <summary>
    /// Keeps one TMP text translated: it stores the English source and context and re-translates
    /// whenever Loc.OnChanged fires.
    /// </summary>
    [DisallowMultipleComponent]
    public class LocalizedText : MonoBehaviour
    {
        TMPro.TMP_Text _target;
        string _english;
        string _ctx;

        /// <summary>Localizes <paramref name="target"/> now and again whenever the
        /// language changes, by its English text. <paramref name="ctx"/> selects a
        /// context-specific translation when one exists.</summary>
        public static void Apply(TMPro.TMP_Text target, string english, string ctx = null)
        {
            if (target == null) return;
            var tag = target.GetComponent<LocalizedText>();
            // Reuses an existing tag, so calling Apply again swaps the English text and does not
            // stack handlers.
            if (tag == null) tag = target.gameObject.AddComponent<LocalizedText>();
            tag._target = target;
            tag._english = english;
            tag._ctx = ctx;
            tag.Refresh();
        }

        /// <summary>
        /// Re-translating on enable picks up any language change made while the component was
        /// disabled and unsubscribed.
        /// </summary>
        void OnEnable()  { Loc.OnChanged += Refresh; Refresh(); }
        void OnDisable() { Loc.OnChanged -= Refresh; }

        void Refresh()
        {
            if (_target == null || string.IsNullOrEmpty(_english)) return;
            _target.text = Loc.T(_english, _ctx);
        }
    }
}
