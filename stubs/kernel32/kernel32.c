/*
 * Stand-in for the three kernel32 functions that Brivonix.Utils.FileSystem imports, for machines
 * without Windows (Linux under Mono). Each does the real work with the system's own calls:
 * statvfs for the cluster size and counts, stat's allocated blocks for the size on disk, fstat
 * for the size of an open file. Built by kernel32.targets into libkernel32.so beside the
 * assemblies that run here; on Windows the real kernel32 serves and this is not built.
 */
#include <stdint.h>
#include <sys/stat.h>
#include <sys/statvfs.h>

typedef int BOOL;
typedef uint32_t DWORD;

BOOL GetDiskFreeSpace(const char *root, DWORD *sectorsPerCluster, DWORD *bytesPerSector,
                      DWORD *freeClusters, DWORD *clusters)
{
    struct statvfs vfs;
    /* A null root means the current folder's volume; an empty one fails, as on Windows. */
    if (statvfs(root ? root : ".", &vfs) != 0)
        return 0;
    *sectorsPerCluster = 1;
    *bytesPerSector = (DWORD)vfs.f_frsize;
    *freeClusters = vfs.f_bavail > UINT32_MAX ? UINT32_MAX : (DWORD)vfs.f_bavail;
    *clusters = vfs.f_blocks > UINT32_MAX ? UINT32_MAX : (DWORD)vfs.f_blocks;
    return 1;
}

DWORD GetCompressedFileSize(const char *fileName, DWORD *fileSizeHigh)
{
    struct stat st;
    if (stat(fileName, &st) != 0)
        return 0xFFFFFFFF;
    uint64_t size = (uint64_t)st.st_blocks * 512;
    if (fileSizeHigh)
        *fileSizeHigh = (DWORD)(size >> 32);
    return (DWORD)size;
}

BOOL GetFileSizeEx(intptr_t file, int64_t *fileSize)
{
    struct stat st;
    if (fstat((int)file, &st) != 0)
        return 0;
    *fileSize = st.st_size;
    return 1;
}
