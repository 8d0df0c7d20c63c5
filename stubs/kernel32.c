/*
 * Stand-in for Windows' kernel32.dll: only LoadLibrary, which takes a UTF-16 path (as the
 * CharSet.Unicode import passes it) and loads that library with dlopen.
 */
#include <dlfcn.h>
#include <stdlib.h>

#include "utf16.h"

__attribute__((visibility("default"))) void *LoadLibrary(const uint16_t *path)
{
    char *utf8 = to_utf8(path);
    void *handle = dlopen(utf8, RTLD_NOW | RTLD_GLOBAL);
    free(utf8);
    return handle;
}
