/*
 * Sends a folder to the Windows Recycle Bin by calling the shell's SHFileOperation with a delete
 * request flagged to allow undo. The other flags stop confirmation, progress and error dialogs, so
 * the outcome comes back only as a return code. Send reports success only when that code is zero
 * and nothing was aborted. Otherwise it fills the reason with the code or an abort message, and an
 * exception from the interop call becomes the reason too.
 */
using System.Runtime.InteropServices;

namespace MiroRo.Data
{
    /// <summary>
    /// Puts a folder in the operating system's bin through the shell's own
    /// delete, and reports why when that fails.
    /// </summary>
    internal static class TrashInterop
    {
        private const uint FO_DELETE = 0x0003;
        private const ushort FOF_SILENT = 0x0004;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOERRORUI = 0x0400;

        /// <summary>
        /// Marshaling follows declaration order, so these fields must stay in the shell's order and
        /// use wide strings to match the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public System.IntPtr hwnd;
            public uint wFunc;
            [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
            [MarshalAs(UnmanagedType.LPWStr)] public string pTo;
            public ushort fFlags;
            public int fAnyOperationsAborted;
            public System.IntPtr hNameMappings;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        public static bool Send(string path, out string reason)
        {
            reason = null;
            try
            {
                var op = new SHFILEOPSTRUCT
                {
                    wFunc = FO_DELETE,
                    // The path string is double-null terminated, which is what
                    // SHFileOperation reads rather than measuring the string.
                    pFrom = path + "\0\0",
                    fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI,
                };
                int result = SHFileOperation(ref op);
                // A zero return can still come with an aborted operation, so both values are
                // checked before reporting success.
                if (result == 0 && op.fAnyOperationsAborted == 0) return true;
                reason = result != 0 ? $"Windows returned error {result}" : "the operation was stopped";
                return false;
            }
            catch (System.Exception e)
            {
                reason = e.Message;
                return false;
            }
        }
    }
}
