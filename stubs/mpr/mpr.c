/* Stand-in for mpr.dll, the Windows networking API, which does not exist under Mono. It holds only
 * WNetAddConnection2, which RalreVio.Export calls. The file server behind a share is this machine:
 * a disk resource whose remote name, read with '/' for '\', is an existing folder is connected;
 * any other is refused with ERROR_BAD_NET_NAME. The user name and password are not checked.
 * Built by the README's build command into libmpr.so beside PrileRix.exe. */
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67
#define RESOURCETYPE_DISK 1

typedef struct {
    int dwScope;
    int dwType;
    int dwDisplayType;
    int dwUsage;
    char *lpLocalName;
    char *lpRemoteName;
    char *lpComment;
    char *lpProvider;
} NETRESOURCE;

int WNetAddConnection2(NETRESOURCE *netResource, const char *password, const char *userName, int flags)
{
    struct stat info;
    char *path;
    int found;

    if (netResource == NULL || netResource->dwType != RESOURCETYPE_DISK || netResource->lpRemoteName == NULL)
        return ERROR_BAD_NET_NAME;

    path = strdup(netResource->lpRemoteName);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    found = stat(path, &info) == 0 && S_ISDIR(info.st_mode);
    free(path);
    return found ? NO_ERROR : ERROR_BAD_NET_NAME;
}
