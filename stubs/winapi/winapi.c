/* Stand-in for the few kernel32.dll and shell32.dll functions WindowsFileSystem imports,
 * used only off Windows: Mono maps those DLL names here through the dllmap in
 * Telmeria.Hubic.Sync.Windows.dll.config. Strings are UTF-16 as Windows passes them; a path may
 * use '\' or '/' and the "\\?\" prefix. Build: gcc -shared -fPIC -o libwinapi.so winapi.c */
#define _XOPEN_SOURCE 700
#include <dirent.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;

/* UTF-16 path to a UTF-8 host path: no long-path prefix, '\' becomes '/'. */
static char *to_host(const WCHAR *s)
{
    size_t n = 0, o = 0;
    while (s[n]) n++;
    char *r = malloc(n * 3 + 1);
    if (n >= 4 && s[0] == '\\' && s[1] == '\\' && s[2] == '?' && s[3] == '\\') s += 4;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) r[o++] = c;
        else if (c < 0x800) { r[o++] = 0xC0 | c >> 6; r[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { r[o++] = 0xE0 | c >> 12; r[o++] = 0x80 | (c >> 6 & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
        else { r[o++] = 0xF0 | c >> 18; r[o++] = 0x80 | (c >> 12 & 0x3F); r[o++] = 0x80 | (c >> 6 & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
    }
    r[o] = 0;
    return r;
}

/* Writes UTF-8 s as UTF-16 into buf (size in characters). Returns the length without the NUL when
 * it fits, else the size needed with the NUL, as the Windows path functions do. */
static uint32_t from_host(const char *s, WCHAR *buf, uint32_t size)
{
    WCHAR *tmp = malloc((strlen(s) + 1) * 2 * sizeof(WCHAR));
    uint32_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*p++ & 0x3F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *p++ & 0x3F; }
        if (c >= 0x10000) { c -= 0x10000; tmp[n++] = 0xD800 + (c >> 10); tmp[n++] = 0xDC00 + (c & 0x3FF); }
        else tmp[n++] = c;
    }
    if (n + 1 > size || !buf) { free(tmp); return n + 1; }
    memcpy(buf, tmp, n * sizeof(WCHAR));
    buf[n] = 0;
    free(tmp);
    return n;
}

/* The path with each name as stored on disk: a name that is not there exactly is looked up
 * without regard to case, as on Windows. NULL when the path does not exist. */
static char *stored_path(const char *path)
{
    char *copy = strdup(path), *save = NULL, *name;
    char *r = calloc(strlen(path) + 2, 1);
    struct stat st;
    if (path[0] == '/') strcpy(r, "/");
    for (name = strtok_r(copy, "/", &save); name; name = strtok_r(NULL, "/", &save)) {
        size_t len = strlen(r);
        if (len && r[len - 1] != '/') strcat(r, "/");
        len = strlen(r);
        strcat(r, name);
        if (lstat(r, &st) == 0) continue;
        r[len] = 0;
        DIR *d = opendir(len ? r : ".");
        struct dirent *e = NULL;
        while (d && (e = readdir(d)) && strcasecmp(e->d_name, name) != 0) ;
        strcat(r, e && d ? e->d_name : name);
        if (d) closedir(d);
        if (lstat(r, &st) != 0) { free(copy); free(r); return NULL; }
    }
    free(copy);
    return r;
}

static uint32_t path_call(const WCHAR *in, WCHAR *out, uint32_t size)
{
    char *host = to_host(in), *stored = stored_path(host);
    uint32_t n = stored ? from_host(stored, out, size) : 0;
    free(host);
    free(stored);
    return n;
}

/* No 8.3 names here: the short name of a path is the path as stored. */
uint32_t GetShortPathNameW(const WCHAR *longPath, WCHAR *shortPath, uint32_t size)
{
    return path_call(longPath, shortPath, size);
}

uint32_t GetLongPathNameW(const WCHAR *shortPath, WCHAR *longPath, uint32_t size)
{
    return path_call(shortPath, longPath, size);
}

typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const WCHAR *pFrom;
    const WCHAR *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const WCHAR *lpszProgressTitle;
} SHFILEOPSTRUCTW;

#define FO_DELETE 3

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    return remove(path);
}

/* Only FO_DELETE: each item of the double-NUL-terminated list is deleted for good (there is no
 * recycle bin here). Returns 0, or 2 when an item is missing, or 1 on another failure. */
int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    const WCHAR *item;
    int ret = 0;
    if (op->wFunc != FO_DELETE) return 1;
    for (item = op->pFrom; *item; ) {
        struct stat st;
        char *host = to_host(item);
        if (lstat(host, &st) != 0) ret = 2;
        else if (nftw(host, remove_entry, 16, FTW_DEPTH | FTW_PHYS) != 0) ret = 1;
        free(host);
        while (*item) item++;
        item++;
    }
    return ret;
}

/* Explorer is not here: nothing to notify. */
void SHChangeNotify(int32_t eventId, uint32_t flags, const void *item1, const void *item2)
{
}
