/* Stand-in for Windows shell32.dll (built as shell32.dll.so by stubs/win32/win32.proj): SHFileOperation(W) for
   FO_DELETE, the shell's delete. With FOF_ALLOWUNDO each item goes to the freedesktop.org trash (the bin of Linux
   desktops): $XDG_DATA_HOME/Trash (default ~/.local/share/Trash), moved into files/ under a free name with its
   info/<name>.trashinfo beside it, as the Trash specification lays out. Without FOF_ALLOWUNDO it is deleted for
   good, as on Windows. Other operations are refused. Returns 0 on success, else a Windows error number. */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>
#include "utf16.h"

#define FO_DELETE     0x0003
#define FOF_ALLOWUNDO 0x0040
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED  5
#define ERROR_INVALID_FUNCTION 1
#define DE_ERROR_UNKNOWN 0x402

typedef struct
{
    void *hwnd;
    uint32_t wFunc;
    const WCHAR16 *pFrom;
    const WCHAR16 *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const WCHAR16 *lpszProgressTitle;
} SHFILEOPSTRUCTW;

static int winerror(int e)
{
    return e == ENOENT ? ERROR_FILE_NOT_FOUND : (e == EACCES || e == EPERM) ? ERROR_ACCESS_DENIED : DE_ERROR_UNKNOWN;
}

/* Runs a command (no shell) and waits; 0 when it exited with 0. */
static int run(char *const argv[])
{
    pid_t pid = fork();
    if (pid < 0) return -1;
    if (pid == 0) { execvp(argv[0], argv); _exit(127); }
    int status;
    while (waitpid(pid, &status, 0) < 0) if (errno != EINTR) return -1;
    return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : -1;
}

static int mkdirs(const char *path)
{
    char tmp[PATH_MAX];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++)
        if (*p == '/') { *p = 0; if (mkdir(tmp, 0700) != 0 && errno != EEXIST) return -1; *p = '/'; }
    return mkdir(tmp, 0700) != 0 && errno != EEXIST ? -1 : 0;
}

/* Percent-encodes a path for the Path= line (RFC 2396: unreserved characters and '/' stay). */
static void encode_path(const char *s, FILE *f)
{
    for (const unsigned char *p = (const unsigned char *)s; *p; p++)
    {
        if ((*p >= 'a' && *p <= 'z') || (*p >= 'A' && *p <= 'Z') || (*p >= '0' && *p <= '9') || strchr("/-_.!~*'()", *p))
            fputc(*p, f);
        else
            fprintf(f, "%%%02X", *p);
    }
}

static int trash_one(const char *path)
{
    char full[PATH_MAX], trash[PATH_MAX], files[PATH_MAX], info[PATH_MAX];
    struct stat st;
    if (lstat(path, &st) != 0) return winerror(errno);
    /* The item itself is moved, a link included, so only its folder is resolved. */
    char parent[PATH_MAX], folder[PATH_MAX];
    snprintf(parent, sizeof parent, "%s", path);
    char *cut = strrchr(parent, '/');
    while (cut && cut > parent && cut[1] == 0) { *cut = 0; cut = strrchr(parent, '/'); }
    const char *leaf = cut ? cut + 1 : parent;
    if (cut == parent) snprintf(folder, sizeof folder, "/");
    else if (cut) { *cut = 0; if (!realpath(parent, folder)) return winerror(errno); }
    else if (!getcwd(folder, sizeof folder)) return winerror(errno);
    snprintf(full, sizeof full, "%s/%s", strcmp(folder, "/") == 0 ? "" : folder, leaf);

    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (data && *data) snprintf(trash, sizeof trash, "%s/Trash", data);
    else snprintf(trash, sizeof trash, "%s/.local/share/Trash", home ? home : "");
    snprintf(files, sizeof files, "%s/files", trash);
    snprintf(info, sizeof info, "%s/info", trash);
    if (mkdirs(files) != 0 || mkdirs(info) != 0) return winerror(errno);

    /* A free name: the item's own, then "name.2", "name.3", ... The .trashinfo file is created exclusively
       first, which is how the specification reserves a name. */
    const char *base = strrchr(full, '/') ? strrchr(full, '/') + 1 : full;
    char name[NAME_MAX + 1], infoFile[PATH_MAX], target[PATH_MAX];
    int fd = -1;
    for (int n = 1; fd < 0 && n < 10000; n++)
    {
        if (n == 1) snprintf(name, sizeof name, "%s", base);
        else snprintf(name, sizeof name, "%s.%d", base, n);
        snprintf(infoFile, sizeof infoFile, "%s/%s.trashinfo", info, name);
        snprintf(target, sizeof target, "%s/%s", files, name);
        if (access(target, F_OK) == 0) continue;
        fd = open(infoFile, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd < 0 && errno != EEXIST) return winerror(errno);
    }
    if (fd < 0) return DE_ERROR_UNKNOWN;

    FILE *f = fdopen(fd, "w");
    char when[32];
    time_t now = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    fputs("[Trash Info]\nPath=", f);
    encode_path(full, f);
    fprintf(f, "\nDeletionDate=%s\n", when);
    fclose(f);

    if (rename(full, target) != 0)
    {
        int e = errno;
        /* Another filesystem: mv copies and removes, as a desktop's trash does for the home trash. */
        char *argv[] = { "mv", "--", full, target, NULL };
        if (e != EXDEV || run(argv) != 0)
        {
            unlink(infoFile);
            return winerror(e == EXDEV ? EIO : e);
        }
    }
    fprintf(stderr, "[shell32 stand-in] %s -> %s\n", full, target);
    return 0;
}

static int delete_one(const char *path)
{
    struct stat st;
    if (lstat(path, &st) != 0) return winerror(errno);
    char *argv[] = { "rm", "-rf", "--", (char *)path, NULL };
    return run(argv) == 0 ? 0 : DE_ERROR_UNKNOWN;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (!op || !op->pFrom) return ERROR_INVALID_FUNCTION;
    op->fAnyOperationsAborted = 0;
    if (op->wFunc != FO_DELETE)
    {
        fprintf(stderr, "[shell32 stand-in] SHFileOperation: only FO_DELETE is stood in for (asked %u)\n", op->wFunc);
        return ERROR_INVALID_FUNCTION;
    }
    /* pFrom is a list of NUL-terminated paths ending in an empty one. */
    for (const WCHAR16 *p = op->pFrom; *p; p += w16len(p) + 1)
    {
        char *path = w16_to_utf8(p, w16len(p));
        int result = (op->fFlags & FOF_ALLOWUNDO) ? trash_one(path) : delete_one(path);
        free(path);
        if (result != 0) return result;
    }
    return 0;
}

/* The unsuffixed name: .NET on Linux binds the name as written in [DllImport], without the W that Windows adds. */
int SHFileOperation(SHFILEOPSTRUCTW *op)
{
    return SHFileOperationW(op);
}
