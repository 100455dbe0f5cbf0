/*
 * Stand-in for the Win32 functions that the launcher calls through P/Invoke (kernel32, user32 and
 * shell32), doing their work over POSIX so the launcher runs under Mono on Linux. stubs/run builds
 * it and maps kernel32.dll, user32.dll and shell32.dll to it in a Mono config of its own.
 *
 * Paths arrive in UTF-16, often with the \\?\ prefix and backslashes: both are converted. A
 * symbolic link is the Linux form of a reparse point (a junction, when it points at a folder).
 * Failures leave the Windows error code in errno, which Mono hands to Marshal.GetLastWin32Error.
 *
 * Mono closes a returned file handle through its own handle table, never through this library, so
 * a handle is only a slot remembering a path: no descriptor is kept open for it.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <fnmatch.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef struct { DWORD low, high; } FILETIME;
typedef struct {
    DWORD attributes; FILETIME creation, access, write;
    DWORD volume, size_high, size_low, links, index_high, index_low;
} BY_HANDLE_FILE_INFORMATION;
typedef struct {
    DWORD attributes; FILETIME creation, access, write;
    DWORD size_high, size_low, reserved0, reserved1;
    WCHAR name[260]; WCHAR alternate[14];
} WIN32_FIND_DATAW;

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define READONLY 0x1
#define DIRECTORY 0x10
#define NORMAL 0x80
#define REPARSE 0x400
#define OPEN_REPARSE_POINT 0x00200000
#define FSCTL_SET_REPARSE_POINT 0x900A4
/* Handle values far above any descriptor, so Mono's close of one never touches its own files. */
#define HANDLE_BASE 0x40000000
#define SLOTS 256

static int windows_error(int error) {
    switch (error) {
    case ENOENT: return 2;
    case ENOTDIR: return 3;
    case EACCES: case EPERM: case EROFS: return 5;
    case EBUSY: case ETXTBSY: return 32;
    case EEXIST: return 183;
    case ENOTEMPTY: return 145;
    case EXDEV: return 17;
    case ENAMETOOLONG: return 206;
    case EINVAL: return 87;
    default: return 31;
    }
}
static int fail(int code) { errno = code; return 0; }
static int fail_errno(void) { return fail(windows_error(errno)); }

static size_t wide_length(const WCHAR *text) { size_t n = 0; while (text[n]) n++; return n; }

/* UTF-16 to UTF-8, for count units or up to the terminator when count is -1. Three bytes a unit
 * are enough: a character of four bytes takes two units. */
static char *narrow(const WCHAR *text, long count) {
    size_t n = count < 0 ? wide_length(text) : (size_t)count, used = 0;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) out[used++] = (char)c;
        else if (c < 0x800) { out[used++] = (char)(0xC0 | c >> 6); out[used++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[used++] = (char)(0xE0 | c >> 12); out[used++] = (char)(0x80 | (c >> 6 & 0x3F)); out[used++] = (char)(0x80 | (c & 0x3F)); }
        else { out[used++] = (char)(0xF0 | c >> 18); out[used++] = (char)(0x80 | (c >> 12 & 0x3F)); out[used++] = (char)(0x80 | (c >> 6 & 0x3F)); out[used++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[used] = 0;
    return out;
}

/* UTF-8 to UTF-16 into out (capacity units, terminator included); returns the units needed
 * without the terminator. */
static size_t widen(const char *text, WCHAR *out, size_t capacity) {
    size_t used = 0;
    const unsigned char *s = (const unsigned char *)text;
    while (*s) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*s++ & 0x3F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *s++ & 0x3F; }
        if (c >= 0x10000) {
            if (used + 2 < capacity) { out[used] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)); out[used + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
            used += 2;
        } else {
            if (used + 1 < capacity) out[used] = (WCHAR)c;
            used++;
        }
    }
    if (capacity) out[used < capacity ? used : capacity - 1] = 0;
    return used;
}

/* A Windows path to a POSIX one: the \\?\ or \??\ prefix goes and backslashes become slashes. */
static char *posix_path(const char *path) {
    if (!strncmp(path, "\\\\?\\", 4) || !strncmp(path, "\\??\\", 4)) path += 4;
    char *out = strdup(path);
    for (char *c = out; *c; c++) if (*c == '\\') *c = '/';
    return out;
}
static char *from_wide(const WCHAR *path) { char *text = narrow(path, -1), *out = posix_path(text); free(text); return out; }

