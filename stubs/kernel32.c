/*
 * Stand-in for Windows kernel32, for systems other than Windows: GetFinalPathNameByHandleW only.
 * The handle is the file descriptor that a .NET SafeFileHandle holds there; the path comes from
 * /proc/self/fd and is returned as UTF-16 under the Windows return rules.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

/* Returns the UTF-16 length of the path (without the null) when it fits in capacity, the size
 * needed (with the null) when it does not, and 0 with errno set on failure. */
uint32_t GetFinalPathNameByHandleW(intptr_t handle, uint16_t *buffer, uint32_t capacity, uint32_t flags)
{
    (void)flags;
    char link[64], path[4096];
    uint16_t wide[4096];
    snprintf(link, sizeof link, "/proc/self/fd/%ld", (long)handle);
    ssize_t size = readlink(link, path, sizeof path);
    if (size <= 0 || size == (ssize_t)sizeof path) {
        if (size >= 0) errno = ENAMETOOLONG;
        return 0;
    }
    uint32_t length = 0;
    for (ssize_t i = 0; i < size;) {
        unsigned char c = (unsigned char)path[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        uint32_t point = extra ? c & (0x3F >> extra) : c;
        if (i + extra >= size) { errno = EILSEQ; return 0; }
        for (int k = 1; k <= extra; k++) point = (point << 6) | ((unsigned char)path[i + k] & 0x3F);
        i += extra + 1;
        if (point >= 0x10000) {
            point -= 0x10000;
            wide[length++] = (uint16_t)(0xD800 | (point >> 10));
            point = 0xDC00 | (point & 0x3FF);
        }
        wide[length++] = (uint16_t)point;
    }
    if (length >= capacity) return length + 1;
    for (uint32_t i = 0; i < length; i++) buffer[i] = wide[i];
    buffer[length] = 0;
    return length;
}
