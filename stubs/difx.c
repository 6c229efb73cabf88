/* Stand-in for Windows' DIFxAPI.dll: DriverPackageInstall copies an INF package into the
   driver store of the simulated pad, $DEVICE_STANDIN_DIR/drivers/, and DriverPackageGetPath
   finds it there. Paths may use '\'. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_DRIVER_PACKAGE_NOT_IN_STORE 0xE0000302

/* The INF's place in the store: drivers/ and its file name. */
static const char *store_path(const char *inf, char *path, size_t size)
{
    const char *dir = getenv("DEVICE_STANDIN_DIR"), *name = inf, *c;
    for (c = inf; *c; c++)
        if (*c == '\\' || *c == '/') name = c + 1;
    snprintf(path, size, "%s/drivers/%s", dir ? dir : "", name);
    return dir ? name : NULL;
}

int DriverPackageInstall(const char *inf, int flags, void *installer_info, int *need_reboot)
{
    char source[4096], path[4096], data[4096], *c;
    FILE *in, *out = NULL;
    size_t n;
    (void)flags, (void)installer_info;
    snprintf(source, sizeof source, "%s", inf);
    for (c = source; *c; c++)
        if (*c == '\\') *c = '/';
    if (!(in = fopen(source, "rb"))) return ERROR_FILE_NOT_FOUND;
    if (store_path(inf, path, sizeof path)) {
        *strrchr(path, '/') = 0;
        mkdir(path, 0755);
        path[strlen(path)] = '/';
        out = fopen(path, "wb");
    }
    if (!out) {
        fclose(in);
        return ERROR_PATH_NOT_FOUND;
    }
    while ((n = fread(data, 1, sizeof data, in)) > 0) fwrite(data, 1, n, out);
    fclose(in);
    fclose(out);
    *need_reboot = 0;
    return 0;
}

unsigned int DriverPackageGetPath(const char *inf, char *dest, int *chars)
{
    char path[4096];
    struct stat st;
    int needed;
    if (!store_path(inf, path, sizeof path) || stat(path, &st) != 0) return ERROR_DRIVER_PACKAGE_NOT_IN_STORE;
    needed = (int)strlen(path) + 1;
    if (*chars < needed) {
        *chars = needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    strcpy(dest, path);
    return 0;
}