static DWORD attributes_of(const char *path, const struct stat *link) {
    struct stat target;
    if (S_ISLNK(link->st_mode)) return REPARSE | (stat(path, &target) == 0 && S_ISDIR(target.st_mode) ? DIRECTORY : 0);
    DWORD attributes = S_ISDIR(link->st_mode) ? DIRECTORY : 0;
    if (!(link->st_mode & S_IWUSR)) attributes |= READONLY;
    return attributes ? attributes : NORMAL;
}
static FILETIME file_time(struct timespec time) {
    uint64_t ticks = ((uint64_t)time.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)time.tv_nsec / 100;
    FILETIME result = { (DWORD)ticks, (DWORD)(ticks >> 32) };
    return result;
}

static struct { char *path; int own_link; } slots[SLOTS];
static int next_slot;

static char *slot_path(void *handle, int *own_link) {
    intptr_t index = (intptr_t)handle - HANDLE_BASE;
    if (index < 0 || index >= SLOTS || !slots[index].path) { errno = 6; return NULL; }
    *own_link = slots[index].own_link;
    return slots[index].path;
}
static int look(const char *path, int own_link, struct stat *info) { return own_link ? lstat(path, info) : stat(path, info); }

void *CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security, DWORD creation, DWORD flags, void *template_file) {
    char *path = from_wide(name);
    int own_link = (flags & OPEN_REPARSE_POINT) != 0;
    struct stat info;
    if (creation == 2) {
        int fd = open(path, O_WRONLY | O_CREAT | O_TRUNC, 0666);
        if (fd < 0) { fail_errno(); free(path); return INVALID_HANDLE; }
        close(fd);
    } else if (creation != 3) { free(path); fail(87); return INVALID_HANDLE; }
    else if (look(path, own_link, &info) != 0) { fail_errno(); free(path); return INVALID_HANDLE; }
    int index = next_slot++ % SLOTS;
    free(slots[index].path);
    slots[index].path = path; slots[index].own_link = own_link;
    return (void *)(intptr_t)(HANDLE_BASE + index);
}

int GetFileInformationByHandle(void *handle, BY_HANDLE_FILE_INFORMATION *result) {
    int own_link; struct stat info;
    char *path = slot_path(handle, &own_link);
    if (!path) return 0;
    if (look(path, own_link, &info) != 0) return fail_errno();
    memset(result, 0, sizeof *result);
    result->attributes = attributes_of(path, &info);
    result->creation = file_time(info.st_ctim); result->access = file_time(info.st_atim); result->write = file_time(info.st_mtim);
    result->volume = (DWORD)info.st_dev;
    result->size_high = (DWORD)((uint64_t)info.st_size >> 32); result->size_low = (DWORD)info.st_size;
    result->links = (DWORD)info.st_nlink;
    result->index_high = (DWORD)((uint64_t)info.st_ino >> 32); result->index_low = (DWORD)info.st_ino;
    return 1;
}

/* The final path is \\?\ and the real path; a link opened as itself keeps its own name. */
DWORD GetFinalPathNameByHandleW(void *handle, WCHAR *buffer, DWORD size, DWORD flags) {
    int own_link; struct stat info;
    char *path = slot_path(handle, &own_link), real[PATH_MAX], final[PATH_MAX + 8];
    if (!path) return 0;
    if (own_link && lstat(path, &info) == 0 && S_ISLNK(info.st_mode)) {
        char *copy = strdup(path), *slash = strrchr(copy, '/');
        const char *parent = slash == copy ? "/" : copy;
        if (slash) *slash = 0;
        if (!slash || !realpath(parent, real)) { free(copy); return fail_errno(); }
        snprintf(final, sizeof final, "\\\\?\\%s/%s", strcmp(real, "/") ? real : "", slash + 1);
        free(copy);
    } else {
        if (!realpath(path, real)) return fail_errno();
        snprintf(final, sizeof final, "\\\\?\\%s", real);
    }
    size_t needed = widen(final, buffer, size);
    return (DWORD)(needed < size ? needed : needed + 1);
}

DWORD GetFileAttributesW(const WCHAR *name) {
    char *path = from_wide(name);
    struct stat info;
    DWORD result = lstat(path, &info) == 0 ? attributes_of(path, &info) : (fail_errno(), 0xFFFFFFFF);
    free(path);
    return result;
}

int SetFileAttributesW(const WCHAR *name, DWORD attributes) {
    char *path = from_wide(name);
    struct stat info;
    int ok = stat(path, &info) == 0 &&
        chmod(path, attributes & READONLY ? info.st_mode & ~(S_IWUSR | S_IWGRP | S_IWOTH) : info.st_mode | S_IWUSR) == 0;
    if (!ok) fail_errno();
    free(path);
    return ok;
}

int DeleteFileW(const WCHAR *name) {
    char *path = from_wide(name);
    int ok = unlink(path) == 0;
    if (!ok) fail_errno();
    free(path);
    return ok;
}

