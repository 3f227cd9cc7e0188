using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MiroRo.UI
{
    // Detects clicks on <link> spans inside the status popup TMP and forwards
    // the link id to a callback.
    internal class StatusTextClickHandler : MonoBehaviour, IPointerClickHandler
    {
        public Action<string> onLink;
        public TextMeshProUGUI tmp;

        public void OnPointerClick(PointerEventData eventData)
        {
            // Both are assigned externally, so a click before setup is ignored.
            if (onLink == null || tmp == null) return;
            // FindIntersectingLink returns -1 when the click hits no link; the press camera maps
            // screen position for non-overlay canvases.
            int index = TMP_TextUtilities.FindIntersectingLink(tmp, eventData.position, eventData.pressEventCamera);
            if (index < 0) return;
            string id = tmp.textInfo.linkInfo[index].GetLinkID();
            onLink(id);
        }
    }
}
