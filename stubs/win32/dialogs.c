/* Stands in for the Windows comdlg32/shell32 dialogs on Linux under Mono: GetOpenFileName,
 * GetSaveFileName, SHBrowseForFolder and SHGetPathFromIDList show nothing and answer from the
 * environment variable DIALOG_ANSWER, which each dialog reads and clears (unsetenv), so it
 * answers one dialog only. Unset or empty means the user cancelled (the call returns 0 / NULL).
 *
 * Built twice from this one file, as libcomdlg32.so and libshell32.so: Mono finds those by
 * itself beside the assembly that says DllImport("comdlg32.dll") / ("shell32.dll").
 * Mono on Linux marshals CharSet.Auto strings as UTF-8 (Marshal.SystemDefaultCharSize is 1)
 * and looks the entry points up as "Name" first, then "NameA"; both are exported.
 * Mono marshals the caller's buffer of NULs in as an empty string, so the answer is never
 * written into it: the struct comes by ref, and the chosen path goes back in a newly
 * malloc'd string in its `file` field, which Mono reads back on return. Mono frees the string
 * fields it finds there after the call, so the copies it put in (malloc'd too) are freed here
 * as they are replaced; otherwise each dialog would leak them. */
#include <stddef.h>
#include <stdlib.h>
#include <string.h>

/* The OpenFileName struct of the scripts (OPENFILENAME), with strings as UTF-8. */
struct ofn {
    int structSize; void *dlgOwner, *instance;
    char *filter, *customFilter; int maxCustFilter, filterIndex;
    char *file; int maxFile; char *fileTitle; int maxFileTitle;
    char *initialDir, *title; int flags; short fileOffset, fileExtension;
    char *defExt; void *custData, *hook; char *templateName;
    void *reservedPtr; int reservedInt; void *tempPtr;
};

/* BROWSEINFO */
struct browseinfo {
    void *hwndOwner, *pidlRoot; char *pszDisplayName, *lpszTitle;
    unsigned ulFlags; void *lpfn, *lParam; int iImage;
};

/* The answer to this dialog (malloc'd, to be freed by the caller), or NULL for "cancelled". */
static char *take_answer(void)
{
    const char *v = getenv("DIALOG_ANSWER");
    char *a = (v && *v) ? strdup(v) : NULL;
    unsetenv("DIALOG_ANSWER");
    return a;
}

/* Length in UTF-16 units (Windows' characters) of the first n bytes of UTF-8 s. */
static int u16len(const char *s, size_t n)
{
    int len = 0;
    for (size_t i = 0; i < n && s[i]; i++) {
        unsigned char c = (unsigned char)s[i];
        if ((c & 0xC0) != 0x80) len += (c >= 0xF0) ? 2 : 1;
    }
    return len;
}

/* The part after the last '/' or '\'. */
static const char *base_name(const char *p)
{
    const char *b = p;
    for (; *p; p++) if (*p == '/' || *p == '\\') b = p + 1;
    return b;
}

static int file_dialog(struct ofn *o)
{
    char *a = take_answer();
    /* As on Windows: a struct too small (OPENFILENAME_SIZE_VERSION_400 is the least), or a
     * path that does not fit in maxFile characters with its NUL, makes the call fail. */
    if (!a || !o || o->structSize < (int)offsetof(struct ofn, reservedPtr)
        || u16len(a, (size_t)-1) >= o->maxFile) {
        free(a);
        return 0;
    }
    const char *b = base_name(a), *dot = strrchr(b, '.');
    free(o->file);
    o->file = a;
    o->fileOffset = (short)u16len(a, (size_t)(b - a));
    o->fileExtension = dot ? (short)u16len(a, (size_t)(dot + 1 - a)) : 0;
    if (o->fileTitle) {
        free(o->fileTitle);
        o->fileTitle = strdup(b);
    }
    return 1;
}

int GetOpenFileName(struct ofn *o) { return file_dialog(o); }
int GetSaveFileName(struct ofn *o) { return file_dialog(o); }
int GetOpenFileNameA(struct ofn *o) __attribute__((alias("GetOpenFileName")));
int GetSaveFileNameA(struct ofn *o) __attribute__((alias("GetSaveFileName")));

/* The pidl is the chosen folder's path itself (malloc'd: Marshal.FreeCoTaskMem frees it). */
void *SHBrowseForFolder(struct browseinfo *bi)
{
    char *a = take_answer();
    if (a && bi && bi->pszDisplayName) {
        free(bi->pszDisplayName);
        bi->pszDisplayName = strdup(base_name(a));
    }
    return a;
}

/* Copies the path into pszPath, a buffer of MAX_PATH (260) bytes as Mono's
 * SystemDefaultCharSize is 1; a longer path fails, as it does on Windows. */
int SHGetPathFromIDList(const char *pidl, char *pszPath)
{
    if (!pidl || !pszPath || !*pidl || strlen(pidl) >= 260) return 0;
    strcpy(pszPath, pidl);
    return 1;
}

void *SHBrowseForFolderA(struct browseinfo *bi) __attribute__((alias("SHBrowseForFolder")));
int SHGetPathFromIDListA(const char *pidl, char *pszPath) __attribute__((alias("SHGetPathFromIDList")));
