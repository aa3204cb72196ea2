/*
 * kernel32 stand-in for Mono on Linux.
 *
 * Zentarix.Server's BinaryFileStream imports ReadFile and WriteFile from kernel32, which only
 * Windows has. The build compiles this file into libkernel32.so beside Zentarix.Server.exe, and
 * the <dllmap> entries in Zentarix.Server.exe.config send "kernel32" and "kernel32.dll" here.
 * Mono hands a SafeFileHandle to native code as the file descriptor, so both calls are plain
 * read/write on it, at the descriptor's current position. On failure they return 0 (FALSE) with
 * errno set, which Marshal.GetLastWin32Error reports because the imports use SetLastError.
 * The overlapped argument is always 0 (synchronous) and is ignored.
 */
#include <errno.h>
#include <stdint.h>
#include <unistd.h>

int32_t ReadFile(intptr_t handle, void *buffer, int32_t count, int32_t *read_count, int32_t overlapped)
{
    ssize_t n;
    (void)overlapped;
    do {
        n = read((int)handle, buffer, (size_t)count);
    } while (n < 0 && errno == EINTR);
    if (n < 0) {
        *read_count = 0;
        return 0;
    }
    *read_count = (int32_t)n;
    return 1;
}

int32_t WriteFile(intptr_t handle, const void *buffer, int32_t count, int32_t *written_count, int32_t overlapped)
{
    ssize_t n;
    (void)overlapped;
    do {
        n = write((int)handle, buffer, (size_t)count);
    } while (n < 0 && errno == EINTR);
    if (n < 0) {
        *written_count = 0;
        return 0;
    }
    *written_count = (int32_t)n;
    return 1;
}
