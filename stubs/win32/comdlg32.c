/* Stand-in for Windows comdlg32.dll (built as comdlg32.dll.so by stubs/win32/win32.proj): the open-file dialog.
   There is no screen, so the "user's pick" comes from the environment variable PT_PICK_FILE: one path, or several
   separated by ':' for a multi-select dialog. Unset or empty, the dialog answers as a cancel. The answer is written
   into the caller's buffer as GetOpenFileNameW does (UTF-16; multi-select Explorer style: folder, NUL, each name,
   NUL, and a final NUL). CommDlgExtendedError tells a cancel (0) from a failure, as on Windows. */
#include <errno.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include "utf16.h"

#define OFN_ALLOWMULTISELECT 0x00000200
#define OFN_FILEMUSTEXIST    0x00001000
#define CDERR_STRUCTSIZE     0x0001
#define CDERR_INITIALIZATION 0x0002
#define FNERR_BUFFERTOOSMALL 0x3003
#define MAX_PICKS 256

typedef struct
{
    int32_t lStructSize;
    void *hwndOwner;
    void *hInstance;
    const WCHAR16 *lpstrFilter;
    WCHAR16 *lpstrCustomFilter;
    int32_t nMaxCustFilter;
    int32_t nFilterIndex;
    WCHAR16 *lpstrFile;
    int32_t nMaxFile;
    WCHAR16 *lpstrFileTitle;
    int32_t nMaxFileTitle;
    const WCHAR16 *lpstrInitialDir;
    const WCHAR16 *lpstrTitle;
    int32_t Flags;
    int16_t nFileOffset;
    int16_t nFileExtension;
    const WCHAR16 *lpstrDefExt;
    intptr_t lCustData;
    void *lpfnHook;
    void *lpTemplateName;
    void *pvReserved;
    int32_t dwReserved;
    int32_t FlagsEx;
} OPENFILENAMEW;

static int _lastError;

int CommDlgExtendedError(void)
{
    return _lastError;
}

/* Appends s (UTF-8) and a NUL at *at; 0 when the buffer is too small. */
static int put(OPENFILENAMEW *ofn, long *at, const char *s)
{
    long n = utf8_to_w16(s, ofn->lpstrFile + *at, (size_t)(ofn->nMaxFile - *at));
    if (n < 0 || *at + n + 1 > ofn->nMaxFile) return 0;
    *at += n;
    ofn->lpstrFile[(*at)++] = 0;
    return 1;
}

int GetOpenFileNameW(OPENFILENAMEW *ofn)
{
    _lastError = 0;
    if (!ofn || ofn->lStructSize != (int32_t)sizeof(OPENFILENAMEW)) { _lastError = CDERR_STRUCTSIZE; return 0; }
    if (!ofn->lpstrFile || ofn->nMaxFile <= 0) { _lastError = CDERR_INITIALIZATION; return 0; }

    char *title = w16_to_utf8(ofn->lpstrTitle, w16len(ofn->lpstrTitle));
    const char *pick = getenv("PT_PICK_FILE");
    if (!pick || !*pick)
    {
        fprintf(stderr, "[comdlg32 stand-in] \"%s\": cancelled (PT_PICK_FILE is not set)\n", title ? title : "");
        free(title);
        return 0;
    }

    /* Split the pick into absolute paths. */
    char *list = strdup(pick), *save = NULL, *paths[MAX_PICKS];
    int count = 0;
    for (char *p = strtok_r(list, ":", &save); p && count < MAX_PICKS; p = strtok_r(NULL, ":", &save))
    {
        char full[PATH_MAX];
        struct stat st;
        if (!realpath(p, full)) snprintf(full, sizeof full, "%s", p);
        /* The dialog lets no one pick a file that is not there when the caller asks for existing ones. */
        if ((ofn->Flags & OFN_FILEMUSTEXIST) && (stat(full, &st) != 0 || !S_ISREG(st.st_mode)))
        {
            fprintf(stderr, "[comdlg32 stand-in] \"%s\": cancelled (%s is not an existing file)\n", title ? title : "", full);
            for (int i = 0; i < count; i++) free(paths[i]);
            free(list);
            free(title);
            return 0;
        }
        paths[count++] = strdup(full);
    }
    free(list);
    if (count == 0)
    {
        free(title);
        return 0;
    }
    if (count > 1 && !(ofn->Flags & OFN_ALLOWMULTISELECT))
    {
        fprintf(stderr, "[comdlg32 stand-in] single-file dialog: taking only the first of %d picks\n", count);
        while (count > 1) free(paths[--count]);
    }

    int ok = 1;
    long at = 0;
    if (count == 1)
    {
        /* One file: its full path, with the offsets of its name and extension. */
        ok = put(ofn, &at, paths[0]);
        if (ok)
        {
            const char *slash = strrchr(paths[0], '/'), *dot = strrchr(paths[0], '.');
            ofn->nFileOffset = (int16_t)(slash ? w16units(paths[0], (size_t)(slash - paths[0]) + 1) : 0);
            ofn->nFileExtension = (int16_t)(dot && dot > slash ? w16units(paths[0], (size_t)(dot - paths[0]) + 1) : 0);
            if (ofn->lpstrFileTitle && ofn->nMaxFileTitle > 0)
            {
                long n = utf8_to_w16(slash ? slash + 1 : paths[0], ofn->lpstrFileTitle, (size_t)ofn->nMaxFileTitle - 1);
                ofn->lpstrFileTitle[n < 0 ? 0 : n] = 0;
            }
        }
    }
    else
    {
        /* Several files: the folder they share, then each name (Explorer-style multi-select). */
        char *dir = strdup(paths[0]);
        *strrchr(dir, '/') = 0;
        ok = put(ofn, &at, *dir ? dir : "/");
        ofn->nFileOffset = (int16_t)at;
        ofn->nFileExtension = 0;
        for (int i = 0; ok && i < count; i++)
        {
            char *slash = strrchr(paths[i], '/');
            if ((size_t)(slash - paths[i]) != strlen(dir) || strncmp(paths[i], dir, strlen(dir)) != 0)
            {
                fprintf(stderr, "[comdlg32 stand-in] cancelled: picks of one dialog share one folder (%s)\n", paths[i]);
                free(dir);
                for (int j = 0; j < count; j++) free(paths[j]);
                free(title);
                return 0;
            }
            ok = put(ofn, &at, slash + 1);
        }
        if (ok && at < ofn->nMaxFile) ofn->lpstrFile[at++] = 0;
        else ok = 0;
        free(dir);
    }

    if (!ok)
    {
        /* As on Windows: the first two bytes hold the size needed (not computed here: the whole pick). */
        _lastError = FNERR_BUFFERTOOSMALL;
        ofn->lpstrFile[0] = (WCHAR16)(strlen(pick) + 2);
        if (ofn->nMaxFile > 1) ofn->lpstrFile[1] = 0;
    }
    else
    {
        fprintf(stderr, "[comdlg32 stand-in] \"%s\": picked %s%s\n", title ? title : "", paths[0], count > 1 ? " and more" : "");
    }
    for (int i = 0; i < count; i++) free(paths[i]);
    free(title);
    return ok;
}
