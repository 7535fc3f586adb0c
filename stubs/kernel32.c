/* Stand-in for KERNEL32.dll (the Windows base API): CreateFileW, ReadFile, WriteFile, SetFilePointer, GetFileSize and CloseHandle over POSIX files, the handle being the descriptor; EncodePointer and DecodePointer. */
#define _GNU_SOURCE
#define _FILE_OFFSET_BITS 64
#include <stdint.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <unistd.h>
#include <sys/random.h>
#include <sys/stat.h>

#define INVALID_HANDLE ((void *)(intptr_t)-1)

/* UTF-16 to UTF-8, surrogate pairs joined; -1 when it does not fit. */
static int utf16_to_utf8(const uint16_t *w, char *out, size_t cap)
{
    size_t n = 0;
    while (*w) {
        uint32_t c = *w++;
        if (c >= 0xD800 && c <= 0xDBFF && *w >= 0xDC00 && *w <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (*w++ - 0xDC00);
        if (cap - n < 5)
            return -1;
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return 0;
}

/* GENERIC_READ 0x80000000, GENERIC_WRITE 0x40000000; CREATE_ALWAYS 2, OPEN_EXISTING 3. */
void *CreateFileW(const uint16_t *name, unsigned int access, unsigned int share,
                  void *security, unsigned int disposition, unsigned int flags, void *templ)
{
    char path[PATH_MAX];
    int read = (access & 0x80000000u) != 0, write = (access & 0x40000000u) != 0;
    int oflags = (read && write) ? O_RDWR : write ? O_WRONLY : O_RDONLY;
    int fd;

    (void)share; (void)security; (void)flags; (void)templ;
    if (disposition == 2)
        oflags |= O_CREAT | O_TRUNC;
    else if (disposition != 3)
        return INVALID_HANDLE;
    if (utf16_to_utf8(name, path, sizeof path) != 0)
        return INVALID_HANDLE;
    fd = open(path, oflags | O_CLOEXEC, 0666);
    return fd < 0 ? INVALID_HANDLE : (void *)(intptr_t)fd;
}

int ReadFile(void *h, void *buf, unsigned int len, unsigned int *done, void *overlapped)
{
    ssize_t r = 1;
    (void)overlapped;
    *done = 0;
    while (*done < len && (r = read((int)(intptr_t)h, (char *)buf + *done, len - *done)) != 0) {
        if (r < 0 && errno != EINTR)
            return 0;
        if (r > 0)
            *done += (unsigned int)r;
    }
    return 1;
}

int WriteFile(void *h, const void *buf, unsigned int len, unsigned int *done, void *overlapped)
{
    ssize_t r;
    (void)overlapped;
    *done = 0;
    while (*done < len) {
        r = write((int)(intptr_t)h, (const char *)buf + *done, len - *done);
        if (r < 0 && errno != EINTR)
            return 0;
        if (r > 0)
            *done += (unsigned int)r;
    }
    return 1;
}

/* method: 0 from the start, 1 from the current position, 2 from the end. */
unsigned int SetFilePointer(void *h, int low, int *high, unsigned int method)
{
    int64_t distance = high ? (int64_t)(((uint64_t)(uint32_t)*high << 32) | (uint32_t)low) : low;
    off_t pos = lseek((int)(intptr_t)h, (off_t)distance, method == 0 ? SEEK_SET : method == 1 ? SEEK_CUR : SEEK_END);
    if (pos == (off_t)-1)
        return 0xFFFFFFFFu;
    if (high)
        *high = (int)((uint64_t)pos >> 32);
    return (unsigned int)pos;
}

unsigned int GetFileSize(void *h, unsigned int *high)
{
    struct stat st;
    if (fstat((int)(intptr_t)h, &st) != 0)
        return 0xFFFFFFFFu;
    if (high)
        *high = (unsigned int)((uint64_t)st.st_size >> 32);
    return (unsigned int)st.st_size;
}

int CloseHandle(void *h)
{
    return close((int)(intptr_t)h) == 0;
}

/* Pointers are encoded by XOR with a random cookie of 31 bits, so that one below 2 GiB stays there. */
static uintptr_t cookie;
static pthread_once_t cookie_once = PTHREAD_ONCE_INIT;

static void make_cookie(void)
{
    if (getrandom(&cookie, sizeof cookie, 0) != (ssize_t)sizeof cookie)
        cookie = (uintptr_t)getpid() * 2654435761u;
    cookie = (cookie & 0x7FFFFFFFu) | 1u;
}

void *EncodePointer(void *p)
{
    pthread_once(&cookie_once, make_cookie);
    return (void *)((uintptr_t)p ^ cookie);
}

void *DecodePointer(void *p)
{
    return EncodePointer(p);
}
