/* Stand-in for kernel32.dll's LoadLibrary on machines without Windows:
   loads the named library, '\' taken as '/', and returns its handle, or zero. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
    char *path = strdup(name), *c;
    void *handle;
    for (c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    handle = dlopen(path, RTLD_NOW);
    free(path);
    return handle;
}
