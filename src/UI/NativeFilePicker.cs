using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace MiroRo.UI
{
    // Native file dialogs for the editor tool — the Windows branch uses the native Windows open-file panel.
    //
    // The Windows panel is called directly through a small [DllImport] (GetOpenFileNameW), with the result
    // buffer allocated in unmanaged memory and read back after the call.
    public static class NativeFilePicker
    {
        private const int OFN_FILEMUSTEXIST = 0x00001000; // 4096 — file must exist
        private const int OFN_ALLOWMULTISELECT = 0x00000200; // 512 — return a directory + multi-selected names
        private const int OFN_EXPLORER = 0x00080000; // 524288 — Explorer-style dialog
        /// <summary>
        /// This keeps the process working directory unchanged after the dialog closes.
        /// </summary>
        private const int OFN_NOCHANGEDIR = 0x00000008; // 8

        /// <summary>
        /// With sequential Unicode layout, the string fields marshal as UTF-16 pointers in the
        /// order the Win32 struct expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OPENFILENAMEW
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public string lpstrFilter;
            public IntPtr lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            public IntPtr lpstrFile;
            public int nMaxFile;
            public IntPtr lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir;
            public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public IntPtr lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved;
            public int FlagsEx;
        }

        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetOpenFileNameW(ref OPENFILENAMEW ofn);

        [DllImport("comdlg32.dll")]
        private static extern int CommDlgExtendedError();

        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        // Native "choose images" panel; one or more PNG files. Returns an empty array when the user cancels.
        public static string[] PickMultiplePngs(string title)
        {
            return PickWin(title ?? "");
        }

        // Native panel restricted to MP3 audio; a single file. Returns null when the user cancels.
        public static string PickSingleAudio(string title)
        {
            return PickWinAudio(title ?? "");
        }

        // Native panel for MP3/WAV audio; one or more files. Returns an empty array when the user cancels.
        public static string[] PickMultipleAudio(string title)
        {
            return PickWinMultiAudio(title ?? "");
        }

        // Single-file Photoshop document (.psd/.psb); null when cancelled. [startDir] opens in that folder
        // instead of the last-used one (null/empty = the Open File dialog's own default).
        // Sets [LastFailure] when the window could not even open, so callers can say *why* the picker did
        // nothing instead of silently behaving as a cancel.
        public static string LastFailure { get; private set; }

        public static string PickPsdFile(string title, string startDir = null)
        {
            // This is cleared on every call so that a failure from an earlier call is not reported
            // again.
            LastFailure = null;
            return PickWinPsd(title ?? "", startDir ?? "");
        }

        // Single-file zip archive; null when cancelled.
        public static string PickZipFile(string title)
        {
            return PickWinZip(title ?? "");
        }

        private static string[] RunOpenDialog(string filter, string title, string initialDir, bool multi)
        {
            // Multi-select must be large enough for long multi-file selections; keep fixed-size buffer generous for paths.
            int bufChars = multi ? 65536 : 2048; // 65 536 and 2 048 WCHAR units respectively
            // The size is in bytes, at two bytes per WCHAR. For example, 65536 chars need 131072
            // bytes.
            IntPtr pBuf = Marshal.AllocHGlobal(bufChars * 2);
            try
            {
                // The whole buffer is zeroed first so that lpstrFile starts as an empty string,
                // with no preset file name, and so that the parse below always finds NUL
                // terminators, even past what the dialog wrote.
                for (int i = 0; i < bufChars * 2; i += 2) Marshal.WriteInt16(pBuf, i, 0);

                var ofn = new OPENFILENAMEW();
                // The dialog checks lStructSize against the marshalled layout, so this must equal
                // the size of the struct as declared.
                ofn.lStructSize = Marshal.SizeOf(typeof(OPENFILENAMEW));
                ofn.hwndOwner = GetActiveWindow();
                ofn.lpstrFile = pBuf;
                // nMaxFile is counted in characters, not bytes.
                ofn.nMaxFile = bufChars;
                ofn.lpstrFilter = filter;
                ofn.lpstrTitle = title;
                // Null lets the dialog choose its own start folder. An empty string is never
                // passed through.
                ofn.lpstrInitialDir = string.IsNullOrEmpty(initialDir) ? null : initialDir;
                ofn.Flags = OFN_FILEMUSTEXIST | OFN_EXPLORER | OFN_NOCHANGEDIR
                            | (multi ? OFN_ALLOWMULTISELECT : 0);

                bool ok = GetOpenFileNameW(ref ofn);
                if (!ok)
                {
                    // A cancel leaves the extended error at 0, so a non-zero value here means the
                    // dialog itself failed.
                    int err = CommDlgExtendedError();
                    if (err != 0)
                    {
                        // Cancellation clears commdlg's error code; a non-zero one means the window itself
                        // failed (flags/filter/owner rejected).
                        Debug.LogError($"[NativeFilePicker] Windows file panel failed to open " +
                                       $"(CommDlgExtendedError 0x{err:X}).");
                        LastFailure = "The window for choosing a file wouldn't open.";
                    }
                    // A cancel and a failure both return an empty array. Only LastFailure tells
                    // them apart, and only PickPsdFile resets it.
                    return Array.Empty<string>();
                }

                var names = new List<string>();
                int j = 0;
                int maxBytes = bufChars * 2;
                // In multi-select Explorer mode the buffer holds the directory, then each file
                // name, each NUL-terminated, with an extra NUL at the end. In single mode it holds
                // one full path.
                while (j < maxBytes)
                {
                    var sb = new StringBuilder();
                    while (j < maxBytes)
                    {
                        short ch = Marshal.ReadInt16(pBuf, j);
                        j += 2;
                        if (ch == 0) break;
                        sb.Append((char)ch);
                    }
                    if (sb.Length == 0) break; // double-NUL terminator
                    names.Add(sb.ToString());
                }
                // A single entry is already a full path. This covers single mode, and also multi
                // mode when the user picks just one file.
                if (names.Count <= 1) return names.ToArray(); // empty or single full path

                string dir = names[0];
                var full = new string[names.Count - 1];
                // For example, a directory "C:\img" with the names "a.png" and "b.png" gives
                // "C:\img\a.png" and "C:\img\b.png".
                for (int k = 1; k < names.Count; k++) full[k - 1] = Path.Combine(dir, names[k]);
                return full;
            }
            catch (Exception e)
            {
                Debug.LogError($"[NativeFilePicker] Windows picker failed: {e.Message}");
                return Array.Empty<string>();
            }
            finally
            {
                // The buffer is freed on every path, including after an exception.
                Marshal.FreeHGlobal(pBuf);
            }
        }

        /// <summary>
        /// An empty result or an empty first path becomes null, which is the "cancelled" value for
        /// single-file pickers.
        /// </summary>
        private static string One(string[] paths) => paths.Length == 0 || string.IsNullOrEmpty(paths[0])
            ? null
            : paths[0];

        /// <summary>
        /// Each filter is a description/pattern pair separated by NUL, and the list ends with a
        /// double NUL.
        /// </summary>
        private static string[] PickWin(string title) =>
            RunOpenDialog("PNG images (*.png)\0*.png\0\0", title, null, multi: true);

        private static string PickWinAudio(string title) =>
            One(RunOpenDialog("MP3 audio (*.mp3)\0*.mp3\0\0", title, null, false));

        private static string[] PickWinMultiAudio(string title) =>
            RunOpenDialog("Audio Files (*.mp3;*.wav)\0*.mp3;*.wav\0\0", title, null, multi: true);

        private static string PickWinPsd(string title, string startDir) =>
            One(RunOpenDialog("Photoshop document (*.psd;*.psb)\0*.psd;*.psb\0\0", title, startDir, false));

        private static string PickWinZip(string title) =>
            One(RunOpenDialog("MiriRo project (*.zip)\0*.zip\0\0", title, null, false));
    }
}
