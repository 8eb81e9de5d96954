/* Stand-in for Windows' kernel32.dll on Linux: only the LoadLibrary that NativeDllLoader calls,
   handed on to dlopen. Built by stubs/native.targets as kernel32.dll.so beside the assembly. */
#include <dlfcn.h>

void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW | RTLD_GLOBAL);
}
