/* Stand-in for the .NET Framework shim (mscoree.dll), which Linux lacks: GetRequestedRuntimeInfo
   finds the runtimes installed as the folders v* of the framework root, the folder Framework/
   beside this library. */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;

#define CLR_E_SHIM_RUNTIMELOAD ((int32_t)0x80131700)
#define E_INSUFFICIENT_BUFFER ((int32_t)0x8007007A)

/* Writes text into buffer as UTF-16 and its length with the terminating 0 into length; -1 when
   the buffer is too small. */
static int WriteText(const char *text, WCHAR *buffer, uint32_t size, uint32_t *length)
{
    WCHAR converted[PATH_MAX];
    char *in = (char *)text, *out = (char *)converted;
    size_t inLeft = strlen(text), outLeft = sizeof converted - 2;
    iconv_t converter = iconv_open("UTF-16LE", "UTF-8");
    iconv(converter, &in, &inLeft, &out, &outLeft);
    iconv_close(converter);
    *length = (out - (char *)converted) / 2 + 1;
    if (*length > size)
        return -1;
    converted[*length - 1] = 0;
    memcpy(buffer, converted, 2 * *length);
    return 0;
}

int32_t GetRequestedRuntimeInfo(const WCHAR *exe, const WCHAR *version, const WCHAR *configurationFile, uint32_t startupFlags, uint32_t runtimeInfoFlags,
    WCHAR *directory, uint32_t directorySize, uint32_t *directoryLength, WCHAR *versionFolder, uint32_t versionSize, uint32_t *versionLength)
{
    Dl_info self;
    char root[PATH_MAX], requested[64] = "", found[256] = "";
    dladdr((void *)GetRequestedRuntimeInfo, &self);
    realpath(self.dli_fname, root);
    strcpy(strrchr(root, '/') + 1, "Framework/");
    for (int i = 0; version && version[i] && i < 63; i++)
        requested[i] = version[i];

    DIR *folder = opendir(root);
    for (struct dirent *entry; folder && (entry = readdir(folder)); ) {
        if (entry->d_type != DT_DIR || entry->d_name[0] != 'v')
            continue;
        if (!strcmp(entry->d_name, requested)) {
            strcpy(found, requested);
            break;
        }
        /* UpgradeVersion: the highest runtime there stands in for a missing one. */
        if ((runtimeInfoFlags & 0x1) && strverscmp(entry->d_name, found) > 0)
            strcpy(found, entry->d_name);
    }
    if (folder)
        closedir(folder);
    if (!*found)
        return CLR_E_SHIM_RUNTIMELOAD;
    if (WriteText(root, directory, directorySize, directoryLength) | WriteText(found, versionFolder, versionSize, versionLength))
        return E_INSUFFICIENT_BUFFER;
    return 0;
}
