using System;
using System.Collections.Generic;
using System.IO;
using MiroRo.Core;
using UnityEngine;

namespace MiroRo.UI
{
    /// <summary>
    /// The toasts that end a share, publish, sign-in or feedback job: success with the ways to
    /// reach what was made (the file on disk, a link to copy, a page to open), information, and
    /// failure. They stay up longer than a MessageToast because they carry buttons.
    /// </summary>
    public static class ZipShareToast
    {
        private const float SHOW_SECONDS = 8f;

        /// <param name="revealPath">A file whose folder "Show in folder" opens.</param>
        /// <param name="copyText">Text "Copy link" puts on the clipboard.</param>
        /// <param name="url">A page "Open" opens in the browser.</param>
        public static void ShowSuccess(string message, string revealPath = null, string copyText = null, string url = null)
        {
            Show(message, Palette.Success.Shadow, revealPath, copyText, url);
        }

        public static void ShowInfo(string message, string url = null, string copyText = null)
        {
            Show(message, Palette.Surface.Standard, null, copyText, url);
        }

        public static void ShowFailure(string message)
        {
            Show(message, Palette.Error.Shadow, null, null, null);
        }

        private static void Show(string message, Color background, string revealPath, string copyText, string url)
        {
            var buttons = new List<(string, Action)>();
            if (!string.IsNullOrEmpty(revealPath))
            {
                string folder = Directory.Exists(revealPath) ? revealPath : Path.GetDirectoryName(revealPath);
                buttons.Add((Loc.T("Show in folder"), () => Application.OpenURL(new Uri(folder).AbsoluteUri)));
            }
            if (!string.IsNullOrEmpty(copyText))
                buttons.Add((Loc.T("Copy link"), () => GUIUtility.systemCopyBuffer = copyText));
            if (!string.IsNullOrEmpty(url))
                buttons.Add((Loc.T("Open"), () => Application.OpenURL(url)));
            MessageToast.Host().Present(message, SHOW_SECONDS, background, buttons.ToArray());
        }
    }
}
