/*
 * Stand-in for the Windows kernel32 calls the launcher makes, for Linux: built into a file named
 * kernel32.dll beside the launcher's library, which .NET loads for DllImport("kernel32.dll").
 * - CreateFileW opens the path with O_PATH; the descriptor is the handle (closed by .NET).
 * - GetFinalPathNameByHandleW answers the descriptor's path from /proc/self/fd.
 * - GetNamedPipeClientProcessId answers the peer's process id from the pipe socket's credentials.
 * Strings are UTF-16, as on Windows.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <unistd.h>

typedef uint16_t WCHAR;

static size_t utf16_to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        char buffer[4];
        int length = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (length == 1) buffer[0] = (char)c;
        else if (length == 2) { buffer[0] = (char)(0xC0 | c >> 6); buffer[1] = (char)(0x80 | (c & 0x3F)); }
        else if (length == 3) { buffer[0] = (char)(0xE0 | c >> 12); buffer[1] = (char)(0x80 | (c >> 6 & 0x3F)); buffer[2] = (char)(0x80 | (c & 0x3F)); }
        else { buffer[0] = (char)(0xF0 | c >> 18); buffer[1] = (char)(0x80 | (c >> 12 & 0x3F)); buffer[2] = (char)(0x80 | (c >> 6 & 0x3F)); buffer[3] = (char)(0x80 | (c & 0x3F)); }
        if (n + length + 1 > size) return (size_t)-1;
        for (int i = 0; i < length; i++) out[n++] = buffer[i];
    }
    out[n] = 0;
    return n;
}

/* Returns the UTF-16 length (without NUL) of a UTF-8 string, writing it when it fits. */
static size_t utf8_to_utf16(const unsigned char *in, WCHAR *out, size_t size)
{
    size_t n = 0;
    while (*in)
    {
        uint32_t c = *in++;
        if (c >= 0xF0) { c = (c & 0x07) << 18 | (in[0] & 0x3F) << 12 | (in[1] & 0x3F) << 6 | (in[2] & 0x3F); in += 3; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12 | (in[0] & 0x3F) << 6 | (in[1] & 0x3F); in += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (in[0] & 0x3F); in += 1; }
        if (c >= 0x10000)
        {
            if (n + 2 < size) { out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)); out[n + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
            n += 2;
        }
        else
        {
            if (n + 1 < size) out[n] = (WCHAR)c;
            n += 1;
        }
    }
    if (n < size) out[n] = 0;
    return n;
}

intptr_t CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template_file)
{
    (void)access; (void)share; (void)security; (void)creation; (void)flags; (void)template_file;
    char path[8192];
    if (!name || utf16_to_utf8(name, path, sizeof path) == (size_t)-1) { errno = ENAMETOOLONG; return -1; }
    int fd = open(path, O_PATH | O_CLOEXEC);
    return fd < 0 ? -1 : fd;
}

uint32_t GetFinalPathNameByHandleW(intptr_t handle, WCHAR *path, uint32_t size, uint32_t flags)
{
    (void)flags;
    char link[64], target[8192];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
    ssize_t length = readlink(link, target, sizeof target - 1);
    if (length < 0) return 0;
    target[length] = 0;
    size_t needed = utf8_to_utf16((const unsigned char *)target, path, size);
    /* Too small a buffer answers the size needed, NUL included. */
    return needed < size ? (uint32_t)needed : (uint32_t)needed + 1;
}

int GetNamedPipeClientProcessId(intptr_t pipe, uint32_t *process_id)
{
    struct ucred credentials;
    socklen_t length = sizeof credentials;
    if (!process_id || getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &credentials, &length) != 0) return 0;
    *process_id = (uint32_t)credentials.pid;
    return 1;
}