/* A link is removed itself, never its target. */
int RemoveDirectoryW(const WCHAR *name) {
    char *path = from_wide(name);
    struct stat info;
    int ok = lstat(path, &info) == 0 && (S_ISLNK(info.st_mode) ? unlink(path) : rmdir(path)) == 0;
    if (!ok) fail_errno();
    free(path);
    return ok;
}

int CreateDirectoryW(const WCHAR *name, void *security) {
    char *path = from_wide(name);
    int ok = mkdir(path, 0777) == 0;
    if (!ok) fail_errno();
    free(path);
    return ok;
}

int CreateHardLinkW(const WCHAR *name, const WCHAR *existing, void *security) {
    char *path = from_wide(name), *target = from_wide(existing);
    int ok = link(target, path) == 0;
    if (!ok) fail_errno();
    free(path); free(target);
    return ok;
}

typedef struct { DIR *listing; char *folder, *pattern; } Search;

static int next_match(Search *search, WIN32_FIND_DATAW *data) {
    struct dirent *entry;
    while ((entry = readdir(search->listing))) {
        if (fnmatch(search->pattern, entry->d_name, 0) != 0) continue;
        char *path = malloc(strlen(search->folder) + strlen(entry->d_name) + 2);
        sprintf(path, "%s/%s", search->folder, entry->d_name);
        struct stat info;
        memset(data, 0, sizeof *data);
        if (lstat(path, &info) == 0) {
            data->attributes = attributes_of(path, &info);
            data->creation = file_time(info.st_ctim); data->access = file_time(info.st_atim); data->write = file_time(info.st_mtim);
            data->size_high = (DWORD)((uint64_t)info.st_size >> 32); data->size_low = (DWORD)info.st_size;
        }
        free(path);
        widen(entry->d_name, data->name, 260);
        return 1;
    }
    return fail(18);
}

/* Lists "." and ".." too, as Windows does; the end of a listing is error 18. */
void *FindFirstFileW(const WCHAR *name, WIN32_FIND_DATAW *data) {
    char *path = from_wide(name), *slash = strrchr(path, '/');
    if (!slash) { free(path); fail(3); return INVALID_HANDLE; }
    *slash = 0;
    Search *search = calloc(1, sizeof *search);
    search->folder = strdup(*path ? path : "/"); search->pattern = strdup(slash + 1);
    free(path);
    search->listing = opendir(search->folder);
    if (!search->listing || !next_match(search, data)) {
        int code = search->listing ? 2 : windows_error(errno) == 2 ? 3 : windows_error(errno);
        if (search->listing) closedir(search->listing);
        free(search->folder); free(search->pattern); free(search);
        fail(code);
        return INVALID_HANDLE;
    }
    return search;
}

int FindNextFileW(void *handle, WIN32_FIND_DATAW *data) { return next_match(handle, data); }

int FindClose(void *handle) {
    Search *search = handle;
    closedir(search->listing); free(search->folder); free(search->pattern); free(search);
    return 1;
}

/* FSCTL_SET_REPARSE_POINT with a mount-point buffer: the empty folder becomes a link to the
 * buffer's substitute name. */
int DeviceIoControl(void *handle, DWORD code, const unsigned char *input, int input_length, void *output, int output_length, DWORD *returned, void *overlapped) {
    int own_link;
    char *path = slot_path(handle, &own_link);
    if (!path) return 0;
    if (code != FSCTL_SET_REPARSE_POINT || input_length < 16) return fail(1);
    uint16_t offset, length;
    memcpy(&offset, input + 8, 2); memcpy(&length, input + 10, 2);
    if (16 + offset + length > input_length) return fail(87);
    WCHAR *substitute = malloc(length + 2);
    memcpy(substitute, input + 16 + offset, length);
    char *text = narrow(substitute, length / 2), *target = posix_path(text);
    free(substitute); free(text);
    int ok = rmdir(path) == 0 && symlink(target, path) == 0;
    if (!ok) fail_errno();
    free(target);
    if (returned) *returned = 0;
    return ok;
}

DWORD GetCurrentThreadId(void) { return (DWORD)syscall(SYS_gettid); }

/* The window station is the X display; its one desktop is "Default". */
void *GetProcessWindowStation(void) { return (void *)1; }
void *GetThreadDesktop(DWORD thread) { return (void *)2; }

int GetUserObjectInformationW(void *handle, int index, WCHAR *value, DWORD length, DWORD *needed) {
    const char *name = handle == (void *)1 ? getenv("DISPLAY") : handle == (void *)2 ? "Default" : NULL;
    if (index != 2 || !name || !*name) return fail(6);
    size_t units = widen(name, value, length / 2) + 1;
    if (needed) *needed = (DWORD)(units * 2);
    return units * 2 <= length ? 1 : fail(122);
}

/* Nothing on Linux caches shortcut icons. */
void SHChangeNotify(long event, unsigned flags, const void *item, const void *other) {}
