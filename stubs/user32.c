/*
 * Stand-in for Windows' user32.dll, built by NtMobileService.csproj as libuser32.so, which Mono
 * loads in its place. It exports only RegisterDeviceNotification, which takes the broadcast filter,
 * whose first field is its size, and returns a copy of it as the non-zero notification handle, and
 * UnregisterDeviceNotification, which frees that copy.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

void *RegisterDeviceNotification(void *recipient, const void *filter, uint32_t flags)
{
    uint32_t size = *(const uint32_t *)filter;
    void *handle = malloc(size);
    memcpy(handle, filter, size);
    return handle;
}

int UnregisterDeviceNotification(void *handle)
{
    free(handle);
    return 1;
}
